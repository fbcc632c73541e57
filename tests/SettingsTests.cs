using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JalviRel.DeviceInterface;
using JalviRel.DeviceInterface.LegacyController;
using Microsoft.Win32;
using Xunit;

namespace LegacyController.Tests
{
    public class SettingsTests
    {
        [Theory]
        [InlineData(typeof(Eurotherm2xxxSettings))]
        [InlineData(typeof(Lakeshore331Settings))]
        public void SetIsValidatedThenReported(Type type)
        {
            Settings settings = (Settings)Activator.CreateInstance(type);
            dynamic view = settings;
            List<string> changed = new List<string>();
            settings.SettingChanged += (s, e) => changed.Add(e.PropertyName);

            view.StabPeriod = 40;
            settings.ValidatingSetting += (s, e) => e.Cancel = e.PropertyName == "StabPeriod" && (int)e.Value > 300;

            ArgumentException ex = Assert.Throws<ArgumentException>(() => view.StabPeriod = 301);
            Assert.Equal("StabPeriod", ex.ParamName);
            Assert.Equal(40, (int)view.StabPeriod);
            Assert.Equal(new[] { "StabPeriod" }, changed);
        }

        [Fact]
        public void DefaultConfigPathIsTheControllersFolderUnderTheRegisteredRootFolder()
        {
            // with no entry assembly (the test host) the names come from the library's own attributes
            Assembly library = typeof(LegacyControllerBase).Assembly;
            string keyName = string.Format(@"Software\{0}\{1}", library.GetCustomAttribute<AssemblyCompanyAttribute>().Company, library.GetCustomAttribute<AssemblyProductAttribute>().Product);
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string controllers = Path.Combine(root, "Controllers");
            Directory.CreateDirectory(controllers);
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName + @"\1.0"))
                {
                    key.SetValue("RootFolder", root);
                }
                Assert.Equal(controllers, LegacyControllerBase.GetDefaultConfigPath());

                Directory.Delete(controllers);
                Assert.Equal("", LegacyControllerBase.GetDefaultConfigPath());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyName);
                Directory.Delete(root, true);
            }
        }
    }
}
