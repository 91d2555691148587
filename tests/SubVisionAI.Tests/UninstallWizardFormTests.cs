/*
 * Drives the removal wizard's cleanup by reflection against a fake install in a fresh temporary
 * folder that holds a runtime, models, a settings file and two app files. RunCleanup sets the
 * private check boxes, then calls ExecuteCleanup with fullUninstall true or false while a form
 * timer answers each modal dialog. The reset tests check that only the ticked parts are deleted.
 * The remove tests also check the app files and, after the real setup helpers have run, the
 * certificate, desktop shortcut and uninstall key in the current user's profile.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The forms share one X display and message loop, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SubVisionAI.Tests
{
    public sealed class UninstallWizardFormTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test works in its own GUID-named
        /// folder.
        /// </summary>
        private readonly string _appDir = Path.Combine(Path.GetTempPath(), "svai-test-" + Guid.NewGuid().ToString("N"));

        public UninstallWizardFormTests()
        {
            // There is one small file in each part, so a part that was kept is shown by its file
            // still existing.
            Directory.CreateDirectory(Path.Combine(_appDir, "runtime"));
            File.WriteAllText(Path.Combine(_appDir, "runtime", "python.exe"), "x");
            Directory.CreateDirectory(Path.Combine(_appDir, "models"));
            File.WriteAllText(Path.Combine(_appDir, "models", "model.bin"), "x");
            File.WriteAllText(Path.Combine(_appDir, "user_settings.json"), "{}");
            File.WriteAllText(Path.Combine(_appDir, "main.py"), "");
            File.WriteAllText(Path.Combine(_appDir, "requirements.txt"), "");
        }

        public void Dispose()
        {
            try { Directory.Delete(_appDir, true); } catch { }
        }

        [Fact]
        public void Reset_DeletesOnlyTickedDownloadedParts_AndKeepsTheApp()
        {
            // fullUninstall false is the reset path: the ticked runtime and settings are deleted,
            // the unticked models stay, and the app files stay whatever is ticked.
            RunCleanup(fullUninstall: false, runtime: true, models: false, settings: true, cert: false);

            Assert.False(Directory.Exists(Path.Combine(_appDir, "runtime")));
            Assert.False(File.Exists(Path.Combine(_appDir, "user_settings.json")));
            Assert.True(File.Exists(Path.Combine(_appDir, "models", "model.bin")));
            Assert.True(File.Exists(Path.Combine(_appDir, "main.py")));
            Assert.True(File.Exists(Path.Combine(_appDir, "requirements.txt")));
        }

        [Fact]
        public void Reset_WithNothingTicked_DeletesNothing()
        {
            // With nothing ticked, the reset must leave every part untouched.
            RunCleanup(fullUninstall: false, runtime: false, models: false, settings: false, cert: false);

            Assert.True(File.Exists(Path.Combine(_appDir, "runtime", "python.exe")));
            Assert.True(File.Exists(Path.Combine(_appDir, "models", "model.bin")));
            Assert.True(File.Exists(Path.Combine(_appDir, "user_settings.json")));
        }

        [Fact]
        public void Remove_DeletesTickedParts_AppFiles_AndWhatSetupRegistered()
        {
            // What setup leaves behind, made as RunSetupPipeline makes it.
            Action<string> log = line => { };
            // Uses the same helper calls as setup, so this test leaves real entries in the user's
            // certificate store, on the desktop and in the registry, and the full removal below
            // must clear them.
            SystemIntegrationHelper.ExtractEmbeddedFiles(_appDir, log);
            SystemIntegrationHelper.InstallPublisherCertificateToUserStore(_appDir, log);
            SystemIntegrationHelper.RegisterShortcutsAndUninstaller(_appDir, true, true, log);
            // These are checked first, so the false results after cleanup show that removal worked
            // rather than that setup failed.
            Assert.True(PublisherCertificateInStore());
            Assert.True(File.Exists(DesktopShortcutPath));
            Assert.True(UninstallKeyExists());

            RunCleanup(fullUninstall: true, runtime: true, models: true, settings: true, cert: true);

            Assert.False(Directory.Exists(Path.Combine(_appDir, "runtime")));
            Assert.False(Directory.Exists(Path.Combine(_appDir, "models")));
            Assert.False(File.Exists(Path.Combine(_appDir, "user_settings.json")));
            Assert.False(File.Exists(Path.Combine(_appDir, "main.py")));
            Assert.False(File.Exists(Path.Combine(_appDir, "requirements.txt")));
            // The assets folder comes from ExtractEmbeddedFiles and is removed along with the app
            // files.
            Assert.False(Directory.Exists(Path.Combine(_appDir, "assets")));
            Assert.False(PublisherCertificateInStore());
            Assert.False(File.Exists(DesktopShortcutPath));
            Assert.False(UninstallKeyExists());
        }

        [Fact]
        public void Remove_InGitCheckout_KeepsAppFiles()
        {
            // A .git folder marks a source checkout: removal still deletes the ticked parts but
            // must leave the app files.
            Directory.CreateDirectory(Path.Combine(_appDir, ".git"));

            RunCleanup(fullUninstall: true, runtime: true, models: false, settings: false, cert: false);

            Assert.False(Directory.Exists(Path.Combine(_appDir, "runtime")));
            Assert.True(File.Exists(Path.Combine(_appDir, "main.py")));
            Assert.True(File.Exists(Path.Combine(_appDir, "requirements.txt")));
        }

        /// <summary>
        /// Must match the desktop shortcut path that SystemIntegrationHelper writes.
        /// </summary>
        private static string DesktopShortcutPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SubVision AI.url");

        private static bool UninstallKeyExists()
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SubVisionAI");
            return key != null;
        }

        private static bool PublisherCertificateInStore()
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 cert in store.Certificates)
            {
                // Compares the Subject string exactly, while removal finds the certificate by
                // distinguished name.
                if (cert.Subject == "CN=SubVision AI Open Source") return true;
            }
            return false;
        }

        /// <summary>
        /// Ticks the boxes and clicks a removal button's handler, answering "Yes" to the
        /// confirmation and closing the final information box.
        /// </summary>
        private void RunCleanup(bool fullUninstall, bool runtime, bool models, bool settings, bool cert)
        {
            using var form = new UninstallWizardForm(_appDir);
            SetChecked(form, "_chkRuntime", runtime);
            SetChecked(form, "_chkModels", models);
            SetChecked(form, "_chkSettings", settings);
            SetChecked(form, "_chkCert", cert);

            // This is the Windows Forms timer. Its Tick runs on the message loop that a modal
            // dialog keeps pumping, so it fires while ExecuteCleanup waits inside a dialog.
            using var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms)
                {
                    if (open.Modal)
                    {
                        // Setting DialogResult on a modal form closes it; Yes accepts the
                        // confirmation and also closes the final information box. One dialog is
                        // answered per tick.
                        open.DialogResult = DialogResult.Yes;
                        break;
                    }
                }
            };
            timer.Start();
            // Runs the handler synchronously on the test thread; it returns once every dialog it
            // opened has been answered.
            typeof(UninstallWizardForm)
                .GetMethod("ExecuteCleanup", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { fullUninstall });
        }

        private static void SetChecked(UninstallWizardForm form, string field, bool value)
        {
            // The check boxes are private fields of the form and are looked up by name.
            var box = (CheckBox)typeof(UninstallWizardForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            box.Checked = value;
        }
    }
}
