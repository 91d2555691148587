/*
 * Runs the launcher and its setup wizard end to end, each test in a fresh temporary folder, using
 * files from the stubs folder of the test output in place of the runtime and downloads. Tests that
 * download start a local python3 HTTP server, write a config file that points the launcher's
 * download settings at it, and run the wizard in a separate AppDomain using that config through
 * the SetupRunner proxy. The wizard's private methods and fields are reached by reflection.
 * Dispose stops the server and deletes the folder. Registry, shortcut and certificate changes are
 * undone by the tests themselves in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SubVisionAI.Tests
{
    /// <summary>
    /// Job 1 (start the installed app) and job 2 (the setup pipeline), with the stand-ins from
    /// stubs/ in place of the portable Python, get-pip.py and the Python app.
    /// </summary>
    public sealed class SetupAndStartTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder; the N format
        /// gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "svai-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _appDir;
        private Process? _server;

        public SetupAndStartTests()
        {
            _appDir = Path.Combine(_root, "app");
            Directory.CreateDirectory(_appDir);
            File.Copy(Path.Combine(Bin, "stubs", "main.py"), Path.Combine(_appDir, "main.py"));
        }

        public void Dispose()
        {
            // _server is set only by tests that serve downloads, and killing it here keeps a
            // python3 process from outliving the test.
            if (_server != null && !_server.HasExited) _server.Kill();
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void Setup_FromEmptyFolder_DownloadsInstallsAndRegisters()
        {
            // Only this test gives pip a requirements file; the pip failure test depends on it
            // being absent.
            File.Copy(Path.Combine(Bin, "stubs", "requirements.txt"), Path.Combine(_appDir, "requirements.txt"));
            string configPath = ServeStandInDownloads();

            // The launcher reads its download addresses from SubVisionAI.exe.config, so the
            // pipeline runs in an AppDomain that has that file as its configuration.
            AppDomain domain = AppDomain.CreateDomain("setup", null, new AppDomainSetup { ApplicationBase = Bin, ConfigurationFile = configPath });
            try
            {
                // SetupRunner derives from MarshalByRefObject, so this is a proxy and Run executes
                // inside the new domain, whose configuration is the file written by
                // ServeStandInDownloads.
                var runner = (SetupRunner)domain.CreateInstanceAndUnwrap(typeof(SetupRunner).Assembly.FullName, typeof(SetupRunner).FullName);
                Assert.True(runner.Run(_appDir));

                string runtime = Path.Combine(_appDir, "runtime");
                Assert.True(File.Exists(Path.Combine(runtime, "pythonw.exe")));
                // The path file must no longer hold the commented site import and must contain ..,
                // the app folder as seen from runtime.
                string pth = File.ReadAllText(Path.Combine(runtime, "python311._pth"));
                Assert.DoesNotContain("#import site", pth);
                Assert.Contains("..", pth);
                Assert.True(File.Exists(Path.Combine(runtime, "Scripts", "pip.exe")));
                // This marker is what the launcher checks to choose between running main.py and
                // opening setup, as the two launcher tests show.
                Assert.True(File.Exists(Path.Combine(runtime, ".deps_installed")));
                Assert.True(File.Exists(Path.Combine(_appDir, "SubVisionAI-Uninstaller.exe")));
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SubVisionAI");
                Assert.Equal(_appDir, key?.GetValue("InstallLocation"));
            }
            finally
            {
                AppDomain.Unload(domain);
                // Unloading ends any work still running in the domain. The uninstall key and
                // shortcuts live in the real user profile, so they are removed even when an
                // assertion has failed.
                SystemIntegrationHelper.RemoveShortcutsAndRegistry();
            }
        }

        [Fact]
        public void Setup_WhenPipInstallFails_LeavesNoMarkerAndOffersRetry()
        {
            // The runtime and pip are there already, and requirements.txt is missing.
            Directory.CreateDirectory(Path.Combine(_appDir, "runtime", "Scripts"));
            // Runtime and pip are already in place, so this test serves no downloads and runs the
            // pipeline straight on the test thread; pip.exe only has to exist.
            File.Copy(Path.Combine(Bin, "python.exe"), Path.Combine(_appDir, "runtime", "python.exe"));
            File.WriteAllText(Path.Combine(_appDir, "runtime", "Scripts", "pip.exe"), "");

            using var wizard = new SetupWizardForm(_appDir);
            RunSetupPipeline(wizard);

            Assert.False(wizard.SetupSucceeded);
            Assert.False(File.Exists(Path.Combine(_appDir, "runtime", ".deps_installed")));
            // The start button is a private field, and after the failure its caption must be the
            // retry text.
            var startButton = (Button)typeof(SetupWizardForm).GetField("_btnStartInstall", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
            Assert.Equal("Tekrar Dene", startButton.Text);
        }

        [Fact]
        public void Setup_CancelledWhilePipIsBootstrapping_StopsThePythonProcess()
        {
            string configPath = ServeStandInDownloads();
            // This get-pip.py marks its start, then works on past the cancel before it marks its end.
            // It ignores SIGTERM, which Mono's CloseMainWindow sends, as a process with no window
            // ignores a close request on Windows.
            File.WriteAllText(Path.Combine(_root, "www", "get-pip.py"),
                "import os, signal, time\nsignal.signal(signal.SIGTERM, signal.SIG_IGN)\n" +
                "here = os.path.dirname(os.path.abspath(__file__))\n" +
                "open(os.path.join(here, 'started.txt'), 'w').close()\ntime.sleep(6)\n" +
                "open(os.path.join(here, 'finished.txt'), 'w').close()\n");

            AppDomain domain = AppDomain.CreateDomain("cancel", null, new AppDomainSetup { ApplicationBase = Bin, ConfigurationFile = configPath });
            try
            {
                var runner = (SetupRunner)domain.CreateInstanceAndUnwrap(typeof(SetupRunner).Assembly.FullName, typeof(SetupRunner).FullName);
                Assert.False(runner.StartAndCancelOnceGetPipRuns(_appDir));
            }
            finally
            {
                // Unloading ends the setup thread, as the launcher's exit does.
                AppDomain.Unload(domain);
                SystemIntegrationHelper.RemovePublisherCertificateFromUserStore();
            }
            // This wait is longer than the script's 6 s sleep, so if the process had survived the
            // cancel, finished.txt would exist by now.
            Thread.Sleep(7000);

            Assert.True(File.Exists(Path.Combine(_appDir, "runtime", "started.txt")));
            Assert.False(File.Exists(Path.Combine(_appDir, "runtime", "finished.txt")));
        }

        [Fact]
        public void Launcher_WithReadyRuntime_StartsMainPyAndCopiesItselfAsUninstaller()
        {
            using Process launcher = StartLauncher(depsInstalled: true);

            Assert.True(launcher.WaitForExit(30000));
            // main_ran.txt is written by the stubs' main.py and may appear only after the launcher
            // has already exited, hence the second wait.
            Assert.True(WaitForFile(Path.Combine(_appDir, "main_ran.txt"), 30000));
            Assert.True(File.Exists(Path.Combine(_appDir, "SubVisionAI-Uninstaller.exe")));
        }

        [Fact]
        public void Launcher_WithoutDepsMarker_OpensSetupInsteadOfMainPy()
        {
            using Process launcher = StartLauncher(depsInstalled: false);

            // The setup wizard keeps the launcher open; starting main.py would have ended it.
            bool exited = launcher.WaitForExit(8000);
            // Killing before the asserts keeps the launcher from outliving the test.
            if (!exited) launcher.Kill();

            Assert.False(exited);
            Assert.False(File.Exists(Path.Combine(_appDir, "main_ran.txt")));
        }

        private Process StartLauncher(bool depsInstalled)
        {
            Directory.CreateDirectory(Path.Combine(_appDir, "runtime"));
            File.Copy(Path.Combine(Bin, "SubVisionAI.exe"), Path.Combine(_appDir, "SubVisionAI.exe"));
            // The stubs' python.exe goes in as runtime/pythonw.exe, so the launcher finds a
            // runtime to start main.py with.
            File.Copy(Path.Combine(Bin, "python.exe"), Path.Combine(_appDir, "runtime", "pythonw.exe"));
            if (depsInstalled) File.WriteAllText(Path.Combine(_appDir, "runtime", ".deps_installed"), "1.3.0");
            return Process.Start(new ProcessStartInfo(Path.Combine(_appDir, "SubVisionAI.exe")) { UseShellExecute = false, WorkingDirectory = _appDir });
        }

        /// <summary>
        /// Serves the stand-in Python zip and get-pip.py on a loopback port and points the
        /// launcher's PythonEmbedUrl and GetPipUrl settings at them in a SubVisionAI.exe.config.
        /// </summary>
        private string ServeStandInDownloads()
        {
            string zipDir = Path.Combine(_root, "zip");
            string www = Path.Combine(_root, "www");
            Directory.CreateDirectory(zipDir);
            Directory.CreateDirectory(www);
            File.Copy(Path.Combine(Bin, "python.exe"), Path.Combine(zipDir, "python.exe"));
            File.Copy(Path.Combine(Bin, "python.exe"), Path.Combine(zipDir, "pythonw.exe"));
            File.Copy(Path.Combine(Bin, "stubs", "python311._pth"), Path.Combine(zipDir, "python311._pth"));
            // The zip holds python.exe, pythonw.exe and python311._pth at its root.
            ZipFile.CreateFromDirectory(zipDir, Path.Combine(www, "python-embed.zip"));
            File.Copy(Path.Combine(Bin, "stubs", "get-pip.py"), Path.Combine(www, "get-pip.py"));

            // Port 0 lets the system pick a free port, and -u turns off output buffering, so the
            // line that names the port can be read at once.
            _server = Process.Start(new ProcessStartInfo("python3", "-u -m http.server --bind 127.0.0.1 --directory \"" + www + "\" 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The server's first output line names the port, for example "... port 8123 ...", and
            // the group takes the digits.
            string port = Regex.Match(_server.StandardOutput.ReadLine(), @"port (\d+)").Groups[1].Value;

            // The file sits in the app folder under the launcher's config name, and the callers
            // also hand it to the new AppDomain as its configuration.
            string configPath = Path.Combine(_appDir, "SubVisionAI.exe.config");
            File.WriteAllText(configPath,
                "<configuration><appSettings>" +
                "<add key=\"PythonEmbedUrl\" value=\"http://127.0.0.1:" + port + "/python-embed.zip\" />" +
                "<add key=\"GetPipUrl\" value=\"http://127.0.0.1:" + port + "/get-pip.py\" />" +
                "</appSettings></configuration>");
            return configPath;
        }

        public sealed class SetupRunner : MarshalByRefObject
        {
            public bool Run(string appDir)
            {
                using var wizard = new SetupWizardForm(appDir);
                RunSetupPipeline(wizard);
                return wizard.SetupSucceeded;
            }

            /// <summary>
            /// Gives the wizard its window, clicks "Kurulumu Başlat", then "İptal" once get-pip.py
            /// has started.
            /// </summary>
            public bool StartAndCancelOnceGetPipRuns(string appDir)
            {
                using var wizard = new SetupWizardForm(appDir);
                // Reading Handle creates the window before setup starts, so work running off the
                // UI thread has a form to send its updates to.
                _ = wizard.Handle;
                Call(wizard, "StartSetupAsync");
                // The result is ignored: after 30 s the test cancels anyway, and the started.txt
                // assertion reports what went wrong.
                WaitForFile(Path.Combine(appDir, "runtime", "started.txt"), 30000);
                Call(wizard, "RequestCancelAndClose");
                return wizard.SetupSucceeded;
            }
        }

        private static void RunSetupPipeline(SetupWizardForm wizard)
        {
            // Runs the private pipeline synchronously, so its results are on disk as soon as this
            // returns.
            Call(wizard, "RunSetupPipeline", false, true, false);
        }

        private static void Call(SetupWizardForm wizard, string method, params object[] args)
        {
            // An exception thrown by the invoked method arrives wrapped in
            // TargetInvocationException.
            typeof(SetupWizardForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wizard, args);
        }

        private static bool WaitForFile(string path, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 200 ms, so a 30000 ms timeout gives about 150 checks before it returns
            // false.
            while (!File.Exists(path))
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
