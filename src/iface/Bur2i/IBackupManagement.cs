/*
 * Declares the backup-management contract and the monitor callbacks that deliver its results. Most
 * operations return void and report their outcome by calling the monitor passed in. Most callbacks
 * hand back the filename or location they concern together with a result code. The count,
 * restorability check, recovery flag, last backup date, confidential-info flag and single
 * factory-default calls return their answer directly instead.
 */
using System.Collections.Generic;

namespace Ixvera.IFace.Bur2i
{
    public interface IBackupManagement
    {
        int GetBackupCount();
        void GetBackupList(IBackupListMonitor resultMonitor);
        RestoreResult BackupRestorable(string backupFilename, RestoreType requestedType);
        void GetBackupProperties(string backupLocation, IBackupPropertiesMonitor resultMonitor);
        void CreateIntermediateBackup(string remark, ConfidentialInfo includeConfidentialInfo, IIntermediateBackupMonitor resultMonitor);
        void CreateBackup(string remark, ConfidentialInfo includeConfidentialInfo, IBackupCreatedMonitor resultMonitor);
        bool IsRecoveryRestoreRequested();
        void RequestRecoveryRestore();
        /// <summary>
        /// Recovery backups report through the same monitor type as ordinary backups, so one
        /// implementation can serve both.
        /// </summary>
        void CreateRecoveryBackup(bool isLimitedSize, IBackupCreatedMonitor resultMonitor);
        void RestoreRecoveryBackup(IRestoreMonitor resultMonitor);
        void RestoreBackup(RestoreType requestedType, string backupFilename, IRestoreMonitor resultMonitor);
        void DeleteInternalBackup(string backupFilename, IBackupDeletedMonitor resultMonitor);
        void ImportBackup(string importFilename, IImportMonitor resultMonitor);
        void ExportBackup(string backupFilename, string exportPath, IExportMonitor resultMonitor);
        /// <summary>
        /// The returned date means something only when backupDateKnown comes back true.
        /// </summary>
        Ixvera.IFace.Datetime.DateTime GetLastBackupDate(out bool backupDateKnown);
        bool GetConfidentialInfoAllowed();
        void SetConfidentialInfoAllowed(bool confidentialInfoAllowed);
        /// <summary>
        /// This returns its result synchronously, while CreateFactoryDefaults reports the same kind
        /// of result through a monitor.
        /// </summary>
        CreateResult CreateFactoryDefault(string remark);
        void CreateFactoryDefaults(IBackupCreatedMonitor resultMonitor);
        void RestoreFactoryDefaults(IRestoreMonitor resultMonitor);
    }

    public interface IBackupListMonitor
    {
        void BackupListCreated(List<IdentificationSet> identificationSetList);
    }

    public interface IBackupPropertiesMonitor
    {
        /// <summary>
        /// Unlike most callbacks, this one carries a list of identification sets next to the result
        /// code rather than a single filename.
        /// </summary>
        void PropertiesCreated(string backupLocation, List<IdentificationSet> identificationSetList, PropertiesResult result);
    }

    /// <summary>
    /// Its signature is the same as IBackupCreatedMonitor, but the two are distinct types, so an
    /// implementation of one cannot be passed where the other is expected.
    /// </summary>
    public interface IIntermediateBackupMonitor
    {
        void BackupCreated(string backupFilename, string remark, CreateResult result);
    }

    public interface IBackupCreatedMonitor
    {
        void BackupCreated(string backupFilename, string remark, CreateResult result);
    }

    public interface IRestoreMonitor
    {
        void BackupRestored(string backupFilename, RestoreResult result);
    }

    public interface IBackupDeletedMonitor
    {
        /// <summary>
        /// Deletion reports plain success or failure as a bool instead of a result enum.
        /// </summary>
        void BackupDeleted(string backupFilename, bool deletionSuccessful);
    }

    public interface IImportMonitor
    {
        void BackupImported(string importFilename, string backupFilename, ImportResult result);
    }

    public interface IExportMonitor
    {
        void BackupExported(string backupFilename, string exportPath, ExportResult result);
    }
}
