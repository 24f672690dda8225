/*
 * Gives the backup/restore service access to settings held by a persist server, and lets it ask
 * that server for a backup file. OnRegister connects, registers a session and caches four child
 * resources of the root; the getters and setters then read or write single attributes on those
 * cached resources or on resources found by path. OnRegister must run before any other member,
 * since every accessor dereferences fields it fills. CreateBackupFile and the BackupCreated
 * callback share an AutoResetEvent and a success flag, which turn the server's asynchronous backup
 * into a blocking call.
 */
using System.Threading;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    public class BurPersistClient : IServerOperationMonitor
    {
        private IPersist _mPersistServer;
        private IServerSession _mPersistServerSession;

        private IResource _mRoot;
        private IResource _mResourceServicesSettings;
        private IResource _mResourceCtlrsvcSettings;
        private IResource _mResourceSystemSettings;
        private IResource _mResourcePrintEngine;

        /// <summary>
        /// Starts unsignaled, so the first WaitOne blocks until the callback sets it; it resets
        /// itself on release, so each backup request waits for its own signal.
        /// </summary>
        private readonly AutoResetEvent _mBackupCreatedEvent;
        /// <summary>
        /// Written by the callback just before the event is set, and read by the waiting thread
        /// only after it wakes.
        /// </summary>
        private bool _mBackupCreatedSuccess;

        public BurPersistClient()
        {
            _mBackupCreatedEvent = new AutoResetEvent(false);
            Dus.Trace2("Constructor");
        }

        public void OnRegister()
        {
            Dus.Trace2("Register as PersistServerI client");
            _mPersistServer = PersistConnector.Connect();
            // The session from this call is the handle for root lookup, path lookups, backup
            // creation and unregistering.
            _mPersistServerSession = _mPersistServer.RegisterClient("BurCs");
            _mRoot = _mPersistServerSession.GetRoot();
            _mResourceServicesSettings = _mRoot.GetChildResource(160);
            _mResourceCtlrsvcSettings = _mRoot.GetChildResource(169);
            _mResourceSystemSettings = _mRoot.GetChildResource(20);
            _mResourcePrintEngine = _mRoot.GetChildResource(19);
        }

        /// <summary>
        /// Clears the cached resources before unregistering the session; called without a prior
        /// OnRegister, the session is null and UnregisterClient throws a NullReferenceException.
        /// </summary>
        public void OnDisconnect()
        {
            _mResourceServicesSettings = null;
            _mResourceCtlrsvcSettings = null;
            _mResourceSystemSettings = null;
            _mResourcePrintEngine = null;
            _mPersistServerSession.UnregisterClient();
            _mPersistServerSession = null;
            _mPersistServer = null;
        }

        public int GetRemVersionNumber()
        {
            // The presence check goes through Dus.Assert, so what happens when the attribute is
            // missing depends on that helper; the read on the next line runs either way if Assert
            // returns.
            Dus.Assert(_mResourceServicesSettings.HasAttribute(937), "ATTR_REM_STRUCTURE_VERSION not found");
            var retVal = _mResourceServicesSettings.GetIntAttribute(937);
            Dus.Trace2("GetRemVersionNumber: " + retVal);
            return retVal;
        }

        public string GetHostName()
        {
            Dus.Assert(_mResourceServicesSettings.HasAttribute(215), "ATTR_PRINTER_NAME not found");
            var retVal = _mResourceServicesSettings.GetStringAttribute(215);
            Dus.Trace2("GetHostName: " + retVal);
            return retVal;
        }

        public void GetSiVersion(out int version, out int release, out int level, out int patch)
        {
            // The path is resolved under the cached services resource, and found reports whether
            // it exists.
            IResource siVersion =
                _mResourceServicesSettings.GetChildResourceByPath("RES_SI_SOFTWARE_INFO", out bool found);
            Dus.Assert(found, "RES_SI_SOFTWARE_INFO not found");
            // The four parts come from separate attributes of the child resource and are returned
            // through out parameters.
            version = siVersion.GetIntAttribute(119);
            release = siVersion.GetIntAttribute(121);
            level = siVersion.GetIntAttribute(448);
            patch = siVersion.GetIntAttribute(120);
            Dus.Trace2("GetSiVersion: " + version + " : " + release + " : " + level + " : " + patch);
        }

        public string GetFamilyType()
        {
            // The stored integer is cast to the enum; ToString yields the member name, or the bare
            // number if no member has that value.
            var retVal = (RemProductFamilyEnum) _mResourceSystemSettings.GetIntAttribute(406);
            Dus.Trace2("GetFamilyType: " + retVal);
            return retVal.ToString();
        }

        public bool GetHasConfidentialInfoInBackup()
        {
            var retVal = _mResourceSystemSettings.GetBooleanAttribute(1256);
            Dus.Trace2("GetHasConfidentialInfoInBackup: " + retVal);
            return retVal;
        }

        public void SetHasConfidentialInfoInBackup(bool hasConfidentialInfoInBackup)
        {
            Dus.Trace2("SetHasConfidentialInfoInBackup: " + hasConfidentialInfoInBackup);
            _mResourceSystemSettings.SetBooleanAttribute(1256, hasConfidentialInfoInBackup);
        }

        public int GetSystemMarkNumber()
        {
            Dus.Assert(_mResourceServicesSettings.HasAttribute(1257), "ATTR_SYSTEM_MARK_NUMBER not found");
            var retVal = _mResourceServicesSettings.GetIntAttribute(1257);
            Dus.Trace2("GetSystemMarkNumber: " + retVal);
            return retVal;
        }

        public string GetLastRestoreDate()
        {
            Dus.Assert(_mResourceSystemSettings.HasAttribute(1258), "ATTR_LAST_BACKUP_RESTORE_DATE not found");
            var retVal = _mResourceSystemSettings.GetStringAttribute(1258);
            Dus.Trace2("GetLastRestoreDate: " + retVal);
            return retVal;
        }

        public void SetLastRestoreDate(string date)
        {
            Dus.Trace2("SetLastRestoreDate: " + date);
            _mResourceSystemSettings.SetStringAttribute(1258, date);
        }

        public string GetConfigType()
        {
            // Unlike IsHansiplastEnabled, this lookup starts at the cached controller-service
            // resource rather than at the session.
            IResource resSystemConfig =
                _mResourceCtlrsvcSettings.GetChildResourceByPath("RES_SYSTEMCONFIG", out bool found);
            Dus.Assert(found, "RES_SYSTEMCONFIG not found");
            var retVal = resSystemConfig.GetStringAttribute(429);
            Dus.Trace2("GetConfigType: " + retVal);
            return retVal;
        }

        public string GetAccountingLogDirectory()
        {
            // Walks two levels, first RES_AA and then RES_ACCOUNTING_SETTINGS under it, checking
            // each step with Dus.Assert before going on.
            IResource resAa = _mResourceCtlrsvcSettings.GetChildResourceByPath("RES_AA", out bool found1);
            Dus.Assert(found1, "RES_AA not found");
            IResource resAccountingSettings = resAa.GetChildResourceByPath("RES_ACCOUNTING_SETTINGS", out bool found2);
            Dus.Assert(found2, "RES_ACCOUNTING_SETTINGS not found");
            return resAccountingSettings.GetStringAttribute(251);
        }

        /// <summary>
        /// Blocks the calling thread until the server reports back through BackupCreated and
        /// returns the success flag it passed. WaitOne has no timeout, so the call waits for as
        /// long as the callback takes. If the callback fires before WaitOne is reached, the event
        /// stays signaled and the wait returns at once.
        /// </summary>
        public bool CreateBackupFile(string filename)
        {
            Dus.Trace2("createBackupFile: " + filename);
            // Passes this object as the monitor, which is how the server finds the BackupCreated
            // callback for this request.
            _mPersistServerSession.CreateBackupFile(filename, this);
            Dus.Trace2("Before  WaitOne");
            _mBackupCreatedEvent.WaitOne();
            Dus.Trace2("WaitOne seen");
            return _mBackupCreatedSuccess;
        }

        /// <summary>
        /// Only writes a trace line.
        /// </summary>
        public void ForcedFlush()
        {
            Dus.Trace2("forcedFlush");
        }

        public bool IsHansiplastEnabled()
        {
            Dus.Trace2("IsHansiplastEnabled ");
            bool result;
            IResource resSystemConfig =
                _mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_SYSTEMCONFIG", out bool found);
            Dus.Assert(found, "RES_SYSTEMCONFIG not found");
            result = resSystemConfig.GetBooleanAttribute(687);
            Dus.Trace2("IsHansiplastEnabled: " + result);
            return result;
        }


        public bool IsRestoreHansiBackupAllowed()
        {
            bool result = true;
            Dus.Trace2("IsRestoreHansiBackupAllowed ");
            IResource resSysConfig =
                _mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_SYSTEMCONFIG", out bool found);
            Dus.Assert(found, "RES_SYSTEMCONFIG not found");
            result = resSysConfig.GetBooleanAttribute(1174);
            Dus.Trace2("IsRestoreHansiBackupAllowed: " + result);
            return result;
        }

        /// <summary>
        /// Implemented explicitly, so it can only be called through the IServerOperationMonitor
        /// interface, as the persist server does after a backup.
        /// </summary>
        void IServerOperationMonitor.BackupCreated(bool success)
        {
            Dus.Trace2("BackupCreated: " + success);
            // The flag is stored before Set so the thread woken in CreateBackupFile reads this
            // call's result.
            _mBackupCreatedSuccess = success;
            _mBackupCreatedEvent.Set();
        }
    }
}
