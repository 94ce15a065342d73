/*
 * Opens the user manual stored beside the plug-in assembly, preferring Manual.html over Manual.md,
 * and shows an information box when neither file exists; the command is always enabled.
 */
namespace CulvertBuilder
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Input;

    public class HelpCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) { return true; }

        public void Execute(object parameter)
        {
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var manualPath = new[] { Path.Combine(directory, "Manual.html"), Path.Combine(directory, "Manual.md") }.FirstOrDefault(File.Exists);
            if (manualPath != null)
                Process.Start(new ProcessStartInfo(manualPath) { UseShellExecute = true });
            else
                MessageBox.Show("Manual not found next to the DLL.",
                                "Help Missing", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
