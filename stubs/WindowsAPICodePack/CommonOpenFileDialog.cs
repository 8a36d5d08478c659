// Stand-in for the Windows API Code Pack's CommonOpenFileDialog, which no package served here
// provides: only the members Keiki's Dialogs.cs calls, as a folder picker handed on to
// System.Windows.Forms.FolderBrowserDialog.
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string DefaultDirectory { get; set; }
        public string Title { get; set; }
        public bool ShowHiddenItems { get; set; }
        public bool EnsurePathExists { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Title;
                // The initial folder wins; the default one is used where it does not exist.
                dialog.SelectedPath = Directory.Exists(InitialDirectory) ? InitialDirectory : DefaultDirectory;
                if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                if (EnsurePathExists && !Directory.Exists(dialog.SelectedPath)) return CommonFileDialogResult.Cancel;
                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
