/*
 * Starts a Python desktop app by running main.py under a windowless pythonw.exe, and also serves
 * as its setup and uninstall launcher. Main first decides the mode from the executable's own name
 * and the command-line switches. Uninstaller mode shows UninstallWizardForm and exits. Otherwise,
 * if a ready interpreter and main.py exist and setup isn't forced, it ensures an uninstaller copy
 * of itself exists and launches the app directly. In every other case it shows SetupWizardForm,
 * then checks readiness again and launches only after a successful setup.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SubVisionAI
{
    internal static class Program
    {
        /// <summary>
        /// A .venv interpreter is taken as soon as it exists and wins over the bundled one. The
        /// runtime interpreter counts only when the .deps_installed marker sits beside it. Null
        /// means no usable interpreter, which makes Main fall through to the setup wizard.
        /// </summary>
        static string FindReadyPythonw(string appDir)
        {
            // 1) Repo / dev .venv
            string venv = Path.Combine(appDir, ".venv", "Scripts", "pythonw.exe");
            if (File.Exists(venv)) return venv;

            // 2) Bundled runtime with dependency marker
            string rt = Path.Combine(appDir, "runtime", "pythonw.exe");
            string deps = Path.Combine(appDir, "runtime", ".deps_installed");
            // Without the marker file, a present runtime/pythonw.exe is still treated as not
            // ready.
            if (File.Exists(rt) && File.Exists(deps)) return rt;

            return null;
        }

        static void LaunchMainApp(string pythonwPath, string appDir, string mainPy)
        {
            // The script path is wrapped in quotes so a folder with spaces stays one argument. The
            // working directory is the app folder, so relative paths in the script resolve there.
            // The child process isn't awaited, and the launcher exits right after starting it.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = pythonwPath,
                Arguments = "\"" + mainPy + "\"",
                WorkingDirectory = appDir,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            System.Diagnostics.Process.Start(psi);
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string exeName = Path.GetFileName(Application.ExecutablePath) ?? "";
            // A copy named SubVisionAI-Uninstaller.exe, made below, matches this case-insensitive
            // check, so running that copy opens the uninstall form with no switches.
            bool isUninstallerMode = exeName.IndexOf("Uninstall", StringComparison.OrdinalIgnoreCase) >= 0;
            bool forceSetup = false;

            if (args != null)
            {
                foreach (var a in args)
                {
                    // Null arguments become empty, and each one is trimmed and lowercased so
                    // "--SETUP" or " /setup " still match.
                    string t = (a ?? "").Trim().ToLowerInvariant();
                    if (t == "--uninstall" || t == "/uninstall" || t == "-u" || t == "--manage")
                    {
                        isUninstallerMode = true;
                    }
                    else if (t == "--setup" || t == "/setup")
                    {
                        forceSetup = true;
                    }
                }
            }

            if (isUninstallerMode)
            {
                using (var uninstForm = new UninstallWizardForm(appDir))
                {
                    uninstForm.ShowDialog();
                }
                return;
            }

            string mainPy = Path.Combine(appDir, "main.py");

            // If already installed, skip wizard and go straight to main.py
            string readyPythonw = FindReadyPythonw(appDir);
            if (!forceSetup && readyPythonw != null && File.Exists(mainPy))
            {
                try
                {
                    // A failed copy is ignored so that launching the app is never blocked by it;
                    // true overwrites only when the file is absent anyway.
                    string uninstaller = Path.Combine(appDir, "SubVisionAI-Uninstaller.exe");
                    if (!File.Exists(uninstaller))
                        File.Copy(Application.ExecutablePath, uninstaller, true);
                }
                catch { }
                LaunchMainApp(readyPythonw, appDir, mainPy);
                return;
            }

            using (var wizard = new SetupWizardForm(appDir))
            {
                DialogResult dr = wizard.ShowDialog();
                if (dr == DialogResult.OK && wizard.SetupSucceeded)
                {
                    // Readiness is checked again because the wizard is what creates the runtime
                    // and its marker.
                    string rw = FindReadyPythonw(appDir);
                    if (rw != null && File.Exists(mainPy))
                    {
                        LaunchMainApp(rw, appDir, mainPy);
                    }
                }
            }
        }
    }
}
