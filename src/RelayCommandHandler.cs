/*
 * Runs the single-culvert button: each click refreshes the license-gated buttons, then starts
 * creation through a new Execute instance.
 */
using System;
using System.Windows.Input;

namespace CulvertBuilder
{
	public class RelayCommandHandler : ICommand
	{
		public event EventHandler? CanExecuteChanged;
		public bool CanExecute(object parameter)
		{
			return true;
		}
		public void Execute(object? parameter)
		{
			RibbonManager.UpdateLicenseGatedControls();
			Execute ex = new Execute();
			ex.CulvertCreation();
		}
	}
}
