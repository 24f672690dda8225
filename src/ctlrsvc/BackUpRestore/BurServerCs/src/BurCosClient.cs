/*
 * Wraps one session with the Cos server, used to read and change host name and time zone settings.
 * OnConnect connects and registers under the name "BurCs", every setter and getter goes through
 * that session, and OnDisconnect unregisters it and drops both references.
 */
using Ixvera.IFace.Cosi;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    public class BurCosClient
    {
        private ICos _mCosServer;
        private IServerSession _mCosServerSession;

        public BurCosClient()
        {
            Dus.Trace2("Constructor");
        }

        public void OnConnect()
        {
            Dus.Trace2("Register as CosI client");
            _mCosServer = CosConnector.Connect();
            _mCosServerSession = _mCosServer.RegisterClient("BurCs");
        }

        /// <summary>
        /// After this runs, the setter and getter calls dereference a null session until OnConnect
        /// runs again.
        /// </summary>
        public void OnDisconnect()
        {
            _mCosServerSession.UnregisterClient();
            _mCosServerSession = null;
            _mCosServer = null;
        }

        public void SetHostname(string hostName)
        {
            Dus.Trace2("");
            _mCosServerSession.GetNetworkSettings().SetHostName(hostName);
        }

        public string GetTimeZone()
        {
            Dus.Trace2("");
            return _mCosServerSession.GetDateTimeSettings().GetTimeZone();
        }

        public void SetTimeZone(string timeZone)
        {
            Dus.Trace2("");
            _mCosServerSession.GetDateTimeSettings().SetTimeZone(timeZone);
            Dus.Trace2("ready");
        }
    }
}
