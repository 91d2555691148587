/*
 * Shows a dark-themed dialog where the user ticks which installed components to remove, then
 * deletes them in a fixed order. The constructor records the app folder and a per-user
 * LocalApplicationData\SubVisionAI folder, since models and settings are looked for in both.
 * InitializeUi measures the runtime, model and settings sizes once for the checkbox labels and
 * wires two action buttons to ExecuteCleanup, one with the full-uninstall flag and one without.
 * ExecuteCleanup confirms, locks the buttons, walks runtime, models, settings, certificate and
 * core files while moving the progress bar, and finally removes the per-user folder if it holds no
 * files. Delete errors are swallowed, so a run always reaches the completion message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SubVisionAI
{
    internal sealed class UninstallWizardForm : Form
    {
        private readonly string _appDir;
        private readonly string _localAppDataDir;

        // Components selection checkboxes
        private CheckBox _chkCoreApp;
        /// <summary>
        /// The checkboxes are read only in ExecuteCleanup. _chkCoreApp has an effect only together
        /// with the full-uninstall button.
        /// </summary>
        private CheckBox _chkRuntime;
        private CheckBox _chkModels;
        private CheckBox _chkSettings;
        private CheckBox _chkCert;

        /// <summary>
        /// The status label and the progress bar are rewritten at each cleanup step. The bar's fill
        /// turns red while working and green when done.
        /// </summary>
        private Label _lblStatus;
        private FlatProgressBar _progressBar;
        private Button _btnFullUninstall;
        private Button _btnCleanSelectedOnly;
        private Button _btnClose;

        public UninstallWizardForm(string appDir)
        {
            _appDir = appDir;
            // Models and settings may live either in the per-user LocalApplicationData folder or
            // under the app folder, so both places are checked and cleaned.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _localAppDataDir = Path.Combine(localAppData, "SubVisionAI");
            InitializeUi();
        }

        private void InitializeUi()
        {
            // The palette is shared by the card, the labels and the three buttons built below.
            Color bgColor = Color.FromArgb(9, 9, 11);
            Color cardBg = Color.FromArgb(17, 17, 20);
            Color borderCol = Color.FromArgb(36, 36, 41);
            Color textWhite = Color.FromArgb(244, 244, 245);
            Color textMuted = Color.FromArgb(148, 163, 184);
            Color accentRed = Color.FromArgb(220, 38, 38);
            Color accentAmber = Color.FromArgb(217, 119, 6);

            Text = "SubVision AI — Kaldırma ve Bileşen Temizleme Yardımcısı";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = bgColor;
            ForeColor = textWhite;
            Font = new Font("Segoe UI", 9.25f, FontStyle.Regular);
            ClientSize = new Size(600, 395);

            // Icon
            string icoPath = Path.Combine(_appDir, "assets", "app_icon.ico");
            if (File.Exists(icoPath))
            {
                // An unreadable icon file is ignored, and the form keeps its default icon.
                try { Icon = new Icon(icoPath); } catch { }
            }

            // Calculate current folder sizes for display
            long sizeRuntime = SystemIntegrationHelper.GetDirectorySizeBytes(Path.Combine(_appDir, "runtime"));
            string appModelsDir = Path.Combine(_appDir, "models");
            string localModelsDir = Path.Combine(_localAppDataDir, "models");
            // The model size is the sum of both candidate folders, matching Step 2, which deletes
            // both.
            long sizeModels = SystemIntegrationHelper.GetDirectorySizeBytes(appModelsDir) + SystemIntegrationHelper.GetDirectorySizeBytes(localModelsDir);

            string settingsPath = Path.Combine(_appDir, "user_settings.json");
            string localSettingsPath = Path.Combine(_localAppDataDir, "user_settings.json");
            // Starts at zero and adds each settings file that exists. A file whose length can't be
            // read adds nothing rather than failing the form.
            long sizeSettings = 0;
            if (File.Exists(settingsPath)) { try { sizeSettings += new FileInfo(settingsPath).Length; } catch { } }
            if (File.Exists(localSettingsPath)) { try { sizeSettings += new FileInfo(localSettingsPath).Length; } catch { } }

            // Header card
            var card = new Panel
            {
                BackColor = cardBg,
                Location = new Point(20, 16),
                Size = new Size(560, 314)
            };
            card.Paint += (s, e) =>
            {
                using (var pen = new Pen(borderCol, 1))
                {
                    // Width-1 and Height-1 keep the 1-pixel border's right and bottom edges inside
                    // the panel's drawable area.
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                }
            };
            Controls.Add(card);

            var lblTitle = new Label
            {
                Text = "SubVision AI — Kaldırma ve Bileşen Yöneticisi",
                Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold),
                ForeColor = textWhite,
                Location = new Point(18, 14),
                AutoSize = true
            };
            card.Controls.Add(lblTitle);

            var lblDesc = new Label
            {
                Text = "Uygulama ile birlikte indirilen bileşenlerden hangilerinin silineceğini opsiyonel olarak seçebilirsiniz:",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = textMuted,
                Location = new Point(18, 42),
                Size = new Size(524, 20)
            };
            card.Controls.Add(lblDesc);

            // Checkbox 1: Core Application
            _chkCoreApp = new CheckBox
            {
                Text = "1. Ana Uygulama Dosyaları, Masaüstü / Başlat Kısayolları ve Sistem Kaydı",
                Checked = true,
                ForeColor = textWhite,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                Location = new Point(20, 74),
                Size = new Size(520, 24)
            };
            card.Controls.Add(_chkCoreApp);

            // Checkbox 2: Embedded Runtime
            _chkRuntime = new CheckBox
            {
                Text = "2. İndirilen Python Çalışma Ortamı ve Yapay Zeka Paketleri (runtime/ — " + SystemIntegrationHelper.FormatSizeMb(sizeRuntime) + ")",
                Checked = true,
                ForeColor = textWhite,
                Location = new Point(20, 106),
                Size = new Size(520, 24)
            };
            card.Controls.Add(_chkRuntime);

            // Checkbox 3: Downloaded AI Translation Model
            _chkModels = new CheckBox
            {
                Text = "3. İndirilen Yapay Zeka Çeviri Modeli (models/opus-en-tr-ct2 — " + SystemIntegrationHelper.FormatSizeMb(sizeModels) + ")",
                Checked = true,
                ForeColor = Color.FromArgb(250, 204, 21),
                Location = new Point(20, 138),
                Size = new Size(520, 24)
            };
            card.Controls.Add(_chkModels);

            var lblModelNote = new Label
            {
                Text = "   (İpucu: İleride tekrar kurduğunuzda ~227 MB modeli yeniden indirmemek için işareti kaldırabilirsiniz)",
                Font = new Font("Segoe UI", 7.8f, FontStyle.Regular),
                ForeColor = textMuted,
                Location = new Point(36, 162),
                Size = new Size(510, 18)
            };
            card.Controls.Add(lblModelNote);

            // Checkbox 4: User Settings & ROI Calibration
            _chkSettings = new CheckBox
            {
                Text = "4. Kişisel Kullanıcı Ayarları ve ROI Kalibrasyon Verileri (user_settings.json — " + SystemIntegrationHelper.FormatSizeMb(sizeSettings) + ")",
                Checked = true,
                ForeColor = textWhite,
                Location = new Point(20, 188),
                Size = new Size(520, 24)
            };
            card.Controls.Add(_chkSettings);

            // Checkbox 5: Publisher Certificate in User Store
            _chkCert = new CheckBox
            {
                Text = "5. Yayıncı Dijital İmza Sertifikasını (SubVision AI Open Source) Kullanıcı Deposundan Sil",
                Checked = false,
                ForeColor = textWhite,
                Location = new Point(20, 220),
                Size = new Size(520, 24)
            };
            card.Controls.Add(_chkCert);

            // Status display
            _lblStatus = new Label
            {
                Text = "Konum: " + _appDir,
                Font = new Font("Segoe UI", 8.25f, FontStyle.Regular),
                ForeColor = textMuted,
                Location = new Point(18, 256),
                Size = new Size(524, 20)
            };
            card.Controls.Add(_lblStatus);

            _progressBar = new FlatProgressBar
            {
                Location = new Point(18, 282),
                Size = new Size(524, 10),
                Value = 0
            };
            card.Controls.Add(_progressBar);

            // Buttons
            _btnCleanSelectedOnly = SetupWizardForm.CreateFlatButton("Sadece İndirilenleri Sıfırla",
                new Point(20, 344), new Size(185, 36), cardBg, accentAmber, accentAmber);
            // Passes false: only the ticked downloaded components are removed, and shortcuts, the
            // registry and core files are left alone even if box 1 is ticked.
            _btnCleanSelectedOnly.Click += (s, e) => ExecuteCleanup(false);
            Controls.Add(_btnCleanSelectedOnly);

            // The doubled ampersand shows one literal "&", since a single one would mark a
            // keyboard mnemonic on a WinForms button.
            _btnFullUninstall = SetupWizardForm.CreateFlatButton("Seçilileri Sil && Uygulamayı Kaldır",
                new Point(215, 344), new Size(245, 36), accentRed, Color.White, accentRed);
            _btnFullUninstall.Click += (s, e) => ExecuteCleanup(true);
            Controls.Add(_btnFullUninstall);

            _btnClose = SetupWizardForm.CreateFlatButton("Vazgeç",
                new Point(470, 344), new Size(110, 36), cardBg, textWhite, borderCol);
            _btnClose.Click += (s, e) => Close();
            Controls.Add(_btnClose);
        }

        /// <summary>
        /// Missing, null or empty paths are skipped. The recursive delete's exceptions are
        /// swallowed so that a locked file doesn't stop later steps, though a failed delete may
        /// leave part of the folder behind.
        /// </summary>
        private static void SafeDeleteDir(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return;
            try
            {
                Directory.Delete(path, true);
            }
            catch { }
        }

        /// <summary>
        /// Same pattern for single files: absent paths are skipped and delete errors are ignored.
        /// </summary>
        private static void SafeDeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            try
            {
                File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Runs the removal steps in a fixed order on the UI thread. Application.DoEvents lets the
        /// status text and progress bar repaint between blocking deletes. The fullUninstall flag,
        /// with the core-app box ticked, adds shortcut and registry removal plus core file deletion
        /// on top of whatever is checked.
        /// </summary>
        private void ExecuteCleanup(bool fullUninstall)
        {
            if (!fullUninstall)
            {
                // Box 1 isn't counted here because it does nothing without a full uninstall. A
                // full uninstall skips this check and proceeds even with nothing ticked.
                if (!_chkRuntime.Checked && !_chkModels.Checked && !_chkSettings.Checked && !_chkCert.Checked)
                {
                    MessageBox.Show("Lütfen sıfırlamak istediğiniz en az bir bileşeni (Python çalışma ortamı, Çeviri Modeli veya Ayarlar) işaretleyin.", "SubVision AI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            string confirmMsg = fullUninstall
                ? "Seçili bileşenler ve SubVision AI uygulaması bilgisayarınızdan kaldırılacak.\n\nDevam etmek istiyor musunuz?"
                : "Ana uygulama korunacak; yalnızca işaretlediğiniz indirilen bileşenler (Model / Runtime / Ayarlar) temizlenecek.\n\nDevam etmek istiyor musunuz?";

            DialogResult res = MessageBox.Show(confirmMsg,
                "SubVision AI — Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            // Anything other than Yes leaves every file untouched.
            if (res != DialogResult.Yes) return;

            // The action buttons and Cancel are disabled so a second click can't start a second
            // cleanup, nor close the form, while one is running.
            _btnFullUninstall.Enabled = false;
            _btnCleanSelectedOnly.Enabled = false;
            _btnClose.Enabled = false;
            _progressBar.FillColor = Color.FromArgb(220, 38, 38);

            // Step 1: Runtime
            _progressBar.Value = 15;
            if (_chkRuntime.Checked)
            {
                _lblStatus.Text = "Taşınabilir Python çalışma ortamı (runtime/) siliniyor...";
                // DoEvents lets the new status text paint before the blocking delete below freezes
                // the UI thread.
                Application.DoEvents();
                SafeDeleteDir(Path.Combine(_appDir, "runtime"));
                // __pycache__ is also removed in the core-file step; a second call finds it gone
                // and returns at once.
                SafeDeleteDir(Path.Combine(_appDir, "__pycache__"));
            }

            // Step 2: Models
            _progressBar.Value = 40;
            if (_chkModels.Checked)
            {
                _lblStatus.Text = "İndirilen yapay zeka çeviri modeli (models/) siliniyor...";
                Application.DoEvents();
                SafeDeleteDir(Path.Combine(_appDir, "models"));
                // Both model locations go, matching the combined size shown in the label.
                SafeDeleteDir(Path.Combine(_localAppDataDir, "models"));
            }

            // Step 3: Settings & Backup
            _progressBar.Value = 65;
            if (_chkSettings.Checked)
            {
                _lblStatus.Text = "Kullanıcı ayarları (user_settings.json) siliniyor...";
                Application.DoEvents();
                SafeDeleteFile(Path.Combine(_appDir, "user_settings.json"));
                SafeDeleteFile(Path.Combine(_localAppDataDir, "user_settings.json"));
                // benchmark_results.json is removed along with the settings files, though the
                // checkbox label names only user_settings.json.
                SafeDeleteFile(Path.Combine(_appDir, "benchmark_results.json"));
            }

            // Step 4: Certificate Cleanup
            _progressBar.Value = 80;
            if (_chkCert.Checked)
            {
                _lblStatus.Text = "Yayıncı sertifikası kullanıcı deposundan kaldırılıyor...";
                Application.DoEvents();
                SystemIntegrationHelper.RemovePublisherCertificateFromUserStore();
            }

            // Shortcuts, the registry and the core files go only when the core-app box is ticked.
            if (_chkCoreApp.Checked && fullUninstall)
            {
                _lblStatus.Text = "Kısayollar ve sistem kayıtları kaldırılıyor...";
                Application.DoEvents();
                SystemIntegrationHelper.RemoveShortcutsAndRegistry();

                // Core files cleanup
                // If a .git folder is present, the source files are kept so a developer checkout
                // isn't wiped. Only a deployed copy loses its files.
                bool isGitRepo = Directory.Exists(Path.Combine(_appDir, ".git"));
                if (!isGitRepo)
                {
                    // Only these named files are deleted. Anything else in the app folder,
                    // including this executable and its uninstaller copy, stays in place.
                    string[] appFiles = new string[]
                    {
                        "main.py", "hardware.py", "ocr_engine.py", "translator.py",
                        "overlay_ui.py", "glossary.py", "benchmark.py", "test_pipeline.py",
                        "requirements.txt", "baslat.bat", "setup_bootstrap.ps1"
                    };
                    foreach (string f in appFiles)
                        SafeDeleteFile(Path.Combine(_appDir, f));

                    SafeDeleteDir(Path.Combine(_appDir, "assets"));
                    SafeDeleteDir(Path.Combine(_appDir, "__pycache__"));
                }
            }

            // Clean up %LocalAppData%\SubVisionAI folder itself if empty
            try
            {
                // AllDirectories counts files in nested folders too. A folder holding only empty
                // subfolders counts as empty, and the recursive delete removes it. Any error
                // leaves the folder as it is.
                if (Directory.Exists(_localAppDataDir) && Directory.GetFiles(_localAppDataDir, "*", SearchOption.AllDirectories).Length == 0)
                {
                    Directory.Delete(_localAppDataDir, true);
                }
            }
            catch { }

            // Green and 100% are set without checking whether each delete succeeded.
            _progressBar.FillColor = Color.FromArgb(16, 185, 129);
            _progressBar.Value = 100;
            _lblStatus.Text = fullUninstall ? "✓ Kaldırma işlemi başarıyla tamamlandı." : "✓ Seçili bileşenler başarıyla temizlendi.";

            MessageBox.Show(fullUninstall ?
                "SubVision AI ve seçtiğiniz bileşenler bilgisayarınızdan başarıyla kaldırıldı." :
                "Seçtiğiniz indirilen bileşenler başarıyla temizlendi.",
                "SubVision AI — Tamamlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Program's uninstaller path discards the ShowDialog result, so setting OK only
            // affects how the modal loop ends.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
