// The example program: stands in for the host application (JalviRel's ModuLab), doing its part and no more.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using JalviRel.DeviceInterface;
using JalviRel.DeviceInterface.LegacyController;

namespace Example
{
    /// <summary>
    /// Does the host application's part: creates a controller, applies or edits its settings,
    /// connects, takes it to each set point in turn and disconnects.
    /// </summary>
    static class Program
    {
        #region Constants
        /// <summary>
        /// Seconds to wait for each set point; Run multiplies it by 1000 because WaitOne takes
        /// milliseconds.
        /// </summary>
        const int SET_POINT_TIME_LIMIT_S = 60;
        const string USAGE = "Usage: Example.exe Eurotherm2xxx|Lakeshore331 [--settings] [settings.xml] setpoint...";
        #endregion Constants

        [STAThread]
        static int Main(string[] args)
        {
            bool bShowSettings = false;
            string sSettingsFile = null;
            List<double> setPoints = new List<double>();
            // args[0] names the controller, so parsing starts at 1. Each later argument is
            // "--settings", a number, or the settings file name, and the last such name wins.
            // Invariant culture means "12.5" parses the same on any locale.
            for (int i = 1; i < args.Length; i++)
            {
                double setPoint;
                if (args[i] == "--settings")
                {
                    bShowSettings = true;
                }
                else if (double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out setPoint))
                {
                    setPoints.Add(setPoint);
                }
                else
                {
                    sSettingsFile = args[i];
                }
            }
            // This is checked after the loop, so any argument list without a known controller name
            // prints usage and returns 2.
            if (args.Length == 0 || (args[0] != "Eurotherm2xxx" && args[0] != "Lakeshore331"))
            {
                Console.WriteLine(USAGE);
                return 2;
            }

            try
            {
                // The cast gives both branches of the conditional one type. The using block
                // disposes the controller on every exit path.
                using (LegacyControllerBase controller = (args[0] == "Eurotherm2xxx") ? (LegacyControllerBase)new Eurotherm2xxx() : new Lakeshore331())
                {
                    // The first parameter is taken as the temperature.
                    Parameter temperature = controller.Parameters[0];
                    Console.WriteLine("{0}: {1}", controller.Name, controller.Description);
                    Console.WriteLine("{0}: {1} to {2} {3}", temperature.Name, temperature.Minimum, temperature.Maximum, temperature.Units);

                    // A named file that does not exist is skipped here. With --settings it is then
                    // created from the edited settings.
                    if (sSettingsFile != null && File.Exists(sSettingsFile))
                    {
                        controller.SerialisedSettings = File.ReadAllText(sSettingsFile);
                    }
                    if (bShowSettings)
                    {
                        ShowSettings(controller);
                        if (sSettingsFile != null)
                        {
                            File.WriteAllText(sSettingsFile, controller.SerialisedSettings);
                        }
                    }
                    // With no set points the controller is never connected.
                    if (setPoints.Count > 0)
                    {
                        Run(controller, temperature, setPoints);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Only the two device exception types are reported as a message with exit code 1.
                // Any other exception is rethrown with its stack intact.
                if (!(ex is DeviceUserMsgException || ex is DeviceErrorException))
                {
                    throw;
                }
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// The host's settings dialog: the controller's Settings in a property grid
        /// </summary>
        static void ShowSettings(IDeviceController controller)
        {
            // Application.Run blocks until the form is closed, which is why the settings are
            // written only after this call returns. Main's STAThread attribute is needed for the
            // form.
            Application.EnableVisualStyles();
            using (Form form = new Form())
            {
                PropertyGrid grid = new PropertyGrid();
                grid.Dock = DockStyle.Fill;
                // The grid edits the controller's Settings object directly, so the edits are
                // already in place when SerialisedSettings is read afterwards.
                grid.SelectedObject = controller.Settings;
                form.Text = controller.Name + " settings";
                form.Width = 520;
                form.Height = 560;
                form.Controls.Add(grid);
                Application.Run(form);
            }
        }

        /// <summary>
        /// Connects, takes the temperature to each set point in turn, then disconnects
        /// </summary>
        static void Run(IDeviceController controller, Parameter temperature, List<double> setPoints)
        {
            AutoResetEvent reached = new AutoResetEvent(false);
            controller.NewValues += delegate
            {
                // The lock is on the same Parameter object, so the two values are read together
                // rather than in the middle of an update made under that lock.
                lock (temperature)
                {
                    Console.WriteLine("  Sample {0:F2} {2}  Control {1:F2} {2}", temperature.Values["Sample"], temperature.Values["Control"], temperature.Units);
                }
            };
            controller.SetPointReached += delegate
            {
                reached.Set();
            };

            controller.Connect();
            try
            {
                foreach (double setPoint in setPoints)
                {
                    Console.WriteLine("Set point {0} {1}", setPoint, temperature.Units);
                    // Reset clears any signal left from an earlier set point, so the wait below
                    // only ends on a fresh SetPointReached.
                    reached.Reset();
                    // The setter throws DeviceUserMsgException outside Minimum..Maximum. The loop
                    // then ends, finally disconnects, and Main prints the message and returns 1.
                    temperature.SetPoint = setPoint;
                    // WaitOne(60000) returns false on timeout. The remaining set points are then
                    // skipped, yet Main still returns 0.
                    if (!reached.WaitOne(SET_POINT_TIME_LIMIT_S * 1000))
                    {
                        Console.WriteLine("Gave up: set point {0} {1} not reached in {2} s", setPoint, temperature.Units, SET_POINT_TIME_LIMIT_S);
                        break;
                    }
                    Console.WriteLine("Set point {0} {1} reached", setPoint, temperature.Units);
                }
            }
            finally
            {
                // Disconnect runs after a normal finish, a timeout break or an exception.
                controller.Disconnect();
            }
        }
    }
}
