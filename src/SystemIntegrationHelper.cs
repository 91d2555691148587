/*
 * Makes and undoes the per-user system changes that install and removal need. It copies the
 * launcher assembly's embedded resources into the app folder, adds or removes the publisher
 * certificate in the current user's trusted root store, writes .url shortcuts and an uninstall
 * entry under HKEY_CURRENT_USER, and measures folder sizes. The certificate is loaded from the
 * assets folder that extraction fills, so extraction has to come first. Register steps go through
 * TryStep, so a failing step is logged as a warning and the later steps still run. The remove
 * methods swallow every error, while extraction errors reach the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace SubVisionAI
{
    /// <summary>
    /// System integration used by the setup and removal wizards: files embedded in the launcher,
    /// the publisher certificate in the current user's trusted root store, shortcuts and the
    /// uninstall entry. Shortcuts are Internet-shortcut (.url) files, which need no shell COM.
    /// </summary>
    internal static class SystemIntegrationHelper
    {
        private const string PublisherSubject = "CN=SubVision AI Open Source";
        private const string CertificateFileName = "subvision_publisher.cer";
        private const string ShortcutName = "SubVision AI";
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, so writing it needs no elevation; the register and remove
        /// methods share this path, which keeps removal aimed at the key that setup wrote.
        /// </summary>
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SubVisionAI";

        private static Assembly Launcher => typeof(SystemIntegrationHelper).Assembly;

        private static string DesktopShortcutPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName + ".url");

        // Empty where the platform has no Start menu Programs folder.
        private static string StartMenuDir
        {
            get
            {
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                return string.IsNullOrEmpty(programs) ? "" : Path.Combine(programs, ShortcutName);
            }
        }

        public static void ExtractEmbeddedFiles(string appDir, Action<string> log)
        {
            // Resource names are used as relative paths with '/' turned into the platform
            // separator, so a name such as assets/file.cer lands in appDir/assets/file.cer.
            // FileMode.Create overwrites existing files, and an exception on any resource ends the
            // loop with the earlier files left in place.
            foreach (string name in Launcher.GetManifestResourceNames())
            {
                string target = Path.Combine(appDir, name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream source = Launcher.GetManifestResourceStream(name))
                using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write))
                {
                    source.CopyTo(fs);
                }
                log("[OK] " + name + " çıkartıldı.");
            }
        }

        /// <summary>
        /// Needs the certificate file that extraction put under assets; a missing file or a refused
        /// store is only logged as a warning, and setup goes on.
        /// </summary>
        public static void InstallPublisherCertificateToUserStore(string appDir, Action<string> log)
        {
            try
            {
                var cert = new X509Certificate2(Path.Combine(appDir, "assets", CertificateFileName));
                using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                log("[OK] Yayıncı sertifikası kullanıcı güvenilir deposuna eklendi.");
            }
            catch (Exception ex)
            {
                log("[UYARI] Yayıncı sertifikası eklenemedi: " + ex.Message);
            }
        }

        public static void RegisterShortcutsAndUninstaller(string appDir, bool createDesktop, bool registerSystem, Action<string> log)
        {
            // The running launcher file is both the shortcut target and the source of the
            // uninstaller copy, so the uninstaller is the same program under another name.
            string launcher = Launcher.Location;
            string uninstaller = Path.Combine(appDir, "SubVisionAI-Uninstaller.exe");

            TryStep("Kaldırma yardımcısı (SubVisionAI-Uninstaller.exe)", log, () =>
            {
                // An uninstaller already present is kept, so running setup again does not
                // overwrite it.
                if (!File.Exists(uninstaller)) File.Copy(launcher, uninstaller);
            });

            if (createDesktop)
            {
                TryStep("Masaüstü kısayolu", log, () =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(DesktopShortcutPath));
                    WriteUrlShortcut(DesktopShortcutPath, launcher);
                });
            }

            // Without registerSystem only the uninstaller copy and the optional desktop shortcut
            // are made; the Start menu shortcuts and the registry entry are skipped.
            if (!registerSystem) return;

            string startMenuDir = StartMenuDir;
            if (startMenuDir.Length > 0)
            {
                TryStep("Başlat Menüsü kısayolları", log, () =>
                {
                    Directory.CreateDirectory(startMenuDir);
                    WriteUrlShortcut(Path.Combine(startMenuDir, ShortcutName + ".url"), launcher);
                    WriteUrlShortcut(Path.Combine(startMenuDir, ShortcutName + " Kaldırma Aracı.url"), uninstaller);
                });
            }

            TryStep("Yüklü Uygulamalar kaldırıcı kaydı", log, () =>
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath);
                key.SetValue("DisplayName", "SubVision AI");
                key.SetValue("DisplayVersion", "1.3.0");
                key.SetValue("Publisher", "SubVision AI Open Source");
                key.SetValue("InstallLocation", appDir);
                key.SetValue("DisplayIcon", launcher);
                key.SetValue("UninstallString", "\"" + uninstaller + "\"");
            });
        }

        /// <summary>
        /// Each removal has its own try, so one failure does not stop the others; a missing
        /// shortcut or key is no error, since File.Delete ignores absent files and DeleteSubKeyTree
        /// is told not to throw.
        /// </summary>
        public static void RemoveShortcutsAndRegistry()
        {
            try { File.Delete(DesktopShortcutPath); } catch { }
            try
            {
                string startMenuDir = StartMenuDir;
                if (startMenuDir.Length > 0 && Directory.Exists(startMenuDir)) Directory.Delete(startMenuDir, true);
            }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false); } catch { }
        }

        public static void RemovePublisherCertificateFromUserStore()
        {
            try
            {
                using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // validOnly is false, so every certificate with this subject is found, valid or
                // not, and copies left by repeated installs are all removed.
                foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, PublisherSubject, false))
                {
                    store.Remove(cert);
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds file lengths recursively. A file that can't be read counts as zero and a folder
        /// that can't be listed adds nothing, so a missing path gives 0.
        /// </summary>
        public static long GetDirectorySizeBytes(string path)
        {
            long total = 0;
            try
            {
                foreach (string file in Directory.GetFiles(path))
                {
                    try { total += new FileInfo(file).Length; } catch { }
                }
                foreach (string dir in Directory.GetDirectories(path))
                {
                    total += GetDirectorySizeBytes(dir);
                }
            }
            catch { }
            return total;
        }

        public static string FormatSizeMb(long bytes)
        {
            // 1,048,576 is 1024 × 1024, and one decimal is kept: 5,767,168 bytes gives 5.5 MB,
            // with the decimal separator of the current culture.
            return (bytes / 1048576.0).ToString("F1") + " MB";
        }

        private static void TryStep(string what, Action<string> log, Action step)
        {
            try
            {
                step();
                log("[OK] " + what + " hazır.");
            }
            catch (Exception ex)
            {
                log("[UYARI] " + what + " oluşturulamadı: " + ex.Message);
            }
        }

        private static void WriteUrlShortcut(string shortcutPath, string targetPath)
        {
            File.WriteAllText(shortcutPath,
                "[InternetShortcut]\r\nURL=" + new Uri(targetPath).AbsoluteUri + "\r\nIconFile=" + targetPath + "\r\nIconIndex=0\r\n");
        }
    }
}
