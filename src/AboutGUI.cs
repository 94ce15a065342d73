/*
 * Modal About dialog that fills its labels from assembly metadata when it loads, and sends clicks
 * to the license dialog, the EULA viewer or the default browser. The constructor wires every
 * handler after InitializeComponent has created the controls. An OK result from the license dialog
 * refreshes the ribbon's license-gated controls and reloads the displayed metadata, so a new key
 * shows without reopening the window. If a browser cannot be started, the error is caught and
 * shown as a warning message box.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CulvertBuilder
{
    public partial class AboutGUI : Form
    {
        private IContainer components;
        private PictureBox pictureBoxLogo;
        private Label labelProductName;
        private Label labelProductIdentity;
        private Label labelProductLicense;
        private Label labelProductSupport;
        private Label labelProductVersion;
        private Label labelProductCopyright;
        private LinkLabel linkLabelAssemblyDescription;
        private LinkLabel linkLabelLicense;
        private LinkLabel linkLabelTrademark;
        private Button buttonOK;
        private Button buttonLicense;
        private Button buttonEULA;
        private PictureBox pictureBoxQR;

        public AboutGUI()
        {
            // Must run first, because the handler wiring below reads the control fields this call
            // assigns.
            InitializeComponent();

            Load += AboutGUI_Load;

            // Each subscription is skipped when its control field is null, so a null field does
            // not throw during construction.
            if (buttonOK != null)
                buttonOK.Click += ButtonOK_Click;

            // The license button shares the license link's handler, so both open the same license
            // dialog.
            if (buttonLicense != null)
                buttonLicense.Click += LicenseLink_LinkClicked;

            if (buttonEULA != null)
                buttonEULA.Click += ButtonEULA_Click;

            if (linkLabelAssemblyDescription != null)
                linkLabelAssemblyDescription.LinkClicked += ProductInfoLink_LinkClicked;

            if (linkLabelLicense != null)
                linkLabelLicense.LinkClicked += LicenseLink_LinkClicked;

            if (linkLabelTrademark != null)
                linkLabelTrademark.LinkClicked += FollowLink_LinkClicked;
        }

        private void AboutGUI_Load(object sender, EventArgs e)
        {
            LoadAssemblyMetadata();
        }

        /// <summary>
        /// Passing this as the owner keeps the license dialog modal over the About window. Only an
        /// OK result triggers the ribbon refresh and the metadata reload, so cancelling leaves the
        /// display unchanged.
        /// </summary>
        private void LicenseLink_LinkClicked(object sender, EventArgs e)
        {
            using (LicenseGUI licenseGui = new LicenseGUI())
            {
                DialogResult result = licenseGui.ShowDialog(this);

                if (result == DialogResult.OK)
                {
                    RibbonManager.UpdateLicenseGatedControls();
                    LoadAssemblyMetadata();
                }
            }
        }

        /// <summary>
        /// Opens a fixed license-library page through the shell so the default browser handles it.
        /// A failure to start is reported as a warning instead of escaping the click handler.
        /// </summary>
        private void FollowLink_LinkClicked(object sender, EventArgs e)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("https://app.gumroad.com/library")
                {
                    UseShellExecute = true
                };

                Process.Start(startInfo);
            }
            catch
            {
                MessageBox.Show(
                    "Unable to open the Gumroad library in your default browser.",
                    "Culvert Builder",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns the value of the first AssemblyMetadataAttribute whose key matches while
        /// ignoring case, so the key support finds an attribute keyed Support. Returns null when no
        /// attribute matches.
        /// </summary>
        private static string ExtractDescriptionValue(Assembly assembly, string key)
        {
            var attrs = assembly.GetCustomAttributes<AssemblyMetadataAttribute>();
            return attrs.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        private static string ExtractTmLabel(string copyright)
        {
            if (string.IsNullOrWhiteSpace(copyright))
                return null;

            int tmIndex = copyright.IndexOf("TM", StringComparison.OrdinalIgnoreCase);
            if (tmIndex < 0)
                return null;

            string after = copyright.Substring(tmIndex + 2).Trim();
            int endIdx = after.IndexOfAny(new[] { '.', '\n', '\r' });
            if (endIdx >= 0)
                after = after.Substring(0, endIdx).Trim();

            return string.IsNullOrWhiteSpace(after) ? null : after;
        }

        private void ProductInfoLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The link's own text is used as the address, with no scheme, because OpenUrl adds
            // one.
            if (sender is LinkLabel link && !string.IsNullOrWhiteSpace(link.Text))
                OpenUrl(link.Text);
        }

        private void ProductLicenseLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (sender is LinkLabel link && !string.IsNullOrWhiteSpace(link.Text))
                OpenUrl(link.Text);
        }

        private void ProductSupport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (sender is LinkLabel link && !string.IsNullOrWhiteSpace(link.Text))
                OpenExternal(link.Text);
        }

        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://" + url) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Unable to open https://" + url, "Culvert Builder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static void OpenExternal(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Unable to open " + url, "Culvert Builder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Ignores a null control and writes an empty string for null text, so missing metadata
        /// clears a label instead of throwing.
        /// </summary>
        private static void SetLabelText(Control label, string text)
        {
            if (label == null)
                return;

            label.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Fills the labels from the plug-in's assembly attributes and the licence file: name,
        /// version, build date and owner, this machine's id, the licence tier with its expiry,
        /// and the support contact.
        /// </summary>
        private void LoadAssemblyMetadata()
        {
            Assembly assembly = typeof(AboutGUI).Assembly;
            string copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
            string licenseType = LicenseManager.GetLicenseTypeFromLicenseFile();
            DateTime expiry = LicenseManager.GetExpiryFromLicenseFile();

            SetLabelText(labelProductName, assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name);
            SetLabelText(labelProductVersion, "Version " + assembly.GetName().Version);
            SetLabelText(labelProductCopyright, "Last Compiled " + System.IO.File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd")
                + ", " + (ExtractTmLabel(copyright) ?? copyright));
            SetLabelText(labelProductIdentity, "Product Id: " + LicenseManager.GetMachineId());
            SetLabelText(labelProductLicense, licenseType == null
                ? "License: none"
                : "License: " + licenseType + (expiry == DateTime.MinValue ? string.Empty : ", expires " + expiry.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
            SetLabelText(labelProductSupport, "Support: " + ExtractDescriptionValue(assembly, "Support"));
            SetLabelText(linkLabelAssemblyDescription, new Uri(LicenseManager.PurchaseUrl).Host);
            SetLabelText(buttonLicense, licenseType == null ? "Activate License" : "Update License");
        }

        private void ButtonOK_Click(object sender, EventArgs e) => Close();
        private void ButtonLicense_Click(object sender, EventArgs e)
        {
        }
        private void ButtonEULA_Click(object sender, EventArgs e)
        {
            // When no license type can be read, the EULA form gets LicenseType.None rather than
            // whatever the out parameter holds.
            LicenseManager.LicenseType licenseType;
            bool hasLicense = LicenseManager.TryGetLicenseType(out licenseType);
            using (EULAForm eulaForm = new EULAForm(hasLicense ? licenseType : LicenseManager.LicenseType.None))
            {
                eulaForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// The designer container is released only on explicit disposal. The base call then
        /// disposes the form and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the fixed-size dialog. OK is both the accept and the cancel button, so Enter and
        /// Escape each close the window. The logo, the QR image and the icon are read from the
        /// form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(AboutGUI));
            this.pictureBoxLogo = new PictureBox();
            this.labelProductName = new Label();
            this.labelProductIdentity = new Label();
            this.labelProductLicense = new Label();
            this.labelProductSupport = new Label();
            this.labelProductVersion = new Label();
            this.labelProductCopyright = new Label();
            this.linkLabelAssemblyDescription = new LinkLabel();
            this.linkLabelLicense = new LinkLabel();
            this.linkLabelTrademark = new LinkLabel();
            this.buttonOK = new Button();
            this.buttonLicense = new Button();
            this.buttonEULA = new Button();
            this.pictureBoxQR = new PictureBox();
            ((ISupportInitialize)(this.pictureBoxLogo)).BeginInit();
            ((ISupportInitialize)(this.pictureBoxQR)).BeginInit();
            this.SuspendLayout();

            // Picture box (logo)
            this.pictureBoxLogo.Image = (Image)resources.GetObject("pictureBoxLogo.Image");
            this.pictureBoxLogo.Location = new Point(20, 20);
            this.pictureBoxLogo.Name = "pictureBoxLogo";
            this.pictureBoxLogo.Size = new Size(120, 120);
            this.pictureBoxLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBoxLogo.TabIndex = 0;
            this.pictureBoxLogo.TabStop = false;

            // Label product name
            this.labelProductName.AutoSize = true;
            this.labelProductName.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold);
            this.labelProductName.Location = new Point(160, 20);
            this.labelProductName.Name = "labelProductName";
            this.labelProductName.Size = new Size(124, 21);
            this.labelProductName.TabIndex = 1;
            this.labelProductName.Text = "Product Name";

            // Label product identity
            this.labelProductIdentity.AutoSize = true;
            this.labelProductIdentity.Font = new Font("Microsoft Sans Serif", 9.75F);
            this.labelProductIdentity.Location = new Point(160, 129);
            this.labelProductIdentity.Name = "labelProductIdentity";
            this.labelProductIdentity.Size = new Size(73, 17);
            this.labelProductIdentity.TabIndex = 2;
            this.labelProductIdentity.Text = "Product Id";

            // Label product license
            this.labelProductLicense.AutoSize = true;
            this.labelProductLicense.Font = new Font("Microsoft Sans Serif", 9.75F);
            this.labelProductLicense.Location = new Point(160, 51);
            this.labelProductLicense.Name = "labelProductLicense";
            this.labelProductLicense.Size = new Size(72, 17);
            this.labelProductLicense.TabIndex = 3;
            this.labelProductLicense.Text = "License";

            // Label product version
            this.labelProductVersion.AutoSize = true;
            this.labelProductVersion.Font = new Font("Microsoft Sans Serif", 9.75F);
            this.labelProductVersion.Location = new Point(160, 77);
            this.labelProductVersion.Name = "labelProductVersion";
            this.labelProductVersion.Size = new Size(118, 17);
            this.labelProductVersion.TabIndex = 4;
            this.labelProductVersion.Text = "Product Version";

            // Label product compiled
            this.labelProductCopyright.AutoSize = true;
            this.labelProductCopyright.Font = new Font("Microsoft Sans Serif", 9.75F);
            this.labelProductCopyright.Location = new Point(160, 103);
            this.labelProductCopyright.Name = "labelProductCopyright";
            this.labelProductCopyright.Size = new Size(118, 17);
            this.labelProductCopyright.TabIndex = 5;
            this.labelProductCopyright.Text = "Last Compiled";

            // Label product support
            this.labelProductSupport.AutoSize = true;
            this.labelProductSupport.Font = new Font("Microsoft Sans Serif", 9.75F);
            this.labelProductSupport.Location = new Point(160, 263);
            this.labelProductSupport.Name = "labelProductSupport";
            this.labelProductSupport.Size = new Size(161, 17);
            this.labelProductSupport.TabIndex = 10;
            this.labelProductSupport.Text = "Support Methods";

            // Link label product info
            this.linkLabelAssemblyDescription.AutoSize = true;
            this.linkLabelAssemblyDescription.Font = new Font("Microsoft Sans Serif", 9.75F);
            this.linkLabelAssemblyDescription.Location = new Point(160, 160);
            this.linkLabelAssemblyDescription.Name = "linkLabelAssemblyDescription";
            this.linkLabelAssemblyDescription.Size = new Size(191, 17);
            this.linkLabelAssemblyDescription.TabIndex = 6;
            this.linkLabelAssemblyDescription.TabStop = true;
            this.linkLabelAssemblyDescription.Text = "link.url";

            // Link label license
            this.linkLabelLicense.AutoSize = true;
            this.linkLabelLicense.Font = new Font("Microsoft Sans Serif", 9.75F);
            this.linkLabelLicense.Location = new Point(160, 185);
            this.linkLabelLicense.Name = "linkLabelLicense";
            this.linkLabelLicense.Size = new Size(236, 17);
            this.linkLabelLicense.TabIndex = 7;
            this.linkLabelLicense.TabStop = true;
            this.linkLabelLicense.Text = "Add or update a license key";

            // Link label trademark
            this.linkLabelTrademark.AutoSize = true;
            this.linkLabelTrademark.Font = new Font("Microsoft Sans Serif", 9.75F);
            this.linkLabelTrademark.Location = new Point(160, 210);
            this.linkLabelTrademark.Name = "linkLabelTrademark";
            this.linkLabelTrademark.Size = new Size(179, 17);
            this.linkLabelTrademark.TabIndex = 8;
            this.linkLabelTrademark.TabStop = true;
            this.linkLabelTrademark.Text = "Manage your licenses";

            // Picture box (QR)
            this.pictureBoxQR.Image = (Image)resources.GetObject("pictureBoxQR.Image");
            this.pictureBoxQR.Location = new Point(20, 160);
            this.pictureBoxQR.Name = "pictureBoxQR";
            this.pictureBoxQR.Size = new Size(120, 120);
            this.pictureBoxQR.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBoxQR.TabIndex = 9;
            this.pictureBoxQR.TabStop = false;

            // Buttons
            this.buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonOK.Location = new Point(397, 313);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(78, 28);
            this.buttonOK.TabIndex = 13;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;

            this.buttonLicense.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonLicense.Location = new Point(136, 313);
            this.buttonLicense.Name = "buttonLicense";
            this.buttonLicense.Size = new Size(135, 28);
            this.buttonLicense.TabIndex = 12;
            this.buttonLicense.Text = "Text";
            this.buttonLicense.UseVisualStyleBackColor = true;
            this.buttonLicense.Click += new EventHandler(this.ButtonLicense_Click);

            this.buttonEULA.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonEULA.Location = new Point(30, 313);
            this.buttonEULA.Name = "buttonEULA";
            this.buttonEULA.Size = new Size(100, 28);
            this.buttonEULA.TabIndex = 11;
            this.buttonEULA.Text = "View EULA";
            this.buttonEULA.UseVisualStyleBackColor = true;

            // === Main Form ===
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonOK;
            this.ClientSize = new Size(487, 360);
            this.Controls.Add(this.buttonEULA);
            this.Controls.Add(this.buttonLicense);
            this.Controls.Add(this.pictureBoxQR);
            this.Controls.Add(this.pictureBoxLogo);
            this.Controls.Add(this.labelProductName);
            this.Controls.Add(this.labelProductLicense);
            this.Controls.Add(this.labelProductVersion);
            this.Controls.Add(this.labelProductCopyright);
            this.Controls.Add(this.labelProductIdentity);
            this.Controls.Add(this.linkLabelAssemblyDescription);
            this.Controls.Add(this.linkLabelLicense);
            this.Controls.Add(this.linkLabelTrademark);
            this.Controls.Add(this.labelProductSupport);
            this.Controls.Add(this.buttonOK);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "About Culvert Builder";

            ((ISupportInitialize)(this.pictureBoxLogo)).EndInit();
            ((ISupportInitialize)(this.pictureBoxQR)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
