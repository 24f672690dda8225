// Stand-in for the controller's SystemConfig service: answers the version and serial number that the host gives it.
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Systemconfig
{
    public interface ISystemConfig
    {
        IServerSession RegisterClient(string clientName);
    }

    public interface IServerSession
    {
        IControllerConfig GetControllerConfiguration();
        void UnregisterClient();
    }

    public interface IControllerConfig
    {
        void GetVersion(out int version, out int release, out int level, out int patch);
        string GetSerialNumber();
    }

    public static class SystemConfigConnector
    {
        private static ISystemConfig _mServer;

        public static void RegisterServer(ISystemConfig server) { _mServer = server; }

        public static ISystemConfig Connect() { return _mServer; }
    }

    public class SystemConfigServer : ISystemConfig, IServerSession, IControllerConfig
    {
        public int Version { get; set; }
        public int Release { get; set; }
        public int Level { get; set; }
        public int Patch { get; set; }
        public string SerialNumber { get; set; }

        public IServerSession RegisterClient(string clientName)
        {
            Dus.Trace2("SystemConfig client: " + clientName);
            return this;
        }

        public IControllerConfig GetControllerConfiguration() { return this; }

        public void UnregisterClient() { Dus.Trace2("SystemConfig client unregistered"); }

        public void GetVersion(out int version, out int release, out int level, out int patch)
        {
            version = Version;
            release = Release;
            level = Level;
            patch = Patch;
        }

        public string GetSerialNumber() { return SerialNumber; }
    }
}
