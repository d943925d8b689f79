/*
 * Holds a detected face rectangle together with the eyes found inside it, and draws or crops them
 * on Emgu CV images. The right and left eye are each picked from the shared eye list on first
 * access and then cached. Eyes added to the list after that first access do not change which eye
 * those properties return.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;

namespace Domotica.Gazing
{
	#region class Face

	public class Face
	{
		#region constructors

		public Face(Rectangle rect)
		{
			Rectangle = rect;
			_Eyes = new EyeList();
		}

		#endregion

		#region Rectangle (member variable + property)

		private Rectangle _Rectangle;

		public Rectangle Rectangle {
			get {
				return _Rectangle;
			}
			set {
				_Rectangle = value;
			}
		}

		#endregion

		#region CalculateRectangle (method)

		public Rectangle CalculateRectangle()
		{
			// The middle third of the face in both directions; a face at (30,60) sized 90x120
			// gives (60,100) sized 30x40.
			return new Rectangle(Rectangle.X + (Rectangle.Width / 3), Rectangle.Y + (Rectangle.Height / 3), Rectangle.Width / 3, Rectangle.Height / 3);
		}

		#endregion

		#region Eyes (member variable + property)

		private readonly EyeList _Eyes;

		public EyeList Eyes {
			get {
				return _Eyes;
			}
		}

		#endregion

		#region RightEye (member + property)

		private Eye _RightEye;
		private bool _RightEyeSearched = false;

		public Eye RightEye {
			get {
				// The search runs only once; a null result is cached as well, so a face with no
				// right eye keeps returning null.
				if (!_RightEyeSearched) {
					_RightEye = FindEye(EyePosition.Right);
					_RightEyeSearched = true;
				}

				return _RightEye;
			}
		}

		#endregion

		#region LeftEye (member + property)
		private Eye _LeftEye;
		private bool _LeftEyeSearched = false;

		public Eye LeftEye {
			get {
				if (!_LeftEyeSearched) {
					_LeftEye = FindEye(EyePosition.Left);
					_LeftEyeSearched = true;
				}
				return _LeftEye;
			}
		}

		#endregion

		#region FindEye (method)

		private Eye FindEye(EyePosition position)
		{
			Eye eye = null;
			int width = int.MaxValue;

			// Among eyes at the requested position, the narrowest wins; on equal width the earlier
			// one is kept, and null comes back when none match.
			foreach (Eye item in Eyes) {
				if (item.Position == position) {
					if (item.Rectangle.Width < width) {
						width = item.Rectangle.Width;
						eye = item;
					}
				}
			}

			return eye;
		}

		#endregion

		#region Draw (method)

		public void Draw(Image<Bgr, Byte> image)
		{
			image.Draw(Rectangle, new Bgr(Color.Blue), 2);
		}

		#endregion

		#region DrawAllEyes (method)

		public void DrawAllEyes(Image<Bgr, byte> image)
		{
			foreach (Eye eye in Eyes) {
				eye.Draw(image);
			}
		}

		#endregion

		#region DrawEyes (method)

		public void DrawEyes(Image<Bgr, byte> image)
		{
			// Each property getter triggers its one-time search the first time it is read here.
			if (RightEye != null) {
				RightEye.Draw(image);
			}
			if (LeftEye != null) {
				LeftEye.Draw(image);
			}
		}

		#endregion

		#region GetImage (methods)

		public Image<Gray, byte> GetImage(Image<Gray, byte> image)
		{
			// Crops the face region out of the given frame into a separate image.
			return image.Copy(Rectangle);
		}
		
		public Image<Bgr, byte> GetImage(Image<Bgr, byte> image)
		{
			return image.Copy(Rectangle);
		}

		#endregion
	}

	#endregion

	#region class FaceList

	public class FaceList : List<Face>
	{
	}

	#endregion
}
