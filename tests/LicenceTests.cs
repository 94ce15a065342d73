/*
 * Exercises LicenseManager directly and through the commands, against the licence file in the
 * user's application data folder. Each test clears, deletes or overwrites that file, and Dispose,
 * which xUnit calls after every test, resets and reseeds a five-day trial so that later tests
 * start licensed again. Tests run inside Host.Run on the UI thread; message box texts and editor
 * output are read back from Host, the boxes only after a pump.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CulvertBuilder.Tests
{
    /// <summary>
    /// The licence as the product keeps it. Each test starts from the product's own clean state
    /// and leaves a fresh trial behind.
    /// </summary>
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// The tests write and delete this file directly to put the licence into each state.
        /// </summary>
        private static readonly string LicenceFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiteRa", "license.dat");

        public void Dispose() => Host.Run(() => LicenseManager.ResetAndReseedTrial(TimeSpan.FromDays(5)));

        [Fact]
        public void LoadingSeedsATrialThatValidatesAndReadsAsTrial()
        {
            Host.Run(() =>
            {
                Host.NewDrawing();
                LicenseManager.ClearTrialAnchorsAndLicense();
                // Clearing first makes the seeding start from no licence, as at a first load.
                LicenseManager.SeedTrialForBuildConfig();

                Assert.True(LicenseManager.IsLicenseValid());
                Assert.True(LicenseManager.TryGetLicenseType(out var type));
                Assert.Equal(LicenseManager.LicenseType.Trial, type);
                // The five-day trial's expiry must lie between 4.99 days (about 14 minutes of
                // slack) and 5 days from now.
                Assert.InRange(LicenseManager.GetExpiryFromLicenseFile(), DateTime.UtcNow.AddDays(4.99), DateTime.UtcNow.AddDays(5));
            });
        }

        [Fact]
        public void ExpiredOtherMachinesAndDamagedLicencesAreRefused()
        {
            Host.Run(() =>
            {
                Host.NewDrawing();
                LicenseManager.ClearTrialAnchorsAndLicense();
                // A duration of minus one day writes a trial that has already expired when
                // checked.
                LicenseManager.EnsureTrialOnFirstRun(TimeSpan.FromDays(-1), bindToMachine: true, writeAnchors: true);
                Assert.False(LicenseManager.IsLicenseValid());
                // The expiry message arrives as a message box, so the loop is pumped until Host's
                // timer has read it.
                Host.Pump(300);
                Assert.Contains(Host.Messages, m => m.StartsWith("Your license lease (or trial) ended at"));

                LicenseManager.ClearTrialAnchorsAndLicense();
                // An unexpired trial written without binding to this machine must still be
                // refused, with its reason written to the editor output.
                LicenseManager.EnsureTrialOnFirstRun(TimeSpan.FromDays(5), bindToMachine: false, writeAnchors: true);
                Assert.False(LicenseManager.IsLicenseValid());
                Assert.Contains("Trial was issued for a different machine", Host.Output.ToString());

                // Content that is not a licence must fail both the validity check and the type
                // check.
                File.WriteAllText(LicenceFile, "not a licence");
                Assert.False(LicenseManager.IsLicenseValid());
                Assert.False(LicenseManager.TryGetLicenseType(out _));
                Assert.Contains("License validation error", Host.Output.ToString());
            });
        }

        [Fact]
        public void WithoutALicenceTheCommandAsksForAKeyAndRefusesAMadeUpOne()
        {
            Host.Run(() =>
            {
                Host.NewDrawing();
                File.Delete(LicenceFile);
                // The made-up key is shown to fail on its own before it is typed into the dialog.
                Assert.False(LicenseManager.ValidateKey("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY-Z2345", LicenseManager.GetMachineId()));
                // Registered before the command runs, so the handler fires when the command opens
                // the licence dialog.
                Host.OnDialog<LicenseGUI>(dialog =>
                {
                    Host.Type(dialog, "key_input", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY-Z2345");
                    Host.Click(dialog, "activateButton");
                    dialog.Close();
                });
                new Execute().CulvertCreation();
                Host.Pump(300);

                // The exact list fixes the order: the key's refusal first, then the command's, and
                // no other box.
                Assert.Equal(new[] { "The provided key is invalid or expired.", "A valid license is required to use Culvert Builder." }, Host.Messages);
                // Without a licence the command opens no culvert window.
                Assert.Null(Host.Open<GUI>());
            });
        }

        [Fact]
        public void AboutShowsTheProductMachineAndTrialAndOpensTheEulaAndTheLicenceDialog()
        {
            Host.Run(() =>
            {
                Host.NewDrawing();
                // Filled inside the dialog handlers and checked only after Execute returns.
                string name = null, version = null, copyright = null, identity = null, licence = null, eula = null;
                bool licenceDialog = false;
                Host.OnDialog<AboutGUI>(about =>
                {
                    name = Host.Field<Label>(about, "labelProductName").Text;
                    version = Host.Field<Label>(about, "labelProductVersion").Text;
                    copyright = Host.Field<Label>(about, "labelProductCopyright").Text;
                    identity = Host.Field<Label>(about, "labelProductIdentity").Text;
                    licence = Host.Field<Label>(about, "labelProductLicense").Text;
                    // These clicks open the EULA and licence dialogs, answered by the handlers
                    // registered below.
                    Host.Click(about, "buttonEULA");
                    Host.Click(about, "buttonLicense");
                    about.Close();
                });
                Host.OnDialog<EULAForm>(form =>
                {
                    // Title and text are joined with a newline so that both can be checked in one
                    // string.
                    eula = form.Text + "\n" + Host.Field<RichTextBox>(form, "_rtb").Text;
                    form.Close();
                });
                Host.OnDialog<LicenseGUI>(dialog =>
                {
                    licenceDialog = true;
                    dialog.Close();
                });
                new AboutCommandHandler().Execute(null);

                Assert.Equal("Culvert Builder", name);
                Assert.Equal("Version 1.5.0.0", version);
                // What follows the copyright's TM mark, up to its full stop.
                Assert.EndsWith(", 2026 Elmevio", copyright);
                Assert.Equal("Product Id: " + LicenseManager.GetMachineId(), identity);
                // The expiry is shown in local time to the minute.
                Assert.Equal("License: Trial, expires " + LicenseManager.GetExpiryFromLicenseFile().ToLocalTime().ToString("yyyy-MM-dd HH:mm"), licence);
                Assert.StartsWith("Culvert Builder — Trial\n", eula);
                Assert.Contains("Trial: temporary access for evaluation purposes only.", eula);
                Assert.True(licenceDialog);
            });
        }
    }
}
