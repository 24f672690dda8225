/*
 * Shared value types for the backup/restore interface: enums that callers pass in, result codes
 * returned directly or through monitors, a version record and the per-backup identification set.
 * The enums set no explicit values, so each member's number is its position from zero. The first
 * member of every result enum is its success value, so default(...) of any of them means success.
 */
namespace Ixvera.IFace.Bur2i
{
    public enum ConfidentialInfo
    {
        NoInfo,
        AllowedInfo,
        WithInfo
    }

    public enum RestoreType
    {
        RestoreType_Normal,
        RestoreType_Clone,
        RestoreType_Hansiplast
    }

    public enum CreateResult
    {
        ISCREATE_OK,
        ISCREATE_FAILED
    }

    public enum RestoreResult
    {
        IS_RESTORE_OK,
        IS_RESTORE_BACKUP_NOT_FOUND,
        IS_RESTORE_INVALID_BACKUP,
        IS_RESTORE_OTHER_FAMILY_TYPE,
        IS_RESTORE_NEWER_VERSION,
        IS_RESTORE_OTHER_SYSTEM
    }

    public enum PropertiesResult
    {
        BUP_PROPERTIES_OK,
        BUP_PROPERTIES_NOT_FOUND,
        BUP_PROPERTIES_INVALID_BACKUP
    }

    public enum ImportResult
    {
        IMPORT_OK,
        IMPORT_NOT_FOUND,
        IMPORT_INVALID_BACKUP,
        IMPORT_ALREADY_EXISTS,
        IMPORT_CANT_COPY_IMPORTFILE,
        IMPORT_EXCEPTION
    }

    public enum ExportResult
    {
        EXPORT_OK,
        EXPORT_FILENAME_ALREADY_EXISTS,
        EXPORT_PATH_NOT_FOUND,
        EXPORT_FILE_NOT_FOUND,
        EXPORT_CANT_COPY_EXPORTFILE,
        EXPORT_EXCEPTION
    }

    /// <summary>
    /// As a record struct, two versions are equal exactly when all four fields match.
    /// </summary>
    public record struct SwVersion(int Version, int Release, int Level, int Patch);

    /// <summary>
    /// With public fields and no constructor, the strings start null and both versions start with
    /// every field zero until a caller fills them.
    /// </summary>
    public class IdentificationSet
    {
        public string Serialnumber;
        public Ixvera.IFace.Datetime.DateTime TimeStamp;
        public string SystemType;
        public string ConfigType;
        public SwVersion SystemSwVersion;
        public SwVersion ControllerSwVersion;
        public string Remark;
        public bool ContainsConfidentialInformation;
        public string Hostname;
        public string BackupFilename;
    }
}
