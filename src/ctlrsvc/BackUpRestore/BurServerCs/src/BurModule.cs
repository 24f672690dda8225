/*
 * Adapts the host module lifecycle to the backup-restore server: each phase override forwards to
 * the matching OnPri2 method of one BurServer and then confirms the phase to the base Module. Init
 * does not use that server; it has a BackupRestoreCore finish a staged restore from the
 * restoredata directory before confirming. The server is created and registered with the Bur2i
 * connector only in InfraRegister, so the later phase overrides rely on that phase having run
 * first.
 */
using Ixvera.IFace.Pri2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    public class BurModule : Module
    {
        /// <summary>
        /// Null until InfraRegister creates it.
        /// </summary>
        private BurServer _mBurServer;

        public BurModule()
        {
            Dus.Trace2("construct BurModule");
        }

        protected override void Init()
        {
            Dus.Trace2("Init BurModule");
            ((IBackupRestoreCore)new BackupRestoreCore()).IFinishRestoreBackupBeforeRestart("e:/ixvera/repro/backupmanagement/restoredata");
            base.ConfirmInit();
        }

        protected override void InfraRegister()
        {
            // The server is registered with the connector before its own infra-register hook runs.
            _mBurServer = new BurServer();
            Dus.Trace2("Register the BurServer");
            Ixvera.IFace.Bur2i.BurServerConnector.RegisterServer(_mBurServer);
            _mBurServer.OnPri2InfraRegister();
            base.ConfirmInfraRegister();
        }

        protected override void Register()
        {
            _mBurServer.OnPri2Register();
            base.ConfirmRegister();
        }

        protected override void Connect()
        {
            _mBurServer.OnPri2Connect();
            base.ConfirmConnect();
        }

        protected override void Prepare()
        {
            _mBurServer.OnPri2Prepare();
            base.ConfirmPrepare();
        }

        protected override void Start()
        {
            _mBurServer.OnPri2Start();
            base.ConfirmStart();
        }

        protected override void Stop()
        {
            _mBurServer.OnPri2Stop();
            base.ConfirmStop();
        }

        protected override void Disconnect()
        {
            _mBurServer.OnPri2Disconnect();
            base.ConfirmDisconnect();
        }

        protected override void Terminate()
        {
            _mBurServer.OnPri2Terminate();
            base.ConfirmTerminate();
        }
    }
}
