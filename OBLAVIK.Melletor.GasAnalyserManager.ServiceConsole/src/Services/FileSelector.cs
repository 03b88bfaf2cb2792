/*
 * Asks the user for a file path through a WPF save dialog.
 */
using Microsoft.Win32;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Services
{
    public class FileSelector : IFileSelector
    {
        public string Select(string title, string fileTypes)
        {
            // Filter must use the "description|pattern" syntax, or setting it throws.
            var dialog = new SaveFileDialog
            {
                Title = title,
                Filter = fileTypes
            };

            var result = dialog.ShowDialog();

            // ShowDialog returns a nullable bool, so a cancelled or closed dialog gives null.
            if (result != null && result == true)
            {
                return dialog.FileName;
            }

            return null;
        }
    }
}
