/*
 * Connects to the system-config server as client "BurCs" and caches the controller configuration
 * in OnConnect; the version and serial-number getters read that cached object. Besides asserting,
 * both getters fall back to zeros or "0" when no configuration is held.
 */
using Ixvera.IFace.Systemconfig;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    public class BurSystemConfigClient
    {
        private ISystemConfig _mSystemConfigServer;
        private IServerSession _mSystemConfigServerSession;
        private IControllerConfig _mControllerConfig;

        public BurSystemConfigClient()
        {
            Dus.Trace2("Constructor");
        }

        public void OnConnect()
        {
            Dus.Trace2("Register as SystemConfigI client");
            _mSystemConfigServer = SystemConfigConnector.Connect();
            _mSystemConfigServerSession = _mSystemConfigServer.RegisterClient("BurCs");
            _mControllerConfig = _mSystemConfigServerSession.GetControllerConfiguration();
        }

        /// <summary>
        /// _mControllerConfig keeps its reference here, so the getters still reach it after
        /// disconnect.
        /// </summary>
        public void OnDisconnect()
        {
            _mSystemConfigServerSession.UnregisterClient();
            _mSystemConfigServerSession = null;
            _mSystemConfigServer = null;
        }

        public void GetSystemVersion(out int version, out int release, out int level, out int patch)
        {
            Dus.Assert(_mControllerConfig != null, "ControllerConfig cannot be null.");
            // Before OnConnect the assert reports the missing configuration, then all four outputs
            // are set to 0, giving version 0.0.0.0.
            if (_mControllerConfig != null)
            {
                _mControllerConfig.GetVersion(out version, out release, out level, out patch);
            }
            else
            {
                version = 0;
                release = 0;
                level = 0;
                patch = 0;
            }
        }

        public string GetSerialNumber()
        {
            // Stays "0" when no controller configuration is held.
            var result = "0";
            Dus.Assert(_mControllerConfig != null, "ControllerConfig cannot be null.");
            if (_mControllerConfig != null)
            {
                result = _mControllerConfig.GetSerialNumber();
            }
            return result;
        }
    }
}
