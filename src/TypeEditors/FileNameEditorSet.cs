using System.Windows.Forms;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace JalviRel.DeviceInterface.LegacyController.TypeEditors
{
    /// <summary>
    /// This class is used to create a user interface editor to edit the SetFile in the Lakeshore331Settings
    /// It overrides the System.Windows.Forms.Design.FileNameEditor class
    /// WHEN ADDING THE DLL to the list DECORATE WITH ...
    /// [Editor(typeof(FileNameEditorSet), typeof(UITypeEditor))]
    /// </summary>
    public class FileNameEditorSet : System.Windows.Forms.Design.FileNameEditor
    {
        /// <summary>
        /// Your Class Constructor
        /// </summary>
        public FileNameEditorSet()
            : base()
        {
        }
       
        /// <summary>
        /// Overrides the InitializeDialog Method 
        /// So the OpenFileDialog can be sorted as required.
        /// </summary>
        /// <param name="openFileDialog"></param>
        protected override void InitializeDialog(OpenFileDialog openFileDialog)
        {
            // Call the base first, so the filter and title set below replace the defaults it
            // applies.
            base.InitializeDialog(openFileDialog);
            
            // Set the settings path of the device 
            string sPath = LegacyControllerBase.GetDefaultConfigPath();

            openFileDialog.Filter = "Setting files (*.set)|*.set";
            // Given without the dot; the dialog appends it when a name is typed without an
            // extension.
            openFileDialog.DefaultExt = "set";
            openFileDialog.InitialDirectory = sPath;

            // The dialog will not close on a name that does not exist, so only existing files come
            // back.
            openFileDialog.CheckFileExists = true;
            openFileDialog.Multiselect = false;
            openFileDialog.ShowReadOnly = false;
            openFileDialog.Title = "Please select the setting file for the controller.";
        }

    }
}
