/*
 * Serves the backup-restore interface: it owns one active object that it passes to every session
 * and backup-management object it creates, keeps a lock-guarded list of registered client
 * sessions, and holds the persist, system-config and Cos clients behind asserting getters. The
 * persist client is built at Register and the other two at Connect, so the getters' non-null
 * asserts hold only once both phases have run. The constructor also ensures the backupmanagement
 * directory exists and tightens its access rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using Ixvera.IFace.AO;
using Ixvera.IFace.Bur2i;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    public class BurServer : IBurServer
    {
        private IActiveObject _mActiveObject;
        /// <summary>
        /// Every access after construction goes through _mMemberDataLock.
        /// </summary>
        private readonly List<BurServerSession> _mServerSessions;
        private BurPersistClient _mPersistClient;
        private BurSystemConfigClient _mSystemConfigClient;
        private BurCosClient _mCosClient;
        private readonly object _mMemberDataLock = new object();

        public BurServer()
        {
            _mActiveObject = ActiveObjectFactory.CreateActiveObject();
            _mServerSessions = new List<BurServerSession>();
            try
            {
                if (!Directory.Exists("e:/ixvera/repro/backupmanagement"))
                {
                    Dus.Trace2("CreateDirectory: e:\\ixvera\\repro\\backupmanagement");
                    Directory.CreateDirectory("e:/ixvera/repro/backupmanagement");
                }
                var di = new DirectoryInfo("e:/ixvera/repro/backupmanagement/");
                var acl = di.GetAccessControl();
                // Stops the directory inheriting rules from its parent while keeping the currently
                // inherited ones as explicit copies, so the removal below can act on them.
                acl.SetAccessRuleProtection(true, true);
                // Removes the write right granted to the Users group; other rights the group holds
                // are not part of this rule.
                acl.RemoveAccessRule(new FileSystemAccessRule("Users", FileSystemRights.Write, AccessControlType.Allow));
                di.SetAccessControl(acl);
            }
            catch (Exception e)
            {
                // Any failure, such as a missing drive or a refused access change, is only traced,
                // so construction carries on.
                Dus.Trace2("CreateDirectory exception: e:\\ixvera\\repro\\backupmanagement " + e);
            }
        }

        ~BurServer()
        {
        }

        public void OnPri2Init()
        {
        }

        public void OnPri2InfraRegister()
        {
        }

        public void OnPri2Register()
        {
            _mPersistClient = new BurPersistClient();
            _mPersistClient.OnRegister();
        }

        public void OnPri2Connect()
        {
            _mSystemConfigClient = new BurSystemConfigClient();
            _mSystemConfigClient.OnConnect();
            _mCosClient = new BurCosClient();
            _mCosClient.OnConnect();
        }

        public void OnPri2Prepare()
        {
        }

        public void OnPri2Start()
        {
            Dus.Trace2("OnPri2Start");
            // The object is not stored here; it is built with the client name "internal" and the
            // shared active object.
            new BurBackupManagement(this, _mActiveObject, "internal");
        }

        public void OnPri2Stop()
        {
        }

        public void OnPri2Disconnect()
        {
            // Disconnects in the reverse of creation order: Cos, then system config, then persist;
            // the fields keep their references afterwards.
            _mCosClient.OnDisconnect();
            _mSystemConfigClient.OnDisconnect();
            _mPersistClient.OnDisconnect();
        }

        public void OnPri2Terminate()
        {
        }

        public IServerSession RegisterClient(string clientName)
        {
            Dus.Trace2("Register client: " + clientName);
            BurServerSession newSession = null;
            try
            {
                // If this throws, the exception is reported as fatal and the method returns null
                // without adding anything to the list.
                newSession = new BurServerSession(this, _mActiveObject, clientName);
                lock (_mMemberDataLock)
                {
                    _mServerSessions.Add(newSession);
                }
            }
            catch (Exception e)
            {
                Dus.Fatal("Exception: " + e);
            }
            return newSession;
        }

        /// <summary>
        /// Removing a session that is not in the list, such as one unregistered twice, is reported
        /// as fatal rather than ignored.
        /// </summary>
        public void UnregisterClient(BurServerSession serverSession)
        {
            lock (_mMemberDataLock)
            {
                if (_mServerSessions.Contains(serverSession))
                {
                    Dus.Trace2("Removing " + serverSession.GetClientName() + " from server session list.");
                    _mServerSessions.Remove(serverSession);
                }
                else
                {
                    Dus.Fatal("Client " + serverSession.GetClientName() + " wasn't registered!");
                }
            }
        }

        public BurPersistClient GetPersistClient()
        {
            Dus.Assert(_mPersistClient != null, "PersistClient cannot be null.");
            return _mPersistClient;
        }

        public BurSystemConfigClient GetSystemConfigClient()
        {
            Dus.Assert(_mSystemConfigClient != null, "SystemConfigClient cannot be null.");
            return _mSystemConfigClient;
        }

        public BurCosClient GetCosClient()
        {
            Dus.Assert(_mCosClient != null, "CosClient cannot be null.");
            return _mCosClient;
        }
    }
}
