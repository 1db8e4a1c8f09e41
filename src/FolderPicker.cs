using System.IO;
using System.Windows;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace NormeFen
{
    public static class FolderPicker
    {
        /// <summary>Dialogue de choix de dossier, propriété de la fenêtre WPF ; null si annulé.</summary>
        public static string Pick(Window owner, string title, string initialFolder)
        {
            using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog { Description = title, ShowNewFolderButton = true })
            {
                if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)) dialog.SelectedPath = initialFolder;
                WinForms.NativeWindow parent = new WinForms.NativeWindow();
                parent.AssignHandle(new WindowInteropHelper(owner).Handle);
                try { return dialog.ShowDialog(parent) == WinForms.DialogResult.OK ? dialog.SelectedPath : null; }
                finally { parent.ReleaseHandle(); }
            }
        }
    }
}
