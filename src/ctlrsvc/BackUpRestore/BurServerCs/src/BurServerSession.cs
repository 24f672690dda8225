/*
 * Represents one registered client of the backup-restore server. It keeps the client name, the
 * server and the shared active object, and passes all three to each backup-management object it
 * creates. UnregisterClient hands the session back to the server, which removes it from its list.
 */
using Ixvera.IFace.AO;
using Ixvera.IFace.Bur2i;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    public class BurServerSession : IServerSession
    {
        private readonly IActiveObject _mActiveObject;
        private readonly BurServer _mBurServer;
        private readonly string _mClientName;

        public BurServerSession(BurServer burServer, IActiveObject activeObject, string clientName)
        {
            Dus.Trace2("Constructor");
            _mActiveObject = activeObject;
            _mClientName = clientName;
            _mBurServer = burServer;
        }

        ~BurServerSession()
        {
            Dus.Trace2("Destruct");
        }

        public IBackupManagement RegisterBackupManagement()
        {
            // Each call builds a new object; the session keeps no reference to it.
            return new BurBackupManagement(_mBurServer, _mActiveObject, _mClientName);
        }

        public void UnregisterClient()
        {
            _mBurServer.UnregisterClient(this);
        }

        public string GetClientName()
        {
            return _mClientName;
        }
    }
}
