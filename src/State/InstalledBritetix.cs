#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Quavavo.Britetix.Packages;

// ReSharper disable StringLiteralTypo

namespace Quavavo.Britetix.State
{
    /// <summary>
    /// The state of this machine, read from HKLM\SOFTWARE\Quavavo\Britetix and the gauss ini; a
    /// single lazily created instance.
    /// </summary>
    public sealed class InstalledBritetix : AbstractBritetix
    {
        public static readonly string BritetixRegistryPath = Path.Combine("SOFTWARE", "Quavavo", "Britetix");
        internal static readonly string BritetixApplicationsRegistryPath = Path.Combine(BritetixRegistryPath, "Applications");

        private static readonly Lazy<InstalledBritetix> LazyInstance = new Lazy<InstalledBritetix>(() => new InstalledBritetix());
        /// <summary>
        /// Below CommonApplicationData, so it is per machine and shared by all users.
        /// </summary>
        private static readonly string LocalRepositoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quavavo", "Britetix", "Packages");
        private static readonly Lazy<LocalPackageRepository> LazyLocalPackageRepository = new Lazy<LocalPackageRepository>(() => new LocalPackageRepository(new DirectoryInfo(LocalRepositoryPath)));

        public static string InternalBackupPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quavavo", "Britetix", "Backup");

        public static InstalledBritetix Instance => LazyInstance.Value;
        private string InstallationPath => _lazyInstallationPath.Value;
        private GaussIni GaussIni => _lazyGaussIni.Value;
        public static LocalPackageRepository LocalPackageRepository => LazyLocalPackageRepository.Value;

        private readonly Lazy<string> _lazyInstallationPath;
        private readonly Lazy<GaussIni> _lazyGaussIni;

        private InstalledBritetix()
        {
            _lazyGaussIni = new Lazy<GaussIni>(() => Quavavo.Britetix.GaussIni.Instance);
            // The InstallPath registry value overrides LlTargetDir. It is computed once, so a
            // later SetInstallPath does not change paths for this instance.
            _lazyInstallationPath = new Lazy<string>(() => this["InstallPath"] ?? GaussIni.LlTargetDir);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void LoadAvailablePackages()
        {
            using (var britetixApplicationsKey = Registry.LocalMachine.OpenSubKey(BritetixApplicationsRegistryPath))
            {
                // Count forces the lazy Select to run, so Get registers every application in the
                // registry even if it has no packages; without it, nothing would be registered.
                var applicationCount = britetixApplicationsKey?.GetSubKeyNames()
                    .Select(keyName => (ApplicationName)keyName)
                    .Select(InstalledApplication.Get)
                    .Count() ?? 0;
                Log.Info($"Es wurden {applicationCount} Anwendungen eingelesen");
            }

            var packages = new List<PackageMetadata>();

            // A web failure, including an invalid UpdateUrl, is logged and skipped so that local
            // packages still load.
            try
            {
                var updateUrl = UpdateUrl;
                Log.Info("Nutze Update-URL: " + updateUrl);

                if (updateUrl != null)
                {
                    // Web packages are added before local ones and are introduced in that order.
                    packages.AddRange(new WebPackageRepository(updateUrl).LoadPackages(Group));
                }
                else
                {
                    Log.Info("Es wurde keine Update-URL konfiguriert");
                }
            }
            catch (Exception ex)
            {
                Log.Info(ex.ToString());
                Log.Warning("Das Lesen von WebPackageRepository ist fehlgeschlagen");
            }

            try
            {
                packages.AddRange(LocalPackageRepository.LoadPackages(Group));
            }
            catch (Exception ex)
            {
                Log.Info(ex.ToString());
                Log.Warning("Das Lesen von LocalPackageRepository ist fehlgeschlagen");
            }

            // Get creates the application if needed, so packages for names not in the registry
            // still appear.
            foreach (var package in packages)
                InstalledApplication.Get(package.Signature.ApplicationName).IntroducePackage(package);
        }

        public override IEnumerable<BritetixApplication> Applications => InstalledApplication.GetAll();

        public override BritetixApplication GetApplication(ApplicationName applicationName) => InstalledApplication.Get(applicationName);

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private string this[string propertyName]
        {
            get
            {
                using (var subKey = Registry.LocalMachine.OpenSubKey(BritetixRegistryPath))
                {
                    // A value stored with a type other than string makes this cast throw.
                    return (string)subKey?.GetValue(propertyName);
                }
            }
            set
            {
                using (var subKey = Registry.LocalMachine.CreateSubKey(BritetixRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (value == null)
                    {
                        subKey?.DeleteValue(propertyName, false);
                    }
                    else
                    {
                        subKey?.SetValue(propertyName, value);
                    }
                }
            }
        }

        /// <summary>
        /// Installed if InstallPath is set or the default gauss ini exists.
        /// </summary>
        public bool IsInstalled => !string.IsNullOrEmpty(this["InstallPath"]) || File.Exists(Quavavo.Britetix.GaussIni.DefaultPath);

        /// <summary>
        /// Null pathElements count as none.
        /// </summary>
        public string GetPath(params string[] pathElements) => Path.Combine(new[] { InstallationPath }.Concat(pathElements ?? new string[0]).ToArray());

        public string GetLogPath(params string[] pathElements) => Path.Combine(new[] { InstallationPath, "instlog" }.Concat(pathElements ?? new string[0]).ToArray());

        public string GetServerPath(params string[] pathElements) => Path.Combine(new[] { GaussIni.LzTargetDir }.Concat(pathElements ?? new string[0]).ToArray());

        /// <summary>
        /// Requires StartMenuPath to be stored; Path.Combine throws on a null element.
        /// </summary>
        public string GetStartMenuPath(params string[] pathElements) => Path.Combine(new[] { this["StartMenuPath"] }.Concat(pathElements ?? new string[0]).ToArray());

        public void SetStartMenuPath(string path)
        {
            this["StartMenuPath"] = path;
        }

        public string GetUninstallerPath(params string[] pathElements) => Path.Combine(new[] { InstallationPath, "support", "uninst" }.Concat(pathElements ?? new string[0]).ToArray());

        /// <summary>
        /// For example Backup\kasse-1.2.
        /// </summary>
        internal static string GetInternalBackupPath(ApplicationName applicationName, ApplicationVersion backupVersion) =>
            Path.Combine(InternalBackupPath, $"{applicationName}-{backupVersion}");

        /// <summary>
        /// True if any flag in groups is also set in Group.
        /// </summary>
        public bool IsGroup(Groups groups) => (groups & Group) != 0;

        public Groups Group
        {
            get
            {
                var groupName = this["Group"] ?? GaussIni.Group;
                // Parsed case-insensitively, which matches the lowercase name the setter stores;
                // an unknown name throws ArgumentException.
                return (Groups)Enum.Parse(typeof(Groups), groupName, true);
            }
            set { this["Group"] = value.ToString().ToLowerInvariant(); }
        }

        public static AdminUserCredentials AdminUserCredentials
        {
            get
            {
                var application = InstalledApplication.Get((ApplicationName)"support");
                // Domain "." stands for the local machine in Windows logons.
                var credentials = new AdminUserCredentials
                {
                    User = application["AdminUser"],
                    Domain = application["AdminDomain"] ?? ".",
                    Password = application["AdminPassword"]
                };
                return credentials.User == null || credentials.Password == null ? null : credentials;
            }
        }

        public Uri UpdateUrl
        {
            get
            {
                var value = this["UpdateUrl"];
                // Text that is no valid URI throws UriFormatException.
                return value == null ? null : new Uri(value);
            }
            set { this["UpdateUrl"] = value?.ToString(); }
        }

        public void SetInstallPath(string path)
        {
            this["InstallPath"] = path;
        }

        public void SetInstallDate(string date)
        {
            this["InstallDate"] = date;
        }

        public void DeleteUnusedPackages()
        {
            foreach (var application in Applications)
                LocalPackageRepository.DeleteUnusedPackages(application);
        }

        public void PurgeVoidApplications()
        {
            // Void marks an application as withdrawn; such applications are removed from the
            // registry.
            foreach (var application in Applications.Where(application => application.Version.IsVoid))
                application.Purge();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public string ZipLogs(string zipPath)
        {
            var logPath = GetLogPath();
            if (!Directory.Exists(logPath))
            {
                Log.Error("Log-Verzeichnis existiert nicht: " + logPath);
                return "Das Log-Verzeichnis (" + logPath + ") existiert nicht.";
            }

            // Evtl. vorhandenes ZIP-Archiv löschen
            if (File.Exists(zipPath))
            {
                // ZipArchiveMode.Create refuses an existing file, so the old archive must go
                // first.
                try
                {
                    File.Delete(zipPath);
                }
                catch (Exception ex)
                {
                    Log.Error("Das alte Archiv konnte nicht gelöscht werden: " + zipPath + " Fehlerursache: " + ex);
                    return "Das alte Archiv konnte nicht gelöscht werden: " + zipPath;
                }
            }

            try
            {
                // Returns null on success, otherwise a message for the user.
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create, new UTF8Encoding(false)))
                {
                    if (File.Exists(Quavavo.Britetix.GaussIni.DefaultPath))
                        zip.CreateEntryFromFile(Quavavo.Britetix.GaussIni.DefaultPath, "windows-gauss.ini");

                    using (var root = Registry.LocalMachine.OpenSubKey(BritetixRegistryPath))
                    {
                        if (root != null)
                        {
                            // Dumps the whole Britetix registry tree into registry.txt.
                            using (var registryWriter = new StreamWriter(zip.CreateEntry("registry.txt").Open(), new UTF8Encoding(false)))
                                Traverse(root, registryWriter, "");
                        }
                    }

                    foreach (var file in new DirectoryInfo(logPath).EnumerateFiles().Where(file => !file.Name.Equals("BritetixSupport.log", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            zip.CreateEntryFromFile(file.FullName, file.Name);
                        }
                        catch (IOException ex)
                        {
                            // One locked file aborts the archive; entries written so far stay in
                            // the file.
                            Log.Error(ex.ToString());
                            return "Die Datei " + file.FullName + " konnte nicht gelesen werden.\r\n" +
                                "Bitte stellen Sie sicher, dass alle Anwendungen des Quavavo Software-Pakets geschlossen sind und versuchen Sie es erneut.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                return "Es ist ein Fehler beim Erstellen des Archives aufgetreten:\r\n" + ex;
            }

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void Traverse(RegistryKey key, TextWriter writer, string indentation)
        {
            // Each level indents four spaces. Every read failure is written as a line instead of
            // thrown, so one unreadable key does not stop the dump.
            writer.WriteLine(indentation + key.Name);
            try
            {
                foreach (var valueName in key.GetValueNames())
                {
                    try
                    {
                        writer.WriteLine($"{indentation}    {valueName} = {key.GetValue(valueName)}");
                    }
                    catch
                    {
                        writer.WriteLine(indentation + "    " + valueName + " = (failed to retrieve value)");
                    }
                }
            }
            catch
            {
                writer.WriteLine(indentation + "    (failed to retrieve names)");
            }

            try
            {
                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    try
                    {
                        using (var subKey = key.OpenSubKey(subKeyName))
                        {
                            // OpenSubKey returns null if the key no longer exists.
                            if (subKey != null)
                                Traverse(subKey, writer, indentation + "    ");
                        }
                    }
                    catch
                    {
                        writer.WriteLine(indentation + "    " + subKeyName + " (failed to read subkeys)");
                    }
                }
            }
            catch
            {
                writer.WriteLine(indentation + "    (failed to retrieve subkey names)");
            }
        }
    }
}
