/*
 * Runs the license activation dialog: it shows this machine's ID read-only and takes a pasted key.
 * On Activate it validates the key against that ID, refuses trial keys, asks the user to confirm
 * the type and expiry, and requires the EULA to be accepted before saving. Only after
 * LicenseManager.SaveKey succeeds does the form record ActivatedKey and close with
 * DialogResult.OK, so callers should read ActivatedKey after that result.
 */
namespace CulvertBuilder
{
    using Autodesk.AutoCAD.ApplicationServices;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Windows.Media;
    using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
    using Color = System.Drawing.Color;
    using Control = System.Windows.Forms.Control;
    using Font = System.Drawing.Font;

    public class LicenseGUI : Form
    {
        /// <summary>
        /// Stays null unless an activation in this dialog was saved.
        /// </summary>
        private string _activatedKey = null;
        private System.ComponentModel.IContainer components;
        private Label title_label;
        private TextBox key_input;
        private TextBox machine_id_input;
        private Label machineIdLabel;
        private Button openPurchaseUrlButton;
        private Button activateButton;
        private Button copyMachineIdButton;

        public LicenseGUI()
        {
            InitializeComponent();
            // The machine ID is filled here and again on Load, so the box is re-queried when the
            // form is shown.
            InitializeMachineInfo();
        }

        public string ActivatedKey => _activatedKey;

        private void SetActivatedKey(string key)
        {
            _activatedKey = key;
        }

        private void LicenseUI_Load(object sender, EventArgs e)
        {
            InitializeMachineInfo();
        }

        private void OpenPurchaseUrlButton_Click(object sender, EventArgs e)
        {
            LicenseManager.OpenPurchaseUrl();
        }

        private void CopyMachineIdButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Clipboard.SetText throws on an empty string, so a blank ID is reported through
                // the catch rather than copied.
                Clipboard.SetText(machine_id_input.Text ?? string.Empty);
                MessageBox.Show("Machine ID copied to clipboard.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Copy failed: " + ex.Message, "Copy Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Activate_Click(object sender, EventArgs e)
        {
            string key = key_input.Text?.Trim();
            string machineId = machine_id_input.Text?.Trim();

            // The box is read-only and filled from GetMachineId, so this only re-queries when that
            // came back blank.
            if (string.IsNullOrWhiteSpace(machineId))
            {
                machineId = LicenseManager.GetMachineId();
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show("Please enter a key.", "Missing Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Every validation failure gets the same message; type and expiry are used only once
            // this returns true.
            if (!LicenseManager.ValidateKey(key, machineId, out var type, out var expiry))
            {
                MessageBox.Show("The provided key is invalid or expired.", "Invalid License", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Trial keys pass validation but are refused here.
            if (type == LicenseManager.LicenseType.Trial)
            {
                MessageBox.Show("This key is a trial. Please provide a valid full license key.", "Key Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The local time is for display only; SaveKey receives the unconverted expiry.
            var expiryLocal = expiry.ToLocalTime();
            if (MessageBox.Show($"License is {type}, expires {expiryLocal:yyyy-MM-dd}. Proceed?", "Confirm License", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            using (var eula = new EULAForm())
            {
                // Cancelling or closing the agreement aborts before anything is saved, and the
                // form is disposed either way.
                if (eula.ShowDialog(this) != DialogResult.OK)
                {
                    MessageBox.Show("End-User License Agreement not accepted. License was not activated.", "EULA Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            try
            {
                // If SaveKey throws, ActivatedKey stays unset and the dialog stays open for
                // another try.
                LicenseManager.SaveKey(key, machineId, expiry, type);
                SetActivatedKey(key);
                MessageBox.Show($"License {type} activated successfully.", "License Activated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("License activation failed: " + ex.Message, "Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void InitializeMachineInfo()
        {
            machine_id_input.Text = LicenseManager.GetMachineId();
            machine_id_input.ReadOnly = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Tab order runs from the key box to the machine ID, Copy, Activate and then the purchase
        /// button; the icon comes from the form's resource file.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseGUI));
            title_label = new Label();
            key_input = new TextBox();
            machine_id_input = new TextBox();
            machineIdLabel = new Label();
            openPurchaseUrlButton = new Button();
            activateButton = new Button();
            copyMachineIdButton = new Button();
            SuspendLayout();
            //
            // title_label
            //
            title_label.AutoSize = true;
            title_label.Font = new Font("Segoe UI", 9.75F);
            title_label.Location = new Point(16, 23);
            title_label.Name = "title_label";
            title_label.Size = new Size(185, 23);
            title_label.TabIndex = 0;
            title_label.Text = "Enter / Paste Your Key:";
            //
            // key_input
            //
            key_input.Location = new Point(16, 53);
            key_input.Margin = new Padding(3, 4, 3, 4);
            key_input.Name = "key_input";
            key_input.Size = new Size(594, 27);
            key_input.TabIndex = 1;
            //
            // machine_id_input
            //
            machine_id_input.Location = new Point(16, 120);
            machine_id_input.Margin = new Padding(3, 4, 3, 4);
            machine_id_input.Name = "machine_id_input";
            machine_id_input.Size = new Size(594, 27);
            machine_id_input.TabIndex = 3;
            //
            // machineIdLabel
            //
            machineIdLabel.AutoSize = true;
            machineIdLabel.Font = new Font("Segoe UI", 9.75F);
            machineIdLabel.Location = new Point(16, 89);
            machineIdLabel.Name = "machineIdLabel";
            machineIdLabel.Size = new Size(101, 23);
            machineIdLabel.TabIndex = 2;
            machineIdLabel.Text = "Machine ID:";
            //
            // copyMachineIdButton
            //
            copyMachineIdButton.Location = new Point(309, 171);
            copyMachineIdButton.Margin = new Padding(3, 4, 3, 4);
            copyMachineIdButton.Name = "copyMachineIdButton";
            copyMachineIdButton.Size = new Size(146, 37);
            copyMachineIdButton.TabIndex = 4;
            copyMachineIdButton.Text = "Copy Machine ID";
            copyMachineIdButton.UseVisualStyleBackColor = true;
            copyMachineIdButton.Click += new EventHandler(CopyMachineIdButton_Click);
            //
            // activateButton
            //
            activateButton.Location = new Point(464, 171);
            activateButton.Margin = new Padding(3, 4, 3, 4);
            activateButton.Name = "activateButton";
            activateButton.Size = new Size(146, 37);
            activateButton.TabIndex = 5;
            activateButton.Text = "Activate";
            activateButton.UseVisualStyleBackColor = true;
            activateButton.Click += new EventHandler(Activate_Click);
            //
            // openPurchaseUrlButton
            //
            openPurchaseUrlButton.Location = new Point(16, 171);
            openPurchaseUrlButton.Margin = new Padding(3, 4, 3, 4);
            openPurchaseUrlButton.Name = "openPurchaseUrlButton";
            openPurchaseUrlButton.Size = new Size(146, 37);
            openPurchaseUrlButton.TabIndex = 6;
            openPurchaseUrlButton.Text = "Get Full License";
            openPurchaseUrlButton.UseVisualStyleBackColor = false;
            openPurchaseUrlButton.BackColor = Color.FromArgb(0, 120, 215);
            openPurchaseUrlButton.ForeColor = Color.White;
            openPurchaseUrlButton.FlatStyle = FlatStyle.Flat;
            openPurchaseUrlButton.FlatAppearance.BorderSize = 0;
            openPurchaseUrlButton.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            openPurchaseUrlButton.Click += new EventHandler(OpenPurchaseUrlButton_Click);
            //
            // LicenseUI
            //
            AutoScaleDimensions = new SizeF(8F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(626, 224);
            Controls.Add(openPurchaseUrlButton);
            Controls.Add(activateButton);
            Controls.Add(copyMachineIdButton);
            Controls.Add(machine_id_input);
            Controls.Add(machineIdLabel);
            Controls.Add(key_input);
            Controls.Add(title_label);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(3, 4, 3, 4);
            Name = "LicenseUI";
            Text = "Dynamic Culvert Builder by Elmevio";
            Load += LicenseUI_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
