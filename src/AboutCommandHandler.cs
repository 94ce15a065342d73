/*
 * Ribbon command handler that first refreshes the license-gated ribbon controls, then shows the
 * About window as a modal dialog and disposes it once it closes.
 */
using System;
using System.Windows.Input;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

using ADApp = Autodesk.AutoCAD.ApplicationServices.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace CulvertBuilder
{
    public class AboutCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// The command is always enabled, so CanExecuteChanged has nothing to announce.
        /// </summary>
        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            RibbonManager.UpdateLicenseGatedControls();
            using (var about = new AboutGUI())
                about.ShowDialog();
        }
    }
}
