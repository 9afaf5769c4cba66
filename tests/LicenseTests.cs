/*
 * Checks the licensing flow on a profile that has never held a key: a fresh run is in the trial,
 * logs its launch and reaches the main window through the Demo button, an expired install date
 * disables Demo, and activation rejects empty and wrong keys. The tests drive the real forms
 * through private fields fetched with Ui.Field, and Ui.MessagesOf closes any message boxes they
 * raise. The expiry test rewrites the install timestamp in the current user's registry and
 * restores it in finally, calling LicenseManager.ResetCache after each write so that GetStatus
 * reads the registry again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using RegisTrace_v2;
using RegisTrace_v2.License;
using Xunit;

namespace Tests
{
    /// <summary>Runs on the fresh HOME that tests/run.sh gives the test run: no key is ever made or stored.</summary>
    public class LicenseTests
    {
        [Fact]
        public void FreshProfileStartsTheDemoLogsTheLaunchAndDemoOpensTheMainWindow()
        {
            Assert.Equal(LicenseStatus.Trial, LicenseManager.GetStatus());
            // The range allows up to five minutes of the trial to have passed since the install
            // date recorded for this profile.
            Assert.InRange(LicenseManager.TrialTimeRemaining, TimeSpan.FromMinutes(25), TimeSpan.FromMinutes(30));

            bool mainWindowOpened = false;
            // A WinForms timer ticks on the message loop that the entry point starts, so this
            // polling runs while EntryPoint.Invoke below is blocked.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var license = Application.OpenForms.OfType<LicenseForm>().FirstOrDefault();
                // The Demo button is clicked on every tick while the license form is open; once
                // that form closes, FirstOrDefault returns null and the click is skipped.
                if (license != null)
                    Ui.Field<Button>(license, "btnDemo").PerformClick();
                var main = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                // Opacity reaching 1 marks the end of the opening animation, the same test
                // Ui.OpenMainWindow uses.
                if (main != null && main.Opacity == 1)
                {
                    mainWindowOpened = true;
                    timer.Stop();
                    // Closing the main window ends the application's message loop, which lets
                    // Invoke return so the assertions can run.
                    main.Close();
                }
            };
            timer.Start();
            // Passing null arguments assumes that the entry point takes no parameters.
            typeof(Form1).Assembly.EntryPoint.Invoke(null, null);

            Assert.True(mainWindowOpened);
            // Single requires the fresh log folder to hold exactly one file, the one written by
            // this launch.
            string log = Directory.GetFiles(LicenseLogger.GetLogFolder()).Select(File.ReadAllText).Single();
            Assert.Contains("[ЗАПУСК]", log);
            Assert.Contains($"|  {LicenseManager.MachineId}  |  ДЕМО", log);
        }

        [Fact]
        public void ExpiredDemoDisablesTheDemoButton()
        {
            // The sub-key name comes from LicenseManager's private GetRegistrySubKey, so the test
            // writes to the same key that the manager reads.
            string keyPath = @"SOFTWARE\Microsoft\DeviceSettings\" + (string)typeof(LicenseManager)
                .GetMethod("GetRegistrySubKey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // The current install date is saved first so that the finally block can put it back.
            var start = LicenseManager.InstallDate;
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                key.SetValue("InstallTimestamp", DateTime.UtcNow.AddMinutes(-31).Ticks.ToString());
            try
            {
                // Without a cache reset, GetStatus could return the status it computed before the
                // timestamp changed.
                LicenseManager.ResetCache();
                Assert.Equal(LicenseStatus.Expired, LicenseManager.GetStatus());
                using (var form = new LicenseForm())
                    Assert.False(Ui.Field<Button>(form, "btnDemo").Enabled);
            }
            finally
            {
                // The timestamp is restored even when an assertion fails, so later tests still
                // start inside the trial.
                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                    key.SetValue("InstallTimestamp", start.Ticks.ToString());
                LicenseManager.ResetCache();
            }
        }

        [Fact]
        public void ActivationWarnsOnEmptyKeyRefusesWrongKeyAndFormatsTheKey()
        {
            using (var form = new LicenseForm())
            {
                form.Show();
                var key = Ui.Field<TextBox>(form, "txtLicenseKey");
                var activate = Ui.Field<Button>(form, "btnActivate");

                // An empty key raises exactly one warning box, whose text MessagesOf collects
                // before closing it.
                Assert.Equal(new[] { "Введите ключ активации!" }, Ui.MessagesOf(activate.PerformClick));

                // The 23 typed characters come back upper-cased, split into groups of five joined
                // by hyphens, and cut to 20 characters, so the trailing "xyz" is dropped.
                key.Text = "abcde12345fghij67890xyz";
                Assert.Equal("ABCDE-12345-FGHIJ-67890", key.Text);
                var refused = Ui.MessagesOf(activate.PerformClick);
                Assert.StartsWith("❌ Неверный ключ активации!", refused.Single());
                // A refused key must leave every license state untouched: unlicensed, still in the
                // trial, and with the form not set to continue into the demo.
                Assert.False(LicenseManager.IsLicensed);
                Assert.Equal(LicenseStatus.Trial, LicenseManager.GetStatus());
                Assert.False(form.ContinueDemo);
            }
        }

        [Fact]
        public void CopyButtonPutsTheMachineIdOnTheClipboard()
        {
            using (var form = new LicenseForm())
            {
                form.Show();
                var copy = Ui.Field<Button>(form, "btnCopyId");
                copy.PerformClick();
                Assert.Equal(LicenseManager.MachineId, Clipboard.GetText());
                // Besides filling the clipboard, the button changes its own text to confirm the
                // copy.
                Assert.Equal("✅ OK!", copy.Text);
            }
        }
    }
}
