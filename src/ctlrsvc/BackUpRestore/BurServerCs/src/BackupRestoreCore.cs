/*
 * Writes backups as zip archives of a data folder with an Identification.json entry, reads them
 * back, checks whether one may be restored on the running system, and stages a restore that takes
 * effect only later. ICreateBackup writes the archive. IGetBackupProperties, IBackupRestorable and
 * IPrepareRestoreBackup read it back through ReadIdentification, which gives null for any archive
 * it cannot read. Restoring takes two calls. IPrepareRestoreBackup writes an edited Config.xml
 * into restoreDir and extracts the accounting files; IFinishRestoreBackupBeforeRestart later
 * copies that Config.xml over the store under OCEROOT/bin and deletes restoreDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using System.Xml.XPath;
using Ixvera.IFace.Bur2i;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    public interface IBackupRestoreCore
    {
        CreateResult ICreateBackup(string backupDestinationPath, string backupName, bool isLimitedSizeBackup,
                                   bool hasConfidentialInfoInBackup, string backupDataPath, string accountingLogDirectory,
                                   string hostname, IdentificationSet identificationSet, int systemMarkNumber, int remVersionNumber);
        PropertiesResult IGetBackupProperties(string backupLocation, string tmpDir, List<IdentificationSet> identificationSetList);
        RestoreResult IBackupRestorable(string backupFilename, RestoreType requestedType, int remVersionNumber, int systemMarkNumber,
                                        string familyType, string serialNumber, string hostName, string tmpDir);
        /// <summary>
        /// IS_RESTORE_OK from this call means a restore is staged in restoreDir; it changes nothing
        /// live until IFinishRestoreBackupBeforeRestart copies it.
        /// </summary>
        RestoreResult IPrepareRestoreBackup(string restoreDir, string backupFilename, RestoreType requestedType,
                                            string accountingLogDirectory, int systemMarkNumber);
        bool IActivateHansiPlastRecovery();
        void IFinishRestoreBackupBeforeRestart(string restoreDir);
    }

    public class BackupRestoreCore : IBackupRestoreCore
    {
        /// <summary>
        /// The zip entry that marks an archive as a backup; ReadIdentification turns down any zip
        /// without it.
        /// </summary>
        private const string IdentificationEntry = "Identification.json";
        /// <summary>
        /// Entry-name prefix that ICreateBackup writes and IPrepareRestoreBackup matches with
        /// StartsWith, so both must use the same text, trailing slash included.
        /// </summary>
        private const string AccountingFolder = "accounting/";
        /// <summary>
        /// IncludeFields makes public fields of the serialized types be written and read, not only
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions _mJsonOptions = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Content of Identification.json: the caller's IdentificationSet plus the two numbers that
        /// IBackupRestorable compares with the running system.
        /// </summary>
        private class Identification
        {
            public IdentificationSet Set { get; set; }
            /// <summary>
            /// These JSON names decide how the numbers are stored; a backup written under other
            /// names reads back as 0 here, because unmatched JSON properties are skipped.
            /// </summary>
            [JsonPropertyName("SystemVersionNumber")]
            public int SystemMarkNumber { get; set; }
            [JsonPropertyName("SystemMarkNumber")]
            public int RemVersionNumber { get; set; }
        }

        CreateResult IBackupRestoreCore.ICreateBackup(string backupDestinationPath, string backupName, bool isLimitedSizeBackup,
                                                      bool hasConfidentialInfoInBackup, string backupDataPath, string accountingLogDirectory,
                                                      string hostname, IdentificationSet identificationSet, int systemMarkNumber, int remVersionNumber)
        {
            try
            {
                // Creates the folder and any missing parents; an existing folder is left as it is.
                Directory.CreateDirectory(backupDestinationPath);
                if (string.IsNullOrEmpty(backupName))
                {
                    // For example, host printer-a gives "printer-a_" followed by the 17 UTC digits
                    // (milliseconds included) and ".zip".
                    backupName = hostname + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".zip";
                }
                var backupFilename = backupDestinationPath + "/" + backupName;
                Dus.Trace2("ICreateBackup: " + backupFilename);
                // ZipArchiveMode.Create opens the file as new and throws if it exists, so an older
                // backup of the same name is removed first.
                BurHelper.FileDelete(backupFilename);
                using (var zip = ZipFile.Open(backupFilename, ZipArchiveMode.Create))
                {
                    // Only files directly in backupDataPath go in, each under its bare name;
                    // subfolders are not included.
                    foreach (var file in Directory.GetFiles(backupDataPath))
                    {
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                    // Accounting logs go in only for a full backup that may hold confidential
                    // info; a missing folder is not an error.
                    if (!isLimitedSizeBackup && hasConfidentialInfoInBackup && Directory.Exists(accountingLogDirectory))
                    {
                        foreach (var file in Directory.GetFiles(accountingLogDirectory))
                        {
                            zip.CreateEntryFromFile(file, AccountingFolder + Path.GetFileName(file));
                        }
                    }
                    var identification = new Identification
                    {
                        Set = identificationSet, SystemMarkNumber = systemMarkNumber, RemVersionNumber = remVersionNumber
                    };
                    // The archive is complete only when the outer using disposes it, so a failure
                    // up to then ends in ISCREATE_FAILED.
                    using (var stream = zip.CreateEntry(IdentificationEntry).Open())
                    {
                        JsonSerializer.Serialize(stream, identification, _mJsonOptions);
                    }
                }
                return CreateResult.ISCREATE_OK;
            }
            catch (Exception e)
            {
                // Every exception, from creating the folder to writing the archive, is traced and
                // turned into ISCREATE_FAILED instead of being thrown.
                Dus.Trace2("ICreateBackup exception: " + e);
                return CreateResult.ISCREATE_FAILED;
            }
        }

        /// <summary>
        /// A folder gives every readable *.zip directly in it, and a file gives its one set. The
        /// sets are appended to the caller's list, which is not cleared first.
        /// </summary>
        PropertiesResult IBackupRestoreCore.IGetBackupProperties(string backupLocation, string tmpDir, List<IdentificationSet> identificationSetList)
        {
            Dus.Trace2("IGetBackupProperties: " + backupLocation);
            if (Directory.Exists(backupLocation))
            {
                foreach (var file in Directory.GetFiles(backupLocation, "*.zip"))
                {
                    // Unreadable zips are skipped, so a folder of only invalid files still gives
                    // BUP_PROPERTIES_OK with nothing added.
                    var identification = ReadIdentification(file);
                    if (identification != null)
                    {
                        identificationSetList.Add(identification.Set);
                    }
                }
                // The count covers the whole list, including any sets it held before this call.
                Dus.Trace2("IGetBackupProperties: " + identificationSetList.Count + " backups read in " + backupLocation);
                return PropertiesResult.BUP_PROPERTIES_OK;
            }
            if (!File.Exists(backupLocation))
            {
                return PropertiesResult.BUP_PROPERTIES_NOT_FOUND;
            }
            var backup = ReadIdentification(backupLocation);
            if (backup == null)
            {
                return PropertiesResult.BUP_PROPERTIES_INVALID_BACKUP;
            }
            identificationSetList.Add(backup.Set);
            return PropertiesResult.BUP_PROPERTIES_OK;
        }

        /// <summary>
        /// The first failing check decides: unreadable backup, then family type, then version, then
        /// serial number. For example, a backup of another family that is also newer gives
        /// IS_RESTORE_OTHER_FAMILY_TYPE.
        /// </summary>
        RestoreResult IBackupRestoreCore.IBackupRestorable(string backupFilename, RestoreType requestedType, int remVersionNumber, int systemMarkNumber,
                                                           string familyType, string serialNumber, string hostName, string tmpDir)
        {
            var result = ReadBackup(backupFilename, out var identification);
            if (result != RestoreResult.IS_RESTORE_OK)
            {
                return result;
            }
            if (identification.Set.SystemType != familyType)
            {
                return RestoreResult.IS_RESTORE_OTHER_FAMILY_TYPE;
            }
            // Either stored number above the running one fails the check; equal or lower passes. A
            // stored mark number of 12 against a running 11 gives IS_RESTORE_NEWER_VERSION even if
            // the other number matches.
            if (identification.SystemMarkNumber > systemMarkNumber || identification.RemVersionNumber > remVersionNumber)
            {
                return RestoreResult.IS_RESTORE_NEWER_VERSION;
            }
            // A clone restore skips the serial number; every other type needs it to match exactly.
            if (requestedType != RestoreType.RestoreType_Clone && identification.Set.Serialnumber != serialNumber)
            {
                return RestoreResult.IS_RESTORE_OTHER_SYSTEM;
            }
            return RestoreResult.IS_RESTORE_OK;
        }

        RestoreResult IBackupRestoreCore.IPrepareRestoreBackup(string restoreDir, string backupFilename, RestoreType requestedType,
                                                               string accountingLogDirectory, int systemMarkNumber)
        {
            var result = ReadBackup(backupFilename, out _);
            if (result != RestoreResult.IS_RESTORE_OK)
            {
                return result;
            }
            using (var zip = ZipFile.OpenRead(backupFilename))
            {
                // This is checked before CleanDirectory, so a backup without Backup.xml leaves an
                // earlier prepared restore in restoreDir as it was.
                var configEntry = zip.GetEntry(BurHelper.GetConfigXmlNameInBackup());
                if (configEntry == null)
                {
                    return RestoreResult.IS_RESTORE_INVALID_BACKUP;
                }
                // Removes whatever an earlier preparation left, so restoreDir holds only this
                // backup's result.
                BurHelper.CleanDirectory(restoreDir);
                XDocument config;
                using (var stream = configEntry.Open())
                {
                    config = XDocument.Load(stream);
                }
                // The prepared config takes the running system's mark number in place of the one
                // stored in the backup.
                config.XPathSelectElement("RES_ROOT/RES_SERVICES_SETTINGS/ATTR_SYSTEM_MARK_NUMBER").Value = systemMarkNumber.ToString();
                config.Save(restoreDir + "/" + BurHelper.GetConfigXmlName());
                // Accounting entries are written flat into accountingLogDirectory under their last
                // name segment, overwriting existing files; no other entry is extracted here.
                foreach (var entry in zip.Entries)
                {
                    if (entry.FullName.StartsWith(AccountingFolder))
                    {
                        Directory.CreateDirectory(accountingLogDirectory);
                        entry.ExtractToFile(accountingLogDirectory + "/" + entry.Name, true);
                    }
                }
            }
            Dus.Trace2("IPrepareRestoreBackup: " + backupFilename + " prepared in " + restoreDir);
            return RestoreResult.IS_RESTORE_OK;
        }

        /// <summary>
        /// Returns false when there is no recovery backup. Otherwise it copies the backup to
        /// hansiplast/restore under the OCEROOT folder, overwriting an earlier copy. Copy errors
        /// are not caught here.
        /// </summary>
        bool IBackupRestoreCore.IActivateHansiPlastRecovery()
        {
            var recoveryBackup = Paths.hansiplast + "/backup.zip";
            if (!File.Exists(recoveryBackup))
            {
                Dus.Trace2("IActivateHansiPlastRecovery: no " + recoveryBackup);
                return false;
            }
            var restorePath = BurHelper.GetOceroot() + "/hansiplast/restore";
            Directory.CreateDirectory(restorePath);
            File.Copy(recoveryBackup, restorePath + "/backup.zip", true);
            return true;
        }

        /// <summary>
        /// Applies a restore staged by IPrepareRestoreBackup; with nothing staged it only traces
        /// and returns.
        /// </summary>
        void IBackupRestoreCore.IFinishRestoreBackupBeforeRestart(string restoreDir)
        {
            var preparedConfig = restoreDir + "/" + BurHelper.GetConfigXmlName();
            if (!File.Exists(preparedConfig))
            {
                Dus.Trace2("IFinishRestoreBackupBeforeRestart: no restore prepared in " + restoreDir);
                return;
            }
            var persistStore = BurHelper.GetOceroot() + "/bin/" + BurHelper.GetConfigXmlName();
            Dus.Trace2("IFinishRestoreBackupBeforeRestart: " + preparedConfig + " becomes " + persistStore);
            // The copy comes before the delete, so if copying throws, the staged restore is still
            // there for another attempt.
            File.Copy(preparedConfig, persistStore, true);
            Directory.Delete(restoreDir, true);
        }

        /// <summary>
        /// First check shared by the restore methods: a missing file gives
        /// IS_RESTORE_BACKUP_NOT_FOUND and an unreadable one gives IS_RESTORE_INVALID_BACKUP, with
        /// identification null in both cases.
        /// </summary>
        private static RestoreResult ReadBackup(string backupFilename, out Identification identification)
        {
            identification = null;
            if (!File.Exists(backupFilename))
            {
                return RestoreResult.IS_RESTORE_BACKUP_NOT_FOUND;
            }
            identification = ReadIdentification(backupFilename);
            return identification == null ? RestoreResult.IS_RESTORE_INVALID_BACKUP : RestoreResult.IS_RESTORE_OK;
        }

        /// <summary>
        /// Every failure gives null. That covers a file that is not a zip, a zip without
        /// Identification.json (GetEntry gives null and Open then throws) and JSON that yields no
        /// object.
        /// </summary>
        private static Identification ReadIdentification(string backupFilename)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(backupFilename))
                using (var stream = zip.GetEntry(IdentificationEntry).Open())
                {
                    var identification = JsonSerializer.Deserialize<Identification>(stream, _mJsonOptions);
                    // The set records the path it was read from, so listed sets carry the current
                    // location even after the file was copied or moved.
                    identification.Set.BackupFilename = backupFilename;
                    return identification;
                }
            }
            catch (Exception e)
            {
                Dus.Trace2("Not a readable backup: " + backupFilename + " " + e.Message);
                return null;
            }
        }
    }
}
