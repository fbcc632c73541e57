// Stand-in, built into LegacyController.dll off Windows only, for System.Design's
// System.Windows.Forms.Design.FileNameEditor, whose EditValue Mono leaves unimplemented:
// the property grid's "..." button opens the dialog that InitializeDialog prepares.
using System.ComponentModel;
using System.Drawing.Design;

namespace System.Windows.Forms.Design
{
    /// <summary>
    /// Edits a file name property with an OpenFileDialog
    /// </summary>
    public class FileNameEditor : UITypeEditor
    {
        #region Private Member Vars
        OpenFileDialog m_OpenFileDialog;
        #endregion Private Member Vars

        #region UITypeEditor Methods
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        /// <summary>
        /// Shows the dialog; returns the file chosen, or the value unchanged when the dialog is cancelled
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (m_OpenFileDialog == null)
            {
                m_OpenFileDialog = new OpenFileDialog();
                InitializeDialog(m_OpenFileDialog);
            }
            m_OpenFileDialog.FileName = value as string;
            if (m_OpenFileDialog.ShowDialog() == DialogResult.OK)
            {
                return m_OpenFileDialog.FileName;
            }
            return value;
        }
        #endregion UITypeEditor Methods

        /// <summary>
        /// Prepares the dialog before it is first shown; the derived editors set it up
        /// </summary>
        protected virtual void InitializeDialog(OpenFileDialog openFileDialog)
        {
        }
    }
}
