/*
 * Runs each legacy controller from settings through Connect to a reached set point, and checks
 * what Connect reports when the setting file is bad. The main test round trips the settings
 * through their serialised text. It then connects and checks the temporary setting file written
 * from the settings. Next it sets 310 K and waits for SetPointReached. After Disconnect it checks
 * that the temporary file is gone and inspects the collected readings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using JalviRel.DeviceInterface;
using JalviRel.DeviceInterface.LegacyController;
using Xunit;

namespace LegacyController.Tests
{
    // one class, so that no two tests drive the same controller DLL stand-in at once
    public class ControllerTests
    {
        /// <summary>
        /// Resolves a name against the folder that holds the library assembly, where the template
        /// setting files are expected.
        /// </summary>
        static string BesideLibrary(string name)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(LegacyControllerBase).Assembly.Location), name);
        }

        [Theory]
        [InlineData(typeof(Eurotherm2xxx), "Eurotherm 2000 Series", 73, 1273, "Eurothrm.set")]
        [InlineData(typeof(Lakeshore331), "Lakeshore", 2, 800, "Lakeshore335.set")]
        public void ControllerReachesTheSetPoint(Type type, string name, double minimum, double maximum, string template)
        {
            using (LegacyControllerBase controller = (LegacyControllerBase)Activator.CreateInstance(type))
            {
                Parameter temperature = controller.Parameters[0];
                Assert.Equal(name, controller.Name);
                Assert.Equal(new[] { minimum, maximum }, new[] { temperature.Minimum, temperature.Maximum });

                // The settings type differs per controller, so dynamic reaches SetFile and
                // StabPeriod on either one.
                dynamic settings = controller.Settings;
                settings.SetFile = BesideLibrary(template);
                settings.StabPeriod = 40;
                // Assigning the text back to itself forces a full XML round trip. A new settings
                // object must appear, and StabPeriod must survive as 40.
                controller.SerialisedSettings = controller.SerialisedSettings;
                Assert.NotSame(settings, controller.Settings);
                Assert.Equal(40, (int)((dynamic)controller.Settings).StabPeriod);

                List<double[]> readings = new List<double[]>();
                ManualResetEvent reached = new ManualResetEvent(false);
                controller.NewValues += (s, e) =>
                {
                    // The controller locks the parameter while it updates the values, so reading
                    // both values under the lock keeps each pair consistent.
                    lock (temperature)
                    {
                        readings.Add(new[] { temperature.Values["Sample"], temperature.Values["Control"] });
                    }
                };
                controller.SetPointReached += (s, e) => reached.Set();

                controller.Connect();
                // The private field holds the temporary setting file written at Connect. The test
                // expects that file to contain StabPeriod filled in from the settings.
                string setFile = (string)typeof(LegacyControllerBase).GetField("m_sTemporarySetFile", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
                Assert.Contains("TStabPeriod=40", File.ReadAllLines(setFile));
                // 310 lies inside both ranges, 73 to 1273 and 2 to 800.
                temperature.SetPoint = 310;

                // WaitOne returns false after 15 seconds without the event, which fails the test.
                Assert.True(reached.WaitOne(15000));
                Assert.True(temperature.IsAtSetPoint);
                controller.Disconnect();
                Assert.False(controller.IsConnected);
                Assert.False(File.Exists(setFile));
                lock (temperature)
                {
                    double[] last = readings[readings.Count - 1];
                    // The last sample reading must be within 3 K below the set point, and the
                    // control reading within 1 K.
                    Assert.InRange(last[0], 307, 310);
                    Assert.InRange(last[1], 309, 310);
                    // At least one early reading must show control ahead of a sample still below
                    // 305, as it would be while the sample is heating.
                    Assert.Contains(readings, r => r[0] < 305 && r[1] > r[0]);
                }
            }
        }

        [Theory]
        [InlineData(null, "The setting file could not be found")]
        [InlineData("TStabPeriod=$TStabPeriod$\nSpeed=$Speed$\n", "The keyword 'Speed' in the setting file is not recognised at line 2")]
        [InlineData("TStabPeriod=$TStabPeriod$\n", "TStabSampleTarget is missing from the setting file")]
        public void ConnectTellsTheUserWhatIsWrongWithTheSettingFile(string content, string message)
        {
            // When content is null, nothing is written to this path, which gives the missing file
            // case.
            string setFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            if (content != null)
            {
                File.WriteAllText(setFile, content);
            }
            try
            {
                using (Eurotherm2xxx controller = new Eurotherm2xxx())
                {
                    ((Eurotherm2xxxSettings)controller.Settings).SetFile = setFile;
                    DeviceUserMsgException ex = Assert.Throws<DeviceUserMsgException>(() => controller.Connect());
                    // StartsWith lets the message carry further detail after the expected text.
                    Assert.StartsWith(message, ex.Message);
                    Assert.False(controller.IsConnected);
                }
            }
            finally
            {
                // File.Delete does not throw when the file was never created.
                File.Delete(setFile);
            }
        }

        [Fact]
        public void GpibAddressOutOfRangeIsRefused()
        {
            using (Lakeshore331 controller = new Lakeshore331())
            {
                ((Lakeshore331Settings)controller.Settings).SetFile = BesideLibrary("Lakeshore335.set");
                ((Lakeshore331Settings)controller.Settings).Address = 31;
                // Address 31 is past the highest GPIB primary address, 30, so getting a device
                // handle fails. This surfaces as a device error rather than a user message.
                DeviceErrorException ex = Assert.Throws<DeviceErrorException>(() => controller.Connect());
                Assert.Equal("Error Connecting to device: GPIB error getting device handle", ex.Message);
            }
        }
    }
}
