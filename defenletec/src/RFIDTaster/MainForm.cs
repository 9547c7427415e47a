/*
 * Builds one window in code: a baud-rate list, Connect and Flash buttons, a device list, a
 * property grid and a colored log. Connect creates a CAN device, wraps it in an RfidService and
 * wires the service's events to the list and the log. Flash hands the chosen firmware file and the
 * selected devices, or all listed ones, to the service. OnLoad must have run before either button
 * is used, because both write through the log writer that OnLoad creates and routes Console output
 * to.
 */
using de.fenletec.canlibcore;

namespace de.fenletec.RFIDTaster
{
    /// <summary>
    /// Connects to the CAN bus, lists the RFID tasters found on it, shows the selected ones'
    /// properties, logs card reads and touches, and flashes firmware.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Created on first access of Instance, with no locking.
        /// </summary>
        private static MainForm? instance;
        public static MainForm Instance => instance ??= new MainForm();

        private readonly ComboBox baudrate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        private readonly Button connect = new Button { Text = "Connect", AutoSize = true };
        private readonly Button flash = new Button { Text = "Flash...", AutoSize = true };
        private readonly ListBox devices = new ListBox { Dock = DockStyle.Left, Width = 160, SelectionMode = SelectionMode.MultiExtended };
        private readonly PropertyGrid properties = new PropertyGrid { Dock = DockStyle.Fill };
        private readonly RichTextBox log = new RichTextBox { Dock = DockStyle.Bottom, Height = 260, ReadOnly = true, BackColor = Color.Black };
        private RichTextBoxStreamWriter? writer;
        private RfidService? service;

        private MainForm()
        {
            Text = "RFID Taster";
            ClientSize = new Size(800, 600);
            baudrate.Items.AddRange(CanBaudrateItem.Choices);
            // First throws if no choice has the value 250000, so CanBaudrateItem.Choices must
            // contain it.
            baudrate.SelectedItem = baudrate.Items.Cast<CanBaudrateItem>().First(b => b.Value == 250000);
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            top.Controls.AddRange(new Control[] { baudrate, connect, flash });
            // WinForms docks controls in reverse order of adding: top goes first, then log at the
            // bottom and devices on the left, and properties fills what is left.
            Controls.AddRange(new Control[] { properties, devices, log, top });

            connect.Click += (s, e) => Connect();
            flash.Click += async (s, e) => await FlashAsync();
            // With several devices selected, the grid shows the properties they share.
            devices.SelectedIndexChanged += (s, e) => properties.SelectedObjects = devices.SelectedItems.Cast<object>().ToArray();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Made here, on the UI thread, so that it posts its text to this form's context.
            writer = new RichTextBoxStreamWriter(log, Color.LightGray);
            // From here on, every Console write in the process lands in the log box.
            Console.SetOut(writer);
        }

        private void Connect()
        {
            try
            {
                var can = CanDevice.Create();
                can.SetOption(CanDeviceOption.Baudrate, ((CanBaudrateItem)baudrate.SelectedItem).Value);
                // Captured on the UI thread, so the device posts its events back to that thread
                // and the handlers below can touch controls.
                can.SetOption(CanDeviceOption.SynchronizationContext, SynchronizationContext.Current);
                can.Error += (s, e) => writer!.WriteLine(Color.Red, "{0}", e);
                service = new RfidService(can);
                service.NewDevice += device =>
                {
                    devices.Items.Add(device);
                    // The grid is refreshed only when the changed device is one of the selected
                    // ones.
                    device.PropertyChanged += (s, e) => { if (devices.SelectedItems.Contains(device)) properties.Refresh(); };
                };
                service.LostDevice += device => devices.Items.Remove(device);
                service.RfidReceived += e => writer!.WriteLine(Color.Cyan, "{0}", e);
                service.DeviceTouch += (device, touch) => writer!.WriteLine("{0} touch {1}", device, touch);
                service.Start();
                // Both are disabled only after Start succeeds, so a failed attempt can be retried
                // with another baud rate.
                connect.Enabled = baudrate.Enabled = false;
                writer!.WriteLine("Connected to {0}", can.Device);
            }
            catch (Exception ex)
            {
                writer!.WriteLine(Color.Red, "{0}", ex.Message);
            }
        }

        private async Task FlashAsync()
        {
            using (var dialog = new OpenFileDialog { Filter = "Firmware (*.hex;*.h86)|*.hex;*.h86" })
            {
                // Returns at once if no service has been created yet or the dialog is cancelled.
                if (service == null || dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // With nothing selected, every listed device is flashed.
                var targets = (devices.SelectedItems.Count > 0 ? (System.Collections.IEnumerable)devices.SelectedItems : devices.Items).Cast<RfidTaster>().ToList();
                flash.Enabled = false;
                try
                {
                    // The callback's color is converted by name; a name that is not a known color
                    // yields a color whose ARGB value is 0.
                    await service.FlashAsync(targets, dialog.FileName, (text, color) => writer!.Write(Color.FromName(color.ToString()), "{0}", text));
                }
                catch (Exception ex)
                {
                    writer!.WriteLine(Color.Red, "{0}", ex.Message);
                }
                // Reached after both success and failure, so the button is always enabled again.
                flash.Enabled = true;
            }
        }
    }
}
