/*
 * Sets up a property-grid file picker that opens in the default configuration folder and lists
 * text files, for naming the file that receives the auto-tune PID table.
 */
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;


namespace JalviRel.DeviceInterface.LegacyController.TypeEditors
{
    /// <summary>
    /// Specialisation of the standard FileNameEditor
    /// to select the file for the Auto-tune PID parameters
    /// </summary>
    public class FileNameEditorPid : FileNameEditor 
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FileNameEditorPid()
            : base()
        {
        }


        protected override void  InitializeDialog(OpenFileDialog openFileDialog)
        {
            // The base call comes first so the settings below replace any filter or title it
            // applies.
            base.InitializeDialog(openFileDialog);

            string dir = LegacyControllerBase.GetDefaultConfigPath();
            openFileDialog.Filter = "Text files (*.txt)|*.txt";
            openFileDialog.DefaultExt = "txt";
            openFileDialog.InitialDirectory = dir;
            // A file that does not exist yet may be named, since this file is written to rather
            // than read.
            openFileDialog.CheckFileExists = false;
            openFileDialog.CheckPathExists = true;
            openFileDialog.Multiselect = false;
            openFileDialog.ShowReadOnly = false;
            openFileDialog.Title = "Please enter a file name for the Auto-tune PID parameters.";
        }
    }
}
