/*
 * Combines the newest local and the newest remote PackageMetadata for one package signature into
 * one entry that can be placed on disk, checked against its hash file and run. IntroducePackage
 * feeds in records from repositories. The record with the latest timestamp supplies caption,
 * dependencies and supported methods, while Locality prefers the local record. The run methods
 * start the installer from the local package directory fixed in the constructor, and MakeLocal is
 * what places and verifies that directory. A copy counts as intact when the directory, ini file,
 * installer and hash.sha1 exist and every file listed in hash.sha1 matches its SHA-1 value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Quavavo.Britetix.State;
using Quavavo.Britetix.Tasks;

namespace Quavavo.Britetix.Packages
{
    public sealed class ComposedPackage
    {
        public PackageSignature Signature { get; }
        /// <summary>
        /// Newest record from a Locality.Local repository. DestroyLocalPackage sets it back to
        /// null, and a successful download in MakeLocal replaces it.
        /// </summary>
        private PackageMetadata _localPackage;
        /// <summary>
        /// Newest record from an Http repository, and the source for downloads in MakeLocal.
        /// </summary>
        private PackageMetadata _remotePackage;
        internal string Caption { get; private set; }
        public DependenciesCollection Dependencies { get; private set; }
        /// <summary>
        /// The local record wins over the remote one, so once DestroyLocalPackage clears
        /// _localPackage the group reports Http and MakeLocal downloads. The value is null while
        /// neither record is set.
        /// </summary>
        internal Locality? Locality => _localPackage?.Repository.Locality ?? _remotePackage?.Repository.Locality;
        /// <summary>
        /// Timestamp of the record that last supplied the shared metadata. It starts at
        /// default(DateTime), the earliest value, so the first introduced package passes
        /// UpdateMetadata unless its own timestamp is that same value.
        /// </summary>
        internal DateTime Timestamp;

        /// <summary>
        /// Flag tests over the Methods parsed from the Methods key of the package ini file.
        /// </summary>
        internal bool HasInstallMethod => Methods.HasFlag(Methods.Install);
        internal bool HasUpdateMethod => Methods.HasFlag(Methods.Update);
        internal bool HasUninstallMethod => Methods.HasFlag(Methods.Uninstall);
        internal bool HasBackupMethod => Methods.HasFlag(Methods.Backup);
        internal bool HasRestoreMethod => Methods.HasFlag(Methods.Restore);
        /// <summary>
        /// Copied from whichever record last won UpdateMetadata, and 0 until a package has been
        /// introduced.
        /// </summary>
        private Methods Methods { get; set; }

        private readonly DirectoryInfo _localDirectoryInfo;
        private readonly FileInfo _installerFileInfo;
        private readonly FileInfo _iniFileInfo;
        private readonly FileInfo _hashFileInfo;

        internal ComposedPackage(PackageSignature signature)
        {
            Log.Debug("Erstelle Paketgruppe: " + signature);

            Signature = signature;
            Caption = (string)signature.ApplicationName;

            // The paths follow the layout that LocalPackageRepository.CreateFromPath checks:
            // <NoComment>.exe, <NoComment>.ini and hash.sha1 inside the package directory. They
            // are fixed here even while the directory does not yet exist.
            _localDirectoryInfo = new DirectoryInfo(InstalledBritetix.LocalPackageRepository.GetPath(signature));
            _installerFileInfo = new FileInfo(Path.Combine(_localDirectoryInfo.FullName, signature.NoComment + ".exe"));
            _iniFileInfo = new FileInfo(Path.Combine(_localDirectoryInfo.FullName, signature.NoComment + ".ini"));
            _hashFileInfo = new FileInfo(Path.Combine(_localDirectoryInfo.FullName, "hash.sha1"));
        }

        /// <summary>
        /// Keeps the record with the later timestamp for each locality. An equal timestamp keeps
        /// the earlier record, and records of any Locality other than Http or Local fall through
        /// the switch unused.
        /// </summary>
        internal void IntroducePackage(PackageMetadata package)
        {
            if (package == null)
                throw new ArgumentNullException(nameof(package));

            // A record for another signature is only logged, and the caller gets no exception.
            if (package.Signature != Signature)
            {
                Log.Warning($"Das Paket {package} kann nicht für die Paketgruppe {Signature} übernommen werden.");
                return;
            }

            // The lock keeps the compare-and-replace of a record together with the following
            // UpdateMetadata when several callers introduce packages at once.
            lock (this)
            {
                switch (package.Repository.Locality)
                {
                    case Packages.Locality.Http:
                        if (_remotePackage == null || package.Timestamp > _remotePackage.Timestamp)
                        {
                            _remotePackage = package;
                            UpdateMetadata(package);
                        }
                        break;

                    case Packages.Locality.Local:
                        if (_localPackage == null || package.Timestamp > _localPackage.Timestamp)
                        {
                            _localPackage = package;
                            UpdateMetadata(package);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The shared metadata follows the newest record across both localities. For example, local
        /// at 10:00 and remote at 11:00 gives the remote caption, dependencies and methods,
        /// although Locality still reports Local.
        /// </summary>
        private void UpdateMetadata(PackageMetadata package)
        {
            if (package.Timestamp <= Timestamp)
                return;

            Timestamp = package.Timestamp;
            // A record without a caption keeps the previous one, which starts as the application
            // name from the signature.
            Caption = package.Caption ?? Caption;
            Dependencies = package.Dependencies;
            Methods = package.Methods;
        }

        public override string ToString()
        {
            return
                $"{Locality}:{Signature} Dependencies:{string.Join(" ", Dependencies.Select(x => x.Key + "=" + x.Value))} Timestamp:{Timestamp})";
        }

        /// <summary>
        /// Returns TaskResult.Ok once a verified copy is in the local package directory, or an
        /// Error with a log text and a user message. A present local copy is checked first. If it
        /// is damaged, it is deleted, which switches Locality to Http, and the remote copy is then
        /// downloaded and checked again. Without a local record, a remote package is downloaded and
        /// then always checked.
        /// </summary>
        internal TaskResult MakeLocal(IStatusUpdateReceiver receiver)
        {
            // Prefix for log texts, e.g. ComposedPackage(Http:<signature>).MakeLocal(): .
            var location = GetType().Name + "(" + Locality + ":" + Signature + ").MakeLocal(): ";

            // True when the files on disk still have to be verified in this call, that is after a
            // deletion or when no local record existed.
            bool mustCheckIntegrity;
            if (_localPackage != null)
            {
                using (receiver.StatusUpdate("Prüfe Paketintegrität"))
                {
                    // Für alte Pakete, die während eines Updateprozesses nicht korrekt geschlossen wurden, deren Dateien aber beschädigt sind, muss das Paket trotzdem sofort gelöscht werden und danach ordnungsgemäß heruntergeladen werden.
                    if (IsLocalPackageDamaged(receiver))
                    {
                        using (receiver.StatusUpdate("Lösche beschädigtes Paket"))
                        {
                            // Without a remote record nothing could replace the files, so the
                            // damaged copy stays in place and an error is returned.
                            if (_remotePackage == null)
                                return TaskResult.Error(location + "Beschädigtes Paket kann nicht repariert werden", $"Ein Paket für die Anwendung '{Caption}' ({Signature}) ist beschädigt und kann nicht repariert werden.\r\nBitte stellen Sie sicher, dass eine Online-Verbindung besteht.");

                            // If the deletion fails, _localPackage stays set and the call ends
                            // with an error.
                            if (!DestroyLocalPackage())
                                return TaskResult.Error(location + "Beschädigtes Paket kann nicht repariert werden", $"Ein Paket für die Anwendung '{Caption}' ({Signature}) ist beschädigt und kann nicht repariert werden.");

                            mustCheckIntegrity = true;
                        }
                    }
                    else mustCheckIntegrity = false;
                }
            }
            else mustCheckIntegrity = true;

            // Still Local when an intact local record remains. It is Http when only a remote
            // record exists or the local one was just destroyed.
            if (Locality == Packages.Locality.Http)
            {
                // This will take its time...
                using (receiver.StatusUpdate("Lade Paket herunter"))
                {
                    // A null result counts as a failed download. Otherwise the returned record
                    // becomes the local one, and the hash check below uses its Size for progress.
                    var result = _remotePackage.Repository.MakeLocal(_remotePackage);
                    if (result == null)
                        return TaskResult.Error(location + "Fehler beim Herunterladen", $"Fehler beim Herunterladen von {Caption} ({Signature})");

                    _localPackage = result;
                }
            }

            // A freshly downloaded or previously unchecked copy that fails here is not retried.
            if (mustCheckIntegrity)
            {
                using (receiver.StatusUpdate("Prüfe Paketintegrität"))
                {
                    if (IsLocalPackageDamaged(receiver))
                    {
                        return TaskResult.Error(location + "Beschädigtes Paket", $"Ein Paket für die Anwendung '{Caption}' ({Signature}) ist beschädigt und kann nicht repariert werden.\r\nBitte stellen Sie sicher, dass Ihr Virenscanner keine Komponenten des Quavavo Software-Pakets zerstört.");
                    }
                }
            }

            Log.Info(location + "Das Paket steht lokal zur Verfügung");
            return TaskResult.Ok();
        }

        /// <summary>
        /// Deletes the whole package directory and forgets the local record. Only an IOException is
        /// caught; it returns false and leaves _localPackage unchanged.
        /// </summary>
        private bool DestroyLocalPackage()
        {
            Log.Info($"Lösche lokales Paket ({Signature}): {_localDirectoryInfo}");
            try
            {
                DirectoryHelper.DeleteDirectoryIfExists(_localDirectoryInfo);
            }
            catch (IOException ex)
            {
                Log.Error($"Fehler beim Löschen des Pakets ({Signature}) unter {_localDirectoryInfo}: {ex}");
                return false;
            }
            _localPackage = null;
            return true;
        }

        /// <summary>
        /// Returns true on the first problem found: a missing directory, ini, installer or
        /// hash.sha1, a missing listed file, a wrong checksum or a read error. Files that hash.sha1
        /// does not list are not examined.
        /// </summary>
        private bool IsLocalPackageDamaged(IStatusUpdateReceiver receiver)
        {
            if (!_localDirectoryInfo.Exists)
            {
                Log.Error("Das gesamte Paketverzeichnis fehlt: " + _localDirectoryInfo);
                return true;
            }

            if (!_iniFileInfo.Exists)
            {
                Log.Error("Die ini-Datei fehlt: " + _iniFileInfo);
                return true;
            }

            if (!_installerFileInfo.Exists)
            {
                Log.Error("Der Installer fehlt: " + _installerFileInfo);
                return true;
            }

            if (!_hashFileInfo.Exists)
            {
                Log.Error("Die Hash-Datei fehlt: " + _hashFileInfo);
                return true;
            }

            try
            {
                long byteTotal = 0;

                // Each line is split at the first " *" into the expected hash and a path relative
                // to the package directory. Lines without that separator, such as blank ones, are
                // skipped.
                foreach (var columns in File.ReadAllLines(_hashFileInfo.FullName, new UTF8Encoding(false)).Select(line => line.Split(new[] { " *" }, 2, StringSplitOptions.None)).Where(columns => columns.Length == 2))
                {
                    var expectedHash = columns[0];
                    var file = new FileInfo(Path.Combine(_localDirectoryInfo.FullName, columns[1]));

                    if (!file.Exists)
                    {
                        Log.Error("Die folgende Datei fehlt: " + file);
                        return true;
                    }

                    // Progress is the share of Size reached halfway through the current file: Size
                    // 1000, 400 bytes already checked and a 200-byte file give (400 + 100) / 1000
                    // = 0.5. A Size of 0 reports a fixed 0.5 instead of dividing by zero.
                    var progress = _localPackage.Size == 0 ? 0.5 : (byteTotal + file.Length * 0.5) / _localPackage.Size;
                    using (receiver.StatusUpdate("Prüfe " + file.Name, progress))
                    {
                        try
                        {
                            using (var inputStream = file.OpenRead())
                            {
                                // SHA-1 yields 20 bytes, written as 40 uppercase hex digits.
                                var actualHash = new StringBuilder(40);
                                using (var sha = new SHA1Managed())
                                {
                                    foreach (var hashByte in sha.ComputeHash(inputStream))
                                    {
                                        actualHash.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:X2}", hashByte);
                                    }
                                }

                                // The comparison ignores case, so lower-case hashes in hash.sha1
                                // match as well.
                                if (!actualHash.ToString().Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                                {
                                    Log.Error("Die Prüfsumme für " + file + " ist falsch. Erwartet: " + expectedHash + " - Berechnet: " + actualHash);
                                    return true;
                                }
                            }
                        }
                        catch (IOException ex)
                        {
                            Log.Error("Fehler beim Lesen von " + file + ": " + ex);
                            return true;
                        }
                    }
                    // A file's bytes are added only after its check passes, and they feed the next
                    // progress value.
                    byteTotal += file.Length;

                    Log.Debug("Die Datei existiert und die Prüfsumme stimmt: " + file);
                }
            }
            catch (IOException ex)
            {
                // This catch covers reading hash.sha1 itself, since read errors on listed files
                // are caught inside the loop.
                Log.Error("Fehler beim Lesen der Hash-Datei " + _hashFileInfo + ": " + ex);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The version text appears only in the failure message. Install and Uninstall show the
        /// destination version, while Update shows source to destination.
        /// </summary>
        internal TaskResult Install(IStatusUpdateReceiver receiver, bool isSilent, bool isUnattended)
        {
            return Run(receiver, "Install", $"{Signature.DestinationVersion}", isSilent, isUnattended);
        }

        internal TaskResult Update(IStatusUpdateReceiver receiver, bool isSilent, bool isUnattended)
        {
            return Run(receiver, "Update", $"{Signature.SourceVersion} auf {Signature.DestinationVersion}", isSilent, isUnattended);
        }

        internal TaskResult Uninstall(IStatusUpdateReceiver receiver, bool isSilent, bool isUnattended)
        {
            return Run(receiver, "Uninstall", $"{Signature.DestinationVersion}", isSilent, isUnattended);
        }

        /// <summary>
        /// The installer gets Backup and --BackupPath="&lt;path&gt;". A trailing backslash is
        /// doubled so that, under the usual Windows argument rules, the closing quote is not read
        /// as escaped: C:\Data\ becomes --BackupPath="C:\Data\\".
        /// </summary>
        internal TaskResult Backup(IStatusUpdateReceiver receiver, string backupPath, bool isSilent, bool isUnattended)
        {
            var arguments = new List<string> { "Backup" };
            arguments.Add("--BackupPath=\"" + backupPath + (backupPath.EndsWith("\\", StringComparison.Ordinal) ? "\\" : "") + "\"");
            return Run(receiver, "Backup", $"{Signature.DestinationVersion}", isSilent, isUnattended, arguments);
        }

        /// <summary>
        /// Uses the same argument shape as Backup, with Restore as the first argument.
        /// </summary>
        internal TaskResult Restore(IStatusUpdateReceiver receiver, string backupPath, bool isSilent, bool isUnattended)
        {
            var arguments = new List<string> { "Restore" };
            arguments.Add("--BackupPath=\"" + backupPath + (backupPath.EndsWith("\\", StringComparison.Ordinal) ? "\\" : "") + "\"");
            return Run(receiver, "Restore", $"{Signature.DestinationVersion}", isSilent, isUnattended, arguments);
        }

        /// <summary>
        /// Starts the installer from the local package directory with the method name as the only
        /// argument, or with the list that Backup or Restore supplies. A nonzero result from
        /// Execution.RunIn becomes an error, and the status message stays open for the whole run.
        /// </summary>
        private TaskResult Run(IStatusUpdateReceiver receiver, string methodName, string versionText, bool isSilent, bool isUnattended, IList<string> arguments = null)
        {
            var location = GetType().Name + "(" + Locality + ":" + Signature + ")." + methodName + "(): ";

            using (receiver.StatusUpdate(GetStatusMessage(methodName)))
            {
                // A list passed by the caller is appended to directly.
                var args = arguments ?? new List<string> { methodName };
                
                // Only one switch is passed, and when both flags are set --Silent wins.
                if (isSilent | isUnattended)
                    args.Add(isSilent ? "--Silent" : "--Unattended");

                var result = Execution.RunIn(null, _installerFileInfo.FullName, args.ToArray());

                if (result != 0)
                    return TaskResult.Error(location + "Fehler bei der Ausführung.", $"{GetFailMessage(methodName)} {Caption} ({versionText})");

                return TaskResult.Ok();
            }
        }

        /// <summary>
        /// Maps the method names used by Run to status texts, with a fallback text for any other
        /// name.
        /// </summary>
        private string GetStatusMessage(string methodName)
        {
            switch (methodName)
            {
                case "Install": return "Führe Installation durch";
                case "Update": return "Führe Aktualisierung durch";
                case "Uninstall": return "Führe Deinstallation durch";
                case "Backup": return "Führe Datensicherung durch";
                case "Restore": return "Führe Datenwiederherstellung durch";
                default: return "fehler - nicht implementiert";
            }
        }

        /// <summary>
        /// Text that Run places before caption and version in its error. For example, an Update
        /// from 1.0 to 2.0 gives "&lt;fail text&gt; &lt;caption&gt; (1.0 auf 2.0)".
        /// </summary>
        private string GetFailMessage(string methodName)
        {
            switch (methodName)
            {
                case "Install": return "Fehler bei der Installation von";
                case "Update": return "Fehler bei der Aktualisierung von";
                case "Uninstall": return "Fehler bei der Deinstallation von";
                case "Backup": return "Fehler bei der Datensicherung von";
                case "Restore": return "Fehler bei der Datenwiederherstellung von";
                default: return "fehler - nicht implementiert";
            }
        }
    }
}
