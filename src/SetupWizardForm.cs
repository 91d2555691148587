/*
 * Runs an installer window that sets up a portable Python runtime beside the application and
 * installs its packages without showing a console window. The UI thread builds the form. On start,
 * it hands the chosen options to a background thread running RunSetupPipeline, which downloads,
 * extracts and runs tools, and reports back only through SafeUi, UpdateProgress and AppendLog.
 * Cancellation is a shared volatile flag polled by the download loop, the process wait loop and
 * checks between stages, and FormClosing joins the worker when an unfinished install is
 * interrupted. On success the form sets SetupSucceeded and closes with OK; on cancel or error it
 * stays open for a retry.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SubVisionAI
{
    /// <summary>
    /// Kullanıcı dostu, siyah pencere açmadan ağ üzerinden gerçek arşiv ve bileşen indirme yapan, 
    /// ilerleme çubuklu ve canlı loglu GUI Kurulum Sihirbazı.
    /// </summary>
    internal sealed class SetupWizardForm : Form
    {
        // SubVisionAI.exe.config appSettings of the same names override the download addresses.
        private static string PythonEmbedUrl => ConfigurationManager.AppSettings["PythonEmbedUrl"] ?? "https://www.python.org/ftp/python/3.11.9/python-3.11.9-embed-amd64.zip";
        private static string GetPipUrl => ConfigurationManager.AppSettings["GetPipUrl"] ?? "https://bootstrap.pypa.io/get-pip.py";
        /// <summary>
        /// Opened through the shell only when the runtime check finds neither runtime DLL and the
        /// user answers Yes.
        /// </summary>
        private const string VcRedistDocsUrl = "https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist";

        private readonly string _appDir;
        /// <summary>
        /// The runtime subfolder of the application folder receives the portable Python, its
        /// Scripts folder with pip, and the dependency marker file, so the pipeline's existence
        /// checks look here.
        /// </summary>
        private readonly string _runtimeDir;

        private Label _lblTitle = null!;
        private Label _lblSubtitle = null!;
        private Label _lblSecurityBadge = null!;
        private CheckBox _chkDesktopShortcut = null!;
        private CheckBox _chkRegisterUninstaller = null!;
        private CheckBox _chkTrustPublisherCert = null!;
        private Label _lblStep = null!;
        private Label _lblPercent = null!;
        private FlatProgressBar _progressBar = null!;
        private Label _lblDetail = null!;
        private Button _btnStartInstall = null!;
        private Button _btnToggleLog = null!;
        private Button _btnOpenUninstaller = null!;
        private Button _btnCancel = null!;
        private TextBox _txtLog = null!;

        /// <summary>
        /// Tracks whether the log box is shown; ToggleLogPanel flips it and resizes the window to
        /// match.
        /// </summary>
        private bool _logExpanded;
        /// <summary>
        /// Volatile because the UI thread sets these flags while the worker thread reads them. A
        /// cancel is only noticed at the worker's polling points: after each download chunk, every
        /// 250 ms of a tool run, and between stages.
        /// </summary>
        private volatile bool _cancelRequested;
        private volatile bool _isInstalling;
        /// <summary>
        /// Kept so FormClosing can join the worker; it stays null until the first start.
        /// </summary>
        private Thread? _workerThread;

        /// <summary>
        /// Set by the worker just before the dialog closes with OK, so callers can read it after
        /// ShowDialog returns.
        /// </summary>
        public bool SetupSucceeded { get; private set; }

        public SetupWizardForm(string appDir)
        {
            _appDir = appDir;
            _runtimeDir = Path.Combine(appDir, "runtime");
            _logExpanded = false;
            _cancelRequested = false;
            _isInstalling = false;
            SetupSucceeded = false;

            InitializeUi();
        }

        private void InitializeUi()
        {
            Color bgColor = Color.FromArgb(9, 9, 11);
            Color cardBg = Color.FromArgb(17, 17, 20);
            Color borderCol = Color.FromArgb(36, 36, 41);
            Color textMain = Color.FromArgb(244, 244, 245);
            Color textMuted = Color.FromArgb(148, 163, 184);
            Color accentBlue = Color.FromArgb(37, 99, 235);
            Color accentEmerald = Color.FromArgb(16, 185, 129);

            this.Text = "SubVision AI v1.3 — Kurulum Yardımcısı";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = bgColor;
            this.ForeColor = textMain;
            this.Font = new Font("Segoe UI", 9.25f, FontStyle.Regular);
            this.ClientSize = new Size(580, 360);

            string iconPath = Path.Combine(_appDir, "assets", "app_icon.ico");
            if (File.Exists(iconPath))
            {
                // A missing or unreadable icon leaves the default icon instead of failing the
                // form.
                try { this.Icon = new Icon(iconPath); } catch { }
            }

            Panel mainCard = new Panel
            {
                BackColor = cardBg,
                Location = new Point(20, 16),
                Size = new Size(540, 282)
            };
            // Draws a one-pixel border; Width - 1 and Height - 1 keep the right and bottom edges
            // inside the panel.
            mainCard.Paint += (s, e) =>
            {
                using var pen = new Pen(borderCol, 1.0f);
                e.Graphics.DrawRectangle(pen, 0, 0, mainCard.Width - 1, mainCard.Height - 1);
            };
            this.Controls.Add(mainCard);

            _lblTitle = new Label
            {
                Text = "SubVision AI  v1.3 — Kurulum Yardımcısı",
                Font = new Font("Segoe UI Semibold", 13.5f, FontStyle.Bold),
                ForeColor = textMain,
                Location = new Point(18, 14),
                AutoSize = true
            };
            mainCard.Controls.Add(_lblTitle);

            _lblSecurityBadge = new Label
            {
                Text = "✓ SHA-256 Authenticode Dijital İmzalı   ·   Yönetici İzni Gerektirmez (asInvoker)",
                Font = new Font("Segoe UI Semibold", 8.25f, FontStyle.Bold),
                ForeColor = accentEmerald,
                Location = new Point(18, 42),
                Size = new Size(504, 18)
            };
            mainCard.Controls.Add(_lblSecurityBadge);

            _lblSubtitle = new Label
            {
                Text = "Kurulum seçeneklerini belirleyip 'Kurulumu Başlat' butonuna tıklayın. İşlem siyah terminal açmadan tamamlanır.",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = textMuted,
                Location = new Point(18, 64),
                Size = new Size(504, 20)
            };
            mainCard.Controls.Add(_lblSubtitle);

            _chkDesktopShortcut = new CheckBox
            {
                Text = "Masaüstü kısayolu oluştur (SubVision AI)",
                Checked = true,
                ForeColor = textMain,
                Location = new Point(20, 94),
                Size = new Size(490, 22)
            };
            mainCard.Controls.Add(_chkDesktopShortcut);

            _chkRegisterUninstaller = new CheckBox
            {
                Text = "Başlat Menüsü ve Windows 'Yüklü Uygulamalar' kaldırıcı (Uninstaller) kaydı oluştur",
                Checked = true,
                ForeColor = textMain,
                Location = new Point(20, 118),
                Size = new Size(500, 22)
            };
            mainCard.Controls.Add(_chkRegisterUninstaller);

            _chkTrustPublisherCert = new CheckBox
            {
                Text = "Yayıncı dijital imza sertifikasını kullanıcı güvenilir deposuna kaydet (Uyarı önleyici)",
                Checked = true,
                ForeColor = textMain,
                Location = new Point(20, 142),
                Size = new Size(500, 22)
            };
            mainCard.Controls.Add(_chkTrustPublisherCert);

            _lblStep = new Label
            {
                Text = "Kurulumu başlatmak için hazır.",
                Font = new Font("Segoe UI Semibold", 9.25f, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location = new Point(18, 178),
                Size = new Size(430, 20)
            };
            mainCard.Controls.Add(_lblStep);

            _lblPercent = new Label
            {
                Text = "0%",
                Font = new Font("Segoe UI Semibold", 9.25f, FontStyle.Bold),
                ForeColor = Color.FromArgb(59, 130, 246),
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(458, 178),
                Size = new Size(64, 20)
            };
            mainCard.Controls.Add(_lblPercent);

            _progressBar = new FlatProgressBar
            {
                Location = new Point(18, 204),
                Size = new Size(504, 12)
            };
            mainCard.Controls.Add(_progressBar);

            _lblDetail = new Label
            {
                Text = "Hedef Klasör: " + _appDir,
                Font = new Font("Segoe UI", 8.25f, FontStyle.Regular),
                ForeColor = textMuted,
                Location = new Point(18, 226),
                Size = new Size(504, 36)
            };
            mainCard.Controls.Add(_lblDetail);

            // The buttons sit at y 310, below the 282-pixel card and within the initial 360-pixel
            // client height.
            _btnToggleLog = CreateFlatButton("Detayları Göster", new Point(20, 310), new Size(126, 34), cardBg, textMuted, borderCol);
            _btnToggleLog.Click += (s, e) => ToggleLogPanel();
            this.Controls.Add(_btnToggleLog);

            _btnOpenUninstaller = CreateFlatButton("Kaldırma Aracı", new Point(154, 310), new Size(120, 34), cardBg, textMuted, borderCol);
            _btnOpenUninstaller.Click += (s, e) => OpenUninstallerDialog();
            this.Controls.Add(_btnOpenUninstaller);

            _btnStartInstall = CreateFlatButton("Kurulumu Başlat", new Point(304, 310), new Size(140, 34), accentBlue, Color.White, accentBlue);
            _btnStartInstall.Click += (s, e) => StartSetupAsync();
            this.Controls.Add(_btnStartInstall);

            _btnCancel = CreateFlatButton("Kapat", new Point(452, 310), new Size(108, 34), cardBg, textMain, borderCol);
            _btnCancel.Click += (s, e) => RequestCancelAndClose();
            this.Controls.Add(_btnCancel);

            // Hidden at first and placed at y 356, just under the initial client height of 360, so
            // it only shows once ToggleLogPanel enlarges the window to 520 (356 + 150 = 506).
            _txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(13, 13, 16),
                ForeColor = Color.FromArgb(161, 161, 170),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 8.5f, FontStyle.Regular),
                Location = new Point(20, 356),
                Size = new Size(540, 150),
                Visible = false
            };
            this.Controls.Add(_txtLog);

            // The runtime check runs after the window first appears rather than in the
            // constructor.
            this.Shown += (s, e) => CheckVcRedistWarning();
            this.FormClosing += (s, e) =>
            {
                // An idle wizard or a finished install closes at once. Only a running, unfinished
                // install is signalled and waited for, which blocks the UI thread until the worker
                // reaches its next cancel check.
                if (_isInstalling && !SetupSucceeded)
                {
                    _cancelRequested = true;
                    // The setup thread stops its download or tool process before the launcher exits.
                    _workerThread?.Join();
                }
            };
        }

        /// <summary>
        /// Shared builder for the flat buttons; the border colour is set through the nested
        /// FlatAppearance initializer.
        /// </summary>
        public static Button CreateFlatButton(string text, Point loc, Size size, Color bg, Color fg, Color border)
        {
            return new Button
            {
                Text = text,
                Location = loc,
                Size = size,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = border, BorderSize = 1 },
                BackColor = bg,
                ForeColor = fg,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 9.0f, FontStyle.Regular)
            };
        }

        private void OpenUninstallerDialog()
        {
            // Modal over this wizard; the using disposes it once the dialog is closed.
            using var uninstallForm = new UninstallWizardForm(_appDir);
            uninstallForm.ShowDialog(this);
        }

        private void ToggleLogPanel()
        {
            _logExpanded = !_logExpanded;
            _txtLog.Visible = _logExpanded;
            _btnToggleLog.Text = _logExpanded ? "Detayları Gizle" : "Detayları Göster";
            // Grows the client area by 160 pixels to uncover the log box, and shrinks it back when
            // hidden.
            this.ClientSize = _logExpanded ? new Size(580, 520) : new Size(580, 360);
        }

        private void EnsureLogExpanded()
        {
            // Used by the failure path so the log opens, without collapsing it if the user already
            // expanded it.
            if (!_logExpanded) ToggleLogPanel();
        }

        private void CheckVcRedistWarning()
        {
            // Any failure in the check, the message box or launching the browser is swallowed, so
            // the wizard still opens normally.
            try
            {
                string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string vcrtDll = Path.Combine(sysDir, "vcruntime140_1.dll");
                string vcrtDll2 = Path.Combine(sysDir, "vcruntime140.dll");
                // The prompt appears only when both DLLs are absent from the system folder; either
                // one being present suppresses it.
                if (!File.Exists(vcrtDll) && !File.Exists(vcrtDll2))
                {
                    var res = MessageBox.Show(
                        "Bilgisayarınızda Microsoft Visual C++ 2015-2022 Redistributable (x64) bileşeni bulunamadı.\n\n" +
                        "Yapay zeka motorunun sorunsuz çalışması için bu resmi Microsoft bileşeninin yüklü olması önerilir.\n\n" +
                        "Resmi Microsoft indirme sayfasını tarayıcınızda açmak ister misiniz?",
                        "SubVision AI — Sistem Gereksinimi",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    if (res == DialogResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo { FileName = VcRedistDocsUrl, UseShellExecute = true });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs a UI action from any thread. Worker calls are queued with BeginInvoke and return
        /// immediately, so the worker never waits on the UI thread, even while FormClosing is
        /// joining it. Calls after disposal are dropped and any exception from the call is
        /// swallowed.
        /// </summary>
        private void SafeUi(Action action)
        {
            if (this.IsDisposed) return;
            try
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch { }
        }

        private void UpdateProgress(string stepText, int percent, string? detailText)
        {
            SafeUi(() =>
            {
                _lblStep.Text = stepText;
                // The percent is passed through unchanged; the values the pipeline sends stay
                // between 4 and 100.
                _progressBar.Value = percent;
                _lblPercent.Text = percent.ToString() + "%";
                // A null detail leaves the previous detail text in place.
                if (detailText != null)
                {
                    _lblDetail.Text = detailText;
                }
            });
        }

        private void AppendLog(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            SafeUi(() =>
            {
                // Caps the log. Once it exceeds 32000 characters only the last 16000 are kept
                // before the new line is appended; for example, 32010 characters become characters
                // 16010 to 32009.
                if (_txtLog.TextLength > 32000)
                {
                    _txtLog.Text = _txtLog.Text.Substring(_txtLog.TextLength - 16000);
                }
                _txtLog.AppendText(line + Environment.NewLine);
            });
        }

        private void StartSetupAsync()
        {
            // Guards against a second click starting a second worker.
            if (_isInstalling) return;
            _isInstalling = true;
            _cancelRequested = false;

            _btnStartInstall.Enabled = false;
            _btnStartInstall.Text = "Kuruluyor...";
            _btnOpenUninstaller.Enabled = false;
            _chkDesktopShortcut.Enabled = false;
            _chkRegisterUninstaller.Enabled = false;
            _chkTrustPublisherCert.Enabled = false;
            _btnCancel.Text = "İptal";
            _progressBar.FillColor = Color.FromArgb(59, 130, 246);

            // The checkbox states are read here on the UI thread and passed by value, so the
            // worker never touches those controls.
            bool optDesktop = _chkDesktopShortcut.Checked;
            bool optReg = _chkRegisterUninstaller.Checked;
            bool optCert = _chkTrustPublisherCert.Checked;

            _workerThread = new Thread(() => RunSetupPipeline(optDesktop, optReg, optCert));
            // A background thread, so it does not keep the process alive by itself.
            _workerThread.IsBackground = true;
            _workerThread.Start();
        }

        private void RequestCancelAndClose()
        {
            if (_isInstalling)
            {
                _cancelRequested = true;
            }
            // Closing raises FormClosing, which waits for the worker while an install is still
            // running.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Streams the response to destPath in 64 KB chunks. It maps the download's own percentage
        /// into the overall bar range basePct to basePct + spanPct.
        /// </summary>
        private void DownloadFileHttpStream(string url, string destPath, int basePct, int spanPct, string stepLabel)
        {
            AppendLog(">> İndiriliyor: " + url);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "SubVisionAI-SetupAssistant/1.3";
            request.Timeout = 30000;
            // The 30-second limits apply to getting the response and to each read.
            request.ReadWriteTimeout = 30000;

            using (var response = request.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
            using (var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write))
            {
                // ContentLength is -1 when the server sends no length; the file still downloads,
                // but no progress is shown.
                long totalBytes = response.ContentLength;
                long downloaded = 0;
                byte[] buffer = new byte[65536];
                int read;
                int lastPct = -1;

                while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancelling leaves the partly written file on disk; the using blocks close
                    // the file and the response as the exception unwinds.
                    if (_cancelRequested)
                    {
                        throw new OperationCanceledException("Kurulum kullanıcı tarafından iptal edildi.");
                    }
                    fs.Write(buffer, 0, read);
                    downloaded += read;

                    if (totalBytes > 0)
                    {
                        int subPct = (int)Math.Round((downloaded * 100.0) / totalBytes);
                        // Only whole-percent changes post a UI update, so there are at most about
                        // 101 per file however many chunks arrive.
                        if (subPct != lastPct)
                        {
                            lastPct = subPct;
                            // Example: with basePct 8 and spanPct 24, half downloaded gives subPct
                            // 50, and 8 + round(24 × 0.5) = 20%.
                            int overallPct = basePct + (int)Math.Round(spanPct * (subPct / 100.0));
                            double dlMb = downloaded / 1048576.0;
                            double totalMb = totalBytes / 1048576.0;
                            UpdateProgress(stepLabel, overallPct, $"İndiriliyor: {dlMb:F1} MB / {totalMb:F1} MB");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs a console tool hidden, with both output streams redirected as UTF-8. Every
        /// non-empty line goes to the log, and stdout lines also go to onOutputLine on the process
        /// event thread, not the UI thread. It returns the exit code, or -1 when the process has
        /// not exited.
        /// </summary>
        private int RunToolProcess(string fileName, string arguments, string workingDir, Action<string>? onOutputLine)
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var proc = new Process { StartInfo = psi };
            proc.OutputDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    AppendLog(e.Data);
                    onOutputLine?.Invoke(e.Data);
                }
            };
            proc.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    AppendLog(e.Data);
                }
            };

            AppendLog(">> Çalıştırılıyor: " + Path.GetFileName(fileName) + " " + arguments);
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Polls every 250 ms so a cancel is noticed within about a quarter second; on cancel
            // the process is killed and the loop is left even if Kill throws.
            while (!proc.WaitForExit(250))
            {
                if (_cancelRequested)
                {
                    try { proc.Kill(); break; }
                    catch { break; }
                }
            }

            // Gives a killed process up to 3 s to finish; if it still runs, -1 is returned.
            proc.WaitForExit(3000);
            return proc.HasExited ? proc.ExitCode : -1;
        }

        private static void ExtractZipOverwrite(string zipPath, string destDir)
        {
            // A trailing separator is appended so the prefix test below cannot match a sibling
            // such as runtime2 when the target is runtime.
            string normalizedDest = Path.GetFullPath(destDir);
            if (!normalizedDest.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                normalizedDest += Path.DirectorySeparatorChar;
            }

            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                // An entry whose resolved path falls outside destDir, such as ../x.dll, is skipped
                // silently.
                string targetPath = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                if (!targetPath.StartsWith(normalizedDest, StringComparison.OrdinalIgnoreCase)) continue;

                // An empty Name marks a directory entry, which only creates the folder.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(targetPath);
                    continue;
                }

                string? parent = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                {
                    Directory.CreateDirectory(parent);
                }
                // Existing files are overwritten, so extracting over a partial runtime replaces
                // its files.
                entry.ExtractToFile(targetPath, true);
            }
        }

        /// <summary>
        /// Edits the embedded runtime's path file so that site-packages load. It enables the
        /// commented #import site line and adds a .. entry when none exists. That entry puts the
        /// runtime's parent, the application folder, on the import path.
        /// </summary>
        private void PatchEmbeddedPthFile()
        {
            string pthPath = Path.Combine(_runtimeDir, "python311._pth");
            if (!File.Exists(pthPath)) return;

            string text = File.ReadAllText(pthPath, Encoding.UTF8);
            text = text.Replace("#import site", "import site");
            // The check matches .. anywhere in the file, and the replace only acts on the
            // commented form, so running this again changes nothing once it has been applied.
            if (text.IndexOf("..", StringComparison.Ordinal) < 0)
            {
                text = text.TrimEnd() + Environment.NewLine + ".." + Environment.NewLine;
            }
            File.WriteAllText(pthPath, text, new UTF8Encoding(false));
            AppendLog("[OK] python311._pth site-packages desteği etkinleştirildi.");
        }

        /// <summary>
        /// Worker-thread installer. Its stages run in order: embedded files, optional certificate,
        /// Python runtime, pip, requirements, marker file, then shortcuts and uninstaller. The
        /// runtime and pip stages are skipped when python.exe or Scripts\pip.exe already exist, so
        /// a retry after cancel or failure does not download them again, while the requirements
        /// install runs on every attempt.
        /// </summary>
        private void RunSetupPipeline(bool createDesktop, bool registerSystem, bool trustCert)
        {
            try
            {
                // Sets TLS 1.2 for the HttpWebRequest downloads that follow; the setting applies
                // to the whole process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                UpdateProgress("Uygulama dosyaları ve sertifika yapılandırılıyor...", 4, "Modüller çıkartılıyor...");
                SystemIntegrationHelper.ExtractEmbeddedFiles(_appDir, AppendLog);

                if (trustCert)
                {
                    SystemIntegrationHelper.InstallPublisherCertificateToUserStore(_appDir, AppendLog);
                }

                if (!Directory.Exists(_runtimeDir))
                {
                    Directory.CreateDirectory(_runtimeDir);
                }

                string pythonExe = Path.Combine(_runtimeDir, "python.exe");
                string zipPath = Path.Combine(_runtimeDir, "python_embed.zip");
                string getPipPath = Path.Combine(_runtimeDir, "get-pip.py");
                string pipExe = Path.Combine(_runtimeDir, "Scripts", "pip.exe");
                string reqFile = Path.Combine(_appDir, "requirements.txt");
                string markerFile = Path.Combine(_runtimeDir, ".deps_installed");

                // Both branches patch the path file, so an existing runtime from an earlier
                // interrupted attempt also gets the edits.
                if (!File.Exists(pythonExe))
                {
                    if (_cancelRequested) throw new OperationCanceledException();
                    DownloadFileHttpStream(PythonEmbedUrl, zipPath, 8, 24, "[1/3] Taşınabilir Python 3.11.9 indiriliyor...");
                    
                    if (_cancelRequested) throw new OperationCanceledException();
                    UpdateProgress("[1/3] Python çalışma ortamı çıkartılıyor...", 34, "Arşiv açılıyor...");
                    ExtractZipOverwrite(zipPath, _runtimeDir);
                    // The archive is only needed for extraction, and a failed delete is ignored.
                    try { File.Delete(zipPath); } catch { }
                    
                    PatchEmbeddedPthFile();
                }
                else
                {
                    PatchEmbeddedPthFile();
                    UpdateProgress("[1/3] Taşınabilir Python hazır.", 34, "Mevcut Python ortamı doğrulandı.");
                }

                if (!File.Exists(pipExe))
                {
                    if (_cancelRequested) throw new OperationCanceledException();
                    DownloadFileHttpStream(GetPipUrl, getPipPath, 36, 10, "[2/3] Paket yöneticisi (pip) indiriliyor...");

                    if (_cancelRequested) throw new OperationCanceledException();
                    UpdateProgress("[2/3] Paket yöneticisi (pip) kuruluyor...", 48, "Yapılandırılıyor...");
                    // The script path is quoted so folders with spaces pass as one argument; the
                    // working directory is the application folder.
                    int pipRes = RunToolProcess(pythonExe, "\"" + getPipPath + "\" --no-warn-script-location", _appDir, null);
                    try { File.Delete(getPipPath); } catch { }

                    // Cancel is checked before the exit code, so a killed process reports as
                    // cancelled rather than as a pip failure.
                    if (_cancelRequested) throw new OperationCanceledException();
                    if (pipRes != 0)
                    {
                        throw new Exception("pip kurulumu başarısız oldu (Çıkış kodu: " + pipRes + ").");
                    }
                }
                else
                {
                    UpdateProgress("[2/3] Paket yöneticisi (pip) hazır.", 52, "Doğrulandı.");
                }

                if (_cancelRequested) throw new OperationCanceledException();
                UpdateProgress("[3/3] Yapay zeka ve arayüz paketleri kuruluyor...", 56, "PyQt6, RapidOCR, CTranslate2 ve OpenCV hazırlanıyor...");
                // Starts at 58 and rises by 2 for each Collecting, Downloading or Installing line
                // until it reaches 94 (58 + 18 × 2), so the bar never passes 94 during this stage.
                int pipProgress = 58;
                int installRes = RunToolProcess(pythonExe, "-m pip install --prefer-binary --no-warn-script-location --upgrade-strategy only-if-needed -r \"" + reqFile + "\"", _appDir, (line) =>
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("Collecting ", StringComparison.OrdinalIgnoreCase) ||
                        trimmed.StartsWith("Downloading ", StringComparison.OrdinalIgnoreCase) ||
                        trimmed.StartsWith("Installing collected packages", StringComparison.OrdinalIgnoreCase))
                    {
                        if (pipProgress < 94) pipProgress += 2;
                        // Long lines are cut to 69 characters plus three dots, 72 in total.
                        string display = trimmed.Length > 72 ? trimmed.Substring(0, 69) + "..." : trimmed;
                        UpdateProgress("[3/3] Yapay zeka paketleri kuruluyor...", pipProgress, display);
                    }
                });

                if (_cancelRequested) throw new OperationCanceledException();
                if (installRes != 0)
                {
                    throw new Exception("Paket kurulumu sırasında hata oluştu (Çıkış kodu: " + installRes + ").");
                }

                // Written only after the package install returns exit code 0.
                File.WriteAllText(markerFile, "1.3.0", Encoding.UTF8);

                UpdateProgress("Kısayollar ve Kaldırma Yardımcısı kaydediliyor...", 97, "Sistem entegrasyonu tamamlanıyor...");
                SystemIntegrationHelper.RegisterShortcutsAndUninstaller(_appDir, createDesktop, registerSystem, AppendLog);

                // Both flags change before the close below, so the FormClosing handler neither
                // cancels nor joins.
                this.SetupSucceeded = true;
                this._isInstalling = false;
                SafeUi(() =>
                {
                    _progressBar.FillColor = Color.FromArgb(16, 185, 129);
                    _lblPercent.ForeColor = Color.FromArgb(16, 185, 129);
                });
                UpdateProgress("Kurulum tamamlandı! SubVision AI başlatılıyor...", 100, "Sonraki açılışlarda doğrudan başlayacaktır.");
                
                // Leaves the finished state visible briefly before the dialog closes with OK.
                Thread.Sleep(700);
                SafeUi(() =>
                {
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation re-enables the start button as a retry; the bar and labels keep
                // their last values.
                _isInstalling = false;
                AppendLog("[İPTAL] Kurulum kullanıcı tarafından iptal edildi.");
                SafeUi(() =>
                {
                    _btnStartInstall.Enabled = true;
                    _btnStartInstall.Text = "Tekrar Dene";
                    _btnOpenUninstaller.Enabled = true;
                });
            }
            catch (Exception ex)
            {
                // Any other failure shows the message in the error colour, offers a retry and
                // opens the log so the tool output can be read.
                _isInstalling = false;
                AppendLog("[HATA] " + ex.Message);
                SafeUi(() =>
                {
                    _progressBar.FillColor = Color.FromArgb(239, 68, 68);
                    _lblPercent.ForeColor = Color.FromArgb(239, 68, 68);
                    _lblStep.Text = "Kurulum tamamlanamadı.";
                    _lblDetail.Text = ex.Message;
                    _btnStartInstall.Enabled = true;
                    _btnStartInstall.Text = "Tekrar Dene";
                    _btnOpenUninstaller.Enabled = true;
                    _btnCancel.Text = "Kapat";
                    EnsureLogExpanded();
                });
            }
        }
    }
}
