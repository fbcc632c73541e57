/*
 * Checks that the default configuration path and both file name editors follow the root folder
 * registered for the current user. WithConfigFolder builds a fresh temporary root with a
 * Controllers folder inside it, records the root under the registry key, and hands the Controllers
 * path to the test. Its finally block removes the key and the folders even when an assertion
 * fails, so one test's folder never leaks into the next.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using JalviRel.DeviceInterface.LegacyController;
using JalviRel.DeviceInterface.LegacyController.TypeEditors;
using Microsoft.Win32;
using Xunit;

namespace LegacyController.Tests
{
    // one class, so that no two tests write the registry key at once
    public class ConfigFolderTests
    {
        // registers a new root folder with a Controllers folder, as the application does, for the test
        static void WithConfigFolder(Action<string> test)
        {
            // with no entry assembly (the test host) the names come from the library's own attributes
            Assembly library = typeof(LegacyControllerBase).Assembly;
            // The key is built from the library's company and product attributes, so it matches
            // whatever those attributes hold.
            string keyName = string.Format(@"Software\{0}\{1}", library.GetCustomAttribute<AssemblyCompanyAttribute>().Company, library.GetCustomAttribute<AssemblyProductAttribute>().Product);
            // A random name gives each run its own root, so leftovers from an earlier run cannot
            // satisfy the assertions.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string controllers = Path.Combine(root, "Controllers");
            Directory.CreateDirectory(controllers);
            try
            {
                // CreateSubKey opens the key if it already exists, so RootFolder is overwritten
                // rather than duplicated.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName + @"\1.0"))
                {
                    key.SetValue("RootFolder", root);
                }
                test(controllers);
            }
            finally
            {
                // This deletes the whole product key, including the 1.0 subkey, not just the value
                // that was written.
                Registry.CurrentUser.DeleteSubKeyTree(keyName);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void DefaultConfigPathIsTheControllersFolderUnderTheRegisteredRootFolder()
        {
            WithConfigFolder(controllers =>
            {
                Assert.Equal(controllers, LegacyControllerBase.GetDefaultConfigPath());

                // With the Controllers folder gone, the path is expected to be an empty string
                // rather than a folder that does not exist.
                Directory.Delete(controllers);
                Assert.Equal("", LegacyControllerBase.GetDefaultConfigPath());
            });
        }

        [Theory]
        [InlineData(typeof(FileNameEditorSet), "Setting files (*.set)|*.set", true)]
        [InlineData(typeof(FileNameEditorPid), "Text files (*.txt)|*.txt", false)]
        public void FileNameEditorOpensItsDialogInTheConfigFolder(Type type, string filter, bool mustExist)
        {
            WithConfigFolder(controllers =>
            {
                object editor = Activator.CreateInstance(type);
                OpenFileDialog dialog = new OpenFileDialog();
                // InitializeDialog is protected, so it is found by reflection with NonPublic and
                // Instance. The dialog is only prepared here and never shown.
                type.GetMethod("InitializeDialog", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { dialog });

                // The set editor wants an existing file, while the PID editor accepts a name that
                // does not exist yet.
                Assert.Equal(controllers, dialog.InitialDirectory);
                Assert.Equal(filter, dialog.Filter);
                Assert.Equal(mustExist, dialog.CheckFileExists);
            });
        }
    }
}
