/*
 * Runs the style-manager button: each click refreshes the license-gated buttons, requires a valid
 * Enterprise license, and then shows the style manager as a modal dialog.
 */
using System;
using System.Windows.Input;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace CulvertBuilder
{
	public class StyleCommandHandler : ICommand
	{
		public event EventHandler? CanExecuteChanged;
		public bool CanExecute(object parameter)
		{
			return true;
		}
		public void Execute(object? parameter)
		{
			RibbonManager.UpdateLicenseGatedControls();
			bool isEnterpriseLicense = false;
			// An invalid license ends the click silently, with no message.
			if (!LicenseManager.IsLicenseValid())
			{
				return;
			}

			// A license type that can't be read counts as non-Enterprise.
			if (LicenseManager.TryGetLicenseType(out LicenseManager.LicenseType licenseType))
			{
				isEnterpriseLicense = licenseType == LicenseManager.LicenseType.Enterprise;
			}

			if (!isEnterpriseLicense)
			{
				MessageBox.Show(
					"Mass Culvert Creation requires an Enterprise license.\n\nFor Enterprise plans or multi-seat pricing, email contact@vendor.example.",
					"Enterprise Required",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				return;
			}

			// The using block disposes the form after ShowDialog returns.
			using (Style_Manager styleManagerDialog = new Style_Manager())
			{
				// With ShowDialog() it blocks the main window until the form is closed
				styleManagerDialog.ShowDialog();
			}

		}
	}
}
