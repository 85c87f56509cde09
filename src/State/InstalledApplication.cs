/*
 * Represents one application whose state lives in registry values under HKLM. There is one shared
 * instance per name, so every caller sees the same collected packages and incomplete task. Version
 * and Backup read or write the registry on each access and cache nothing. IntroducePackage
 * collects packages in memory, grouped by signature into ComposedPackage objects. Purge deletes
 * the application's registry key.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.Tasks;

namespace Quavavo.Britetix.State
{
    /// <summary>
    /// Eine Anwendung, wie sie die Registry unter HKLM\<see cref="InstalledBritetix.BritetixApplicationsRegistryPath"/>
    /// hält. Je Name gibt es genau eine Instanz.
    /// </summary>
    public sealed class InstalledApplication : BritetixApplication
    {
        /// <summary>
        /// The ApplicationName keys ignore case, so "Kasse" and "kasse" share one instance. All
        /// access locks on this dictionary.
        /// </summary>
        private static readonly Dictionary<ApplicationName, InstalledApplication> Instances = new Dictionary<ApplicationName, InstalledApplication>();

        private readonly Dictionary<PackageSignature, ComposedPackage> _packages = new Dictionary<PackageSignature, ComposedPackage>();

        /// <summary>
        /// Path.Combine joins with a backslash, which is also the registry's key separator on
        /// Windows.
        /// </summary>
        private string RegistryPath => Path.Combine(InstalledBritetix.BritetixApplicationsRegistryPath, (string)ApplicationName);

        private InstalledApplication(ApplicationName applicationName) : base(applicationName)
        {
        }

        public static InstalledApplication Get(ApplicationName applicationName)
        {
            lock (Instances)
            {
                // Lookup and creation happen under one lock, so concurrent calls for a new name
                // create only one instance.
                return Instances.TryGetValue(applicationName, out var application)
                    ? application
                    : Instances[applicationName] = new InstalledApplication(applicationName);
            }
        }

        internal static IEnumerable<InstalledApplication> GetAll()
        {
            lock (Instances)
            {
                // Returns a copy, so callers can enumerate it while other threads add instances.
                return Instances.Values.ToList();
            }
        }

        public string this[string valueName]
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(RegistryPath))
                {
                    // A missing key or value reads as null. Values of any registry type are turned
                    // into text by ToString.
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            private set
            {
                // The key is created if missing, even when only a value is being deleted. Passing
                // false means deleting an absent value does not throw.
                using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (value == null)
                        key?.DeleteValue(valueName, false);
                    else
                        key?.SetValue(valueName, value);
                }
            }
        }

        public override ApplicationVersion Version
        {
            // An absent or unparsable Version value reads as Zero, meaning not installed.
            get => ApplicationVersion.Parse(this["Version"]) ?? ApplicationVersion.Zero;
            set => this["Version"] = (string)value;
        }

        public override Backup Backup
        {
            get
            {
                var version = ApplicationVersion.Parse(this["BackupVersion"]);
                // A backup exists only when BackupVersion parses; BackupPath may still be null.
                // Assigning null clears both values.
                return version == null ? null : new Backup(ApplicationName, version.Value, this["BackupPath"]);
            }
            set
            {
                this["BackupVersion"] = value == null ? null : (string)value.Version;
                this["BackupPath"] = value?.Path;
            }
        }

        internal override IEnumerable<ComposedPackage> AvailablePackages
        {
            get
            {
                lock (_packages)
                {
                    return _packages.Values.ToList();
                }
            }
        }

        public override AbstractTask IncompleteTask { get; internal set; }

        public override string Caption
        {
            // The caption comes from the package with the newest Timestamp, falling back to the
            // name. The setter discards any value.
            get => AvailablePackages.OrderByDescending(package => package.Timestamp).Select(package => package.Caption).FirstOrDefault() ?? (string)ApplicationName;
            protected set { }
        }

        internal void IntroducePackage(PackageMetadata package)
        {
            ComposedPackage composedPackage;
            lock (_packages)
            {
                // Signatures compare without their comment, so packages "x_1_2_a" and "x_1_2_b"
                // end up in the same ComposedPackage. Adding to it runs outside the dictionary
                // lock.
                if (!_packages.TryGetValue(package.Signature, out composedPackage))
                    _packages[package.Signature] = composedPackage = new ComposedPackage(package.Signature);
            }
            composedPackage.IntroducePackage(package);
        }

        public override void Purge()
        {
            Log.Info("Entferne Anwendung aus der Registry: " + this);
            // Passing false means a missing key does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryPath, false);
        }
    }
}
