/*
 * Shows a fixed-size, centred dialog with the licence terms for one licence tier and a single
 * Accept button. The constructor builds the controls and records the tier. The Load handler fills
 * the read-only text from BuildHelpText and centres the button. The bottom panel's Resize handler
 * centres the button again whenever the panel changes size. Accepting closes the dialog with an OK
 * result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CulvertBuilder
{

    public class EULAForm : Form
    {

        /// <summary>
        /// The tier is fixed at construction; it sets the title at once and the body text when the
        /// form loads.
        /// </summary>
        private readonly LicenseManager.LicenseType _licenseKind;

        private readonly RichTextBox _rtb;
        private readonly Panel _bottomPanel;
        private readonly Button _okButton;

        /// <summary>
        /// Without an argument the dialog describes the Basic tier.
        /// </summary>
        public EULAForm() : this(LicenseManager.LicenseType.Basic) { }

        public EULAForm(LicenseManager.LicenseType licenseKind)
        {

            this._licenseKind = licenseKind;
            // The title uses the enum member's name, so for Trial it reads Culvert Builder —
            // Trial.
            Text = "Culvert Builder — " + this._licenseKind.ToString(); // mostra “Culvert Builder — Basic” na barra de título

            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // With the control box hidden there are no title-bar close buttons, so the Accept
            // button, or Enter through AcceptButton, is the visible way out.
            ControlBox = false;
            ShowInTaskbar = false;
            Width = 700;
            Height = 650;

            // ---- RichTextBoxに同意文を流し込む（フォントは崩れないサイズ指定）----
            var rtb = new RichTextBox();
            rtb.Dock = DockStyle.Fill;
            rtb.ReadOnly = true;                        // 編集不可にして読み取り専用
            rtb.Font = new Font("Yu Gothic UI", 9f);    // Windows標準でほぼ必ず入ってる
            rtb.ScrollBars = RichTextBoxScrollBars.Vertical;
            rtb.BorderStyle = BorderStyle.FixedSingle;
            _rtb = rtb; // 追加

            // ---- 下部パネル（ボタン置き場）----
            Panel bottomPanel = new Panel()
            {
                Dock = DockStyle.Bottom,
                Height = 70
            };
            // Kept in fields so CenterButton can reach the panel and the button after the
            // constructor ends.
            _bottomPanel = bottomPanel;

            // ---- OKボタン ----
            Button okButton = new Button()
            {
                Text = "Accept",
                DialogResult = DialogResult.OK, // クリックするとOK扱いでFormを閉じる
                Width = 140,
                Height = 34,
                Anchor = AnchorStyles.None
            };
            _okButton = okButton;
            okButton.Click += okButton_Click;

            // ボタンを下部パネルへ配置
            bottomPanel.Controls.Add(okButton);

            // フォームにコントロールをぶら下げる（Controlsコレクションに追加）
            Controls.Add(rtb);
            // The fill box is added before the bottom panel, so docking lays out the panel's
            // 70-pixel strip first and the text box takes the rest.
            Controls.Add(bottomPanel);

            // AcceptButtonをセットしておくとEnterキーでOK（ESCキーではいかなくするのだ）
            AcceptButton = okButton;

            // ロード時にもボタン位置を整える（中央寄せ）
            Load += EULAForm_Load;
            bottomPanel.Resize += BottomPanel_Resize;
        }

        private static string BuildHelpText(LicenseManager.LicenseType lic)
        {
            // Any value outside the four named tiers gets the unlicensed label and, in the second
            // switch, no details line.
            string name = lic switch
            {
                LicenseManager.LicenseType.Advanced => "Advanced",
                LicenseManager.LicenseType.Enterprise => "Enterprise",
                LicenseManager.LicenseType.Trial => "Trial",
                LicenseManager.LicenseType.Basic => "Basic",
                _ => "Unlicensed (Basic run)"
            };

            string desc =
                $"Culvert Builder requires a valid license to use all available options.\n" +
                $"Current session: [{name}].\n\n" +
                $"Please insert the license for this computer in the form, test it to see if\nthe license is valid. Then save the XML file with the license in the same\nfolder of Autocad 'Support' folder. So the next time you launch this\napplication, it will read the license properly.\n\n" +
                $"License terms for: [{name}]\n\n";

            string details = lic switch
            {
                LicenseManager.LicenseType.Trial => "Trial: temporary access for evaluation purposes only.\n",
                LicenseManager.LicenseType.Basic => "Basic: access to the standard culvert options.\n",
                LicenseManager.LicenseType.Advanced => "Advanced: access to the standard and advanced culvert options.\n",
                LicenseManager.LicenseType.Enterprise => "Enterprise: access to all culvert options.\n",
                _ => string.Empty
            };

            return desc + details;
        }
        private void okButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }
        private void CenterButton()
        {
            // Centring uses integer division: with a client area 684 pixels wide and 70 high, the
            // 140-by-34 button lands at left 272, top 18; an odd difference drops the half pixel.
            _okButton.Left = (_bottomPanel.ClientSize.Width - _okButton.Width) / 2;
            _okButton.Top = (_bottomPanel.ClientSize.Height - _okButton.Height) / 2;

        }

        // 起動時にEULA本文をRichTextBoxに読み込む☆（＾～＾）
        private void EULAForm_Load(object sender, EventArgs e)
        {
            // By Load, docking has sized the panel, so centring here uses its real dimensions.
            _rtb.Text = BuildHelpText(_licenseKind);
            this.CenterButton();
        }
        private void BottomPanel_Resize(object sender, EventArgs e)
        {
            this.CenterButton(); // パネルの大きさが変わったら真ん中へ☆（＾～＾）

        }
    }

}
