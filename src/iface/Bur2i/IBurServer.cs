/*
 * Holds one process-wide IBurServer in a static slot. RegisterServer overwrites it, and Connect
 * returns the last server registered, or null before any registration.
 */
namespace Ixvera.IFace.Bur2i
{
    public interface IBurServer
    {
        IServerSession RegisterClient(string clientName);
    }

    public interface IServerSession
    {
        IBackupManagement RegisterBackupManagement();
        void UnregisterClient();
    }

    public static class BurServerConnector
    {
        private static IBurServer _mServer;

        public static void RegisterServer(IBurServer server) { _mServer = server; }

        public static IBurServer Connect() { return _mServer; }
    }
}
