/*
 * Runs the batch-creation ribbon button. Each click refreshes the license-gated buttons, then
 * checks in order for a valid license, an Enterprise license type and an open drawing, and opens
 * the batch form only when all three hold. Each failed check shows its own message and returns.
 */
using System;
using System.Windows.Input;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace CulvertBuilder
{
	public class MultiRelayCommandHandler : ICommand
	{
		public event EventHandler? CanExecuteChanged;
		public bool CanExecute(object parameter)
		{
			return true;
		}
		public void Execute(object? parameter)
		{
			// Refreshing first brings the gated buttons in line with the current license before
			// any check runs.
			RibbonManager.UpdateLicenseGatedControls();
			bool isEnterpriseLicense = false;
			if (!LicenseManager.IsLicenseValid())
			{
				DialogResult licenseResult = MessageBox.Show("Culvert Builder requires a valid trial or paid license.\n\nOpen the purchase page in your browser?", "Culvert Builder", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				if (licenseResult == DialogResult.Yes)
				{
					LicenseManager.OpenPurchaseUrl();
				}
				return;
			}

			// When the license type can't be read, isEnterpriseLicense stays false, so the click
			// ends at the Enterprise message.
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
			Autodesk.AutoCAD.ApplicationServices.Document activeDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			if (activeDocument == null)
			{
				Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Please open a document before running this command.");
				return;
			}
			// Every plugin button is disabled while the form is open; ShowModelessDialog returns
			// at once, so this method ends while the form stays up.
			RibbonManager.SetPluginButtonsEnabled(false);
			var multiForm = new MultiGUI();
			multiForm.FormClosed += (s, ev) => { };
			Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(multiForm);
		}
	}
}
