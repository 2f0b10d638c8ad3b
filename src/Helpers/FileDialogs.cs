using Microsoft.Win32;

namespace Helpers
{
    public class FileDialogs
    {
        /// <summary>
        /// The path chosen in the last dialog that was closed with OK.
        /// </summary>
        public string filename;

        /// <summary>
        /// Shows a save dialog with the given default name, extension and filter. Returns false on
        /// cancel and keeps filename as it was.
        /// </summary>
        public bool FileSaveDialog(string filename, string extension, string filter)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = filename;
            dlg.DefaultExt = extension;
            dlg.Filter = filter;
            if (dlg.ShowDialog() == true)
            {
                this.filename = dlg.FileName;
                return true;
            }
            return false;
        }
    }
}
