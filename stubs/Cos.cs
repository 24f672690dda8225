// Stand-in for the controller's COS service (host name and time zone): keeps both in memory and changes nothing on this machine.
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Cosi
{
    public interface ICos
    {
        IServerSession RegisterClient(string clientName);
    }

    public interface IServerSession
    {
        INetworkSettings GetNetworkSettings();
        IDateTimeSettings GetDateTimeSettings();
        void UnregisterClient();
    }

    public interface INetworkSettings
    {
        void SetHostName(string hostName);
    }

    public interface IDateTimeSettings
    {
        string GetTimeZone();
        void SetTimeZone(string timeZone);
    }

    public static class CosConnector
    {
        private static ICos _mServer;

        public static void RegisterServer(ICos server) { _mServer = server; }

        public static ICos Connect() { return _mServer; }
    }

    public class CosServer : ICos, IServerSession, INetworkSettings, IDateTimeSettings
    {
        public string HostName { get; private set; }
        public string TimeZone { get; private set; }

        public IServerSession RegisterClient(string clientName)
        {
            Dus.Trace2("Cos client: " + clientName);
            return this;
        }

        public INetworkSettings GetNetworkSettings() { return this; }

        public IDateTimeSettings GetDateTimeSettings() { return this; }

        public void UnregisterClient() { Dus.Trace2("Cos client unregistered"); }

        public void SetHostName(string hostName) { HostName = hostName; }

        public string GetTimeZone() { return TimeZone; }

        public void SetTimeZone(string timeZone) { TimeZone = timeZone; }
    }
}
