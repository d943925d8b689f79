/*
 * Calibration is built from step objects that each act on a Calibrator's form when their DoProcess
 * is called, returning true once the step has finished. Steps that set the form's position, text
 * or visibility finish on their first call. ProcessWait and ProcessFormMove keep returning false
 * until their time has passed, and ProcessGazeClick until a gaze click has reached it, so
 * finishing them takes repeated calls. The virtual event hooks let a step react to face moves,
 * gaze clicks and click progress; steps that do not override them ignore those events.
 */
using System.Collections.Generic;
using System;

namespace Domotica.Gazing.Calibration
{
	#region class Process

	abstract class Process
	{
		public abstract bool DoProcess(Calibrator calibrator);
		public virtual void OnFaceMove(GazeEventArgs e) { }
		public virtual void OnGazeClick(GazeClickEventArgs e) { }
		public virtual void OnGazeClickElapsed(GazeClickElapsedEventArgs args, Calibrator calibrator) { }
	}
	#endregion

	#region ProcessList (list)

	class ProcessList : List<Process>
	{
	}

	#endregion

	#region ProcessSetForm (class)

	class ProcessSetForm : Process
	{
		private readonly System.Drawing.Point _Position;

		public ProcessSetForm(System.Drawing.Point position)
		{
			_Position = position;
		}

		public override bool DoProcess(Calibrator calibrator)
		{
			calibrator.Form.Location = _Position;
			return true;
		}
	}
	#endregion

	#region ProcessSetFormTopText (class)

	class ProcessSetFormTopText : Process
	{
		private readonly string _Text;

		public ProcessSetFormTopText(string text)
		{
			_Text = text;
		}

		public override bool DoProcess(Calibrator calibrator)
		{
			calibrator.Form.SetTopText(_Text);
			return true;
		}
	}

	#endregion
	
	#region ProcessSetFormMiddleText (class)

	class ProcessSetFormMiddleText : Process
	{
		private readonly string _Text;

		public ProcessSetFormMiddleText(string text)
		{
			_Text = text;
		}

		public override bool DoProcess(Calibrator calibrator)
		{
			calibrator.Form.SetMiddleText(_Text);
			return true;
		}
	}

	#endregion
	
	#region ProcessSetFormBottomText

	class ProcessSetFormBottomText : Process
	{
		private readonly string _Text;

		public ProcessSetFormBottomText(string text)
		{
			_Text = text;
		}

		public override bool DoProcess(Calibrator calibrator)
		{
			calibrator.Form.SetBottomText(_Text);
			return true;
		}
	}

	#endregion

	#region ProcessCursorShow

	class ProcessCursorShow : Process
	{
		private readonly bool _Show;

		public ProcessCursorShow(bool show)
		{
			_Show = show;
		}

		public override bool DoProcess(Calibrator calibrator)
		{
			// Shows or hides the calibrator's form itself and finishes at once.
			if (_Show) {
				calibrator.Form.Show();
			} else {
				calibrator.Form.Hide();
			}
			return true;
		}
	}

	#endregion

	#region ProcessWait

	class ProcessWait : Process
	{
		private readonly int _Milliseconds;
		private bool _First;
		private DateTime _Start;

		public ProcessWait(int miliSeconds)
		{
			_Milliseconds = miliSeconds;
			_First = true;
		}

		public override bool DoProcess(Calibrator calibrator)
		{
			// The timer starts on the first DoProcess call, not at construction, so time spent in
			// earlier steps does not count toward the wait.
			if (_First) {
				_First = false;
				_Start = DateTime.Now;
			}
			double miliseconds = (DateTime.Now - _Start).TotalMilliseconds;
			// For example, with 500 ms, calls at 0, 300 and 520 ms after the first call return
			// false, false and true.
			return miliseconds >= _Milliseconds;
		}
	}

	#endregion

	#region ProcessGazeClick

	class ProcessGazeClick : Process
	{
		private bool _Clicked;
		private readonly ProcessGazeClickCallBack _Callback;

		public ProcessGazeClick(ProcessGazeClickCallBack callback)
		{
			_Callback = callback;
		}

		public override bool DoProcess(Calibrator calibrator)
		{
			// After the click, the bottom text is cleared as this step finishes.
			if (_Clicked) {
				calibrator.Form.SetBottomText("");
			}
			return _Clicked;
		}

		public override void OnGazeClick(GazeClickEventArgs e)
		{
			// The callback runs before the step is marked as clicked, so it still sees the step as
			// unfinished.
			if (_Callback !=  null) _Callback(e);
			_Clicked = true;
		}

		public override void OnGazeClickElapsed(GazeClickElapsedEventArgs e, Calibrator calibrator)
		{
			// Shows whole seconds elapsed; 2500 ms shows as 2.
			calibrator.Form.SetMiddleText((e.Elapsed / 1000).ToString());
		}
	}

	#endregion

	#region ProcessFormMove

	class ProcessFormMove : Process
	{
		private readonly int _Milliseconds;
		private bool _First;
		private int _Height;
		private DateTime _Start;
		private System.Drawing.Point _ToPoint;
		private int _Width;

		public ProcessFormMove(System.Drawing.Point toPoint, int miliSeconds)
		{
			_Milliseconds = miliSeconds;
			_First = true;
			_ToPoint = toPoint;
		}

		public override bool DoProcess(Calibrator calibrator)
		{
			// The start point is read from the form on the first call, so the move begins wherever
			// earlier steps left the form.
			if (_First) {
				_First = false;
				_Start = DateTime.Now;
				System.Drawing.Point fromPoint = calibrator.Form.Location;
				_Width = fromPoint.X - _ToPoint.X;
				_Height = fromPoint.Y - _ToPoint.Y;
			}
			int diff = (int)(DateTime.Now - _Start).TotalMilliseconds;
			// Past the duration, the form is placed exactly on the target so integer rounding
			// cannot leave it short.
			if (diff > _Milliseconds) {
				calibrator.Form.Location = _ToPoint;
				return true;
			} else {
				// Linear step toward the target with integer division; from (100,100) to (0,0)
				// over 1000 ms, at 250 ms the width is 100 and X = 100 - 100*250/1000 + 0 = 75,
				// likewise Y = 75.
				System.Drawing.Point p = new System.Drawing.Point(_Width - ((_Width * diff) / _Milliseconds) + _ToPoint.X, _Height - ((_Height * diff) / _Milliseconds) + _ToPoint.Y);
				calibrator.Form.Location = p;
				return false;
			}
		}
	}

	#endregion
}
