// Stand-in for Ookii.Dialogs.Wpf.VistaFolderBrowserDialog (not served here): hands on to System.Windows.Forms.FolderBrowserDialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            // This stub always shows the WinForms dialog; Ookii shows the Vista-style one where
            // supported.
            using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedPath ?? "" })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
