/*
 * Shows a fixed dialog of label and control rows for the camera number, smoothing, gains, horizon
 * reversal and dwell clicking. SetConfig must come first: it keeps the given config and loads each
 * control from it, adding any list value the list lacks. OK copies the controls back into that
 * same object, saves it and closes the dialog with OK. Cancel closes without writing, and
 * GetConfig returns the same object either way.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Domotica.Gazing
{
    /// <summary>
    /// Dialog that edits the settings a user sets. OK writes them into the config and saves it;
    /// Cancel leaves the config as it was.
    /// </summary>
    public class ConfigForm : Form
    {
        private readonly TableLayoutPanel _Table;
        private readonly NumericUpDown _CameraNumber;
        private readonly ComboBox _Smoothing;
        private readonly ComboBox _HorizontalGain;
        private readonly ComboBox _VerticalGain;
        private readonly CheckBox _ReverseHorizon;
        private readonly CheckBox _MouseClicks;
        private readonly ComboBox _MouseClickRadius;
        private readonly NumericUpDown _MouseClickDwell;
        /// <summary>
        /// Set only by SetConfig; Accept writes into this very object, so the caller's config
        /// changes too.
        /// </summary>
        private Config _Config;

        public ConfigForm()
        {
            this.Text = "Gazing settings";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ClientSize = new Size(320, 300);

            // With two columns, each AddRow fills one row with its label and control, and the OK
            // and Cancel buttons share the last row.
            _Table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            _CameraNumber = AddRow("Camera number", new NumericUpDown { Maximum = 9 });
            _Smoothing = AddRow("Smoothing", MakeList(new ConfigValue("Heavy", 0.1f), new ConfigValue("Strong", 0.25f), new ConfigValue("Medium", 0.5f), new ConfigValue("Light", 0.75f), new ConfigValue("None", 1.0f)));
            _HorizontalGain = AddRow("Horizontal gain", MakeGainList());
            _VerticalGain = AddRow("Vertical gain", MakeGainList());
            _ReverseHorizon = AddRow("Reverse horizon", new CheckBox());
            _MouseClicks = AddRow("Mouse clicks", new CheckBox());
            _MouseClickRadius = AddRow("Click radius", MakeList(new ConfigValue("Small (10 px)", 10f), new ConfigValue("Medium (20 px)", 20f), new ConfigValue("Large (40 px)", 40f)));
            _MouseClickDwell = AddRow("Click dwell (ms)", new NumericUpDown { Minimum = 0, Maximum = 10000, Increment = 100 });

            var ok = new Button { Text = "OK" };
            ok.Click += (sender, e) => Accept();
            // Cancel closes the dialog through its DialogResult alone. OK has none, so Accept can
            // write and save the config before setting the result itself.
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            _Table.Controls.Add(ok);
            _Table.Controls.Add(cancel);
            this.AcceptButton = ok;
            this.CancelButton = cancel;
            this.Controls.Add(_Table);
        }

        private T AddRow<T>(string title, T control) where T : Control
        {
            _Table.Controls.Add(new Label { Text = title, AutoSize = true, Anchor = AnchorStyles.Left });
            _Table.Controls.Add(control);
            return control;
        }

        private static ComboBox MakeList(params ConfigValue[] values)
        {
            var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            list.Items.AddRange(values);
            return list;
        }

        private static ComboBox MakeGainList()
        {
            return MakeList(new ConfigValue("2x", 2f), new ConfigValue("4x", 4f), new ConfigValue("6x", 6f), new ConfigValue("8x", 8f), new ConfigValue("10x", 10f));
        }

        /// <summary>
        /// Selects the item holding the value; a value the list lacks is added under its number.
        /// </summary>
        private static void Select(ComboBox list, float value)
        {
            foreach (ConfigValue item in list.Items)
            {
                // Float values are compared exactly, so a value that differs from an item only by
                // rounding is added as a new item.
                if (item.Value == value)
                {
                    list.SelectedItem = item;
                    return;
                }
            }
            // Items.Add returns the new item's index, which is then selected. For example, a
            // smoothing of 0.3 matches none of 0.1, 0.25, 0.5, 0.75 or 1.0, so an item titled by
            // that number is added and chosen.
            list.SelectedIndex = list.Items.Add(new ConfigValue(value.ToString(), value));
        }

        private static float Selected(ComboBox list)
        {
            // Needs a selected item, which SetConfig gives every list, so Accept relies on
            // SetConfig having run first.
            return ((ConfigValue)list.SelectedItem).Value;
        }

        public void SetConfig(Config config)
        {
            _Config = config;
            // NumericUpDown throws ArgumentOutOfRangeException for a value outside its range, so
            // CameraNumber must be 0 to 9 and MouseClickDwell 0 to 10000.
            _CameraNumber.Value = config.CameraNumber;
            Select(_Smoothing, config.Smoothing);
            Select(_HorizontalGain, config.HorizontalGain);
            Select(_VerticalGain, config.VerticalGain);
            _ReverseHorizon.Checked = config.ReverseHorizon;
            _MouseClicks.Checked = config.MouseClicks;
            Select(_MouseClickRadius, config.MouseClickRadius);
            _MouseClickDwell.Value = config.MouseClickDwell;
        }

        public Config GetConfig()
        {
            return _Config;
        }

        private void Accept()
        {
            // NumericUpDown holds a decimal, cast here to int.
            _Config.CameraNumber = (int)_CameraNumber.Value;
            _Config.Smoothing = Selected(_Smoothing);
            _Config.HorizontalGain = Selected(_HorizontalGain);
            _Config.VerticalGain = Selected(_VerticalGain);
            _Config.ReverseHorizon = _ReverseHorizon.Checked;
            _Config.MouseClicks = _MouseClicks.Checked;
            _Config.MouseClickRadius = Selected(_MouseClickRadius);
            _Config.MouseClickDwell = (int)_MouseClickDwell.Value;
            _Config.Save();
            // Setting DialogResult on a modal form closes it.
            this.DialogResult = DialogResult.OK;
        }
    }
}
