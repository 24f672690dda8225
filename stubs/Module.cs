// Stand-in for the controller's Pri2 module framework: runs a module's phases in order and checks each is confirmed.
using System;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Pri2
{
    public abstract class Module
    {
        private string _mConfirmed;

        protected abstract void Init();
        protected abstract void InfraRegister();
        protected abstract void Register();
        protected abstract void Connect();
        protected abstract void Prepare();
        protected abstract void Start();
        protected abstract void Stop();
        protected abstract void Disconnect();
        protected abstract void Terminate();

        protected void ConfirmInit() { _mConfirmed = "Init"; }
        protected void ConfirmInfraRegister() { _mConfirmed = "InfraRegister"; }
        protected void ConfirmRegister() { _mConfirmed = "Register"; }
        protected void ConfirmConnect() { _mConfirmed = "Connect"; }
        protected void ConfirmPrepare() { _mConfirmed = "Prepare"; }
        protected void ConfirmStart() { _mConfirmed = "Start"; }
        protected void ConfirmStop() { _mConfirmed = "Stop"; }
        protected void ConfirmDisconnect() { _mConfirmed = "Disconnect"; }
        protected void ConfirmTerminate() { _mConfirmed = "Terminate"; }

        public void Startup()
        {
            RunPhase("Init", Init);
            RunPhase("InfraRegister", InfraRegister);
            RunPhase("Register", Register);
            RunPhase("Connect", Connect);
            RunPhase("Prepare", Prepare);
            RunPhase("Start", Start);
        }

        public void Shutdown()
        {
            RunPhase("Stop", Stop);
            RunPhase("Disconnect", Disconnect);
            RunPhase("Terminate", Terminate);
        }

        private void RunPhase(string phase, Action action)
        {
            _mConfirmed = null;
            Dus.Trace2("Pri2 phase " + phase + ": " + GetType().Name);
            action();
            if (_mConfirmed != phase)
            {
                throw new InvalidOperationException("Pri2 phase " + phase + " of " + GetType().Name + " was not confirmed");
            }
            Dus.Trace2("Pri2 phase " + phase + " confirmed: " + GetType().Name);
        }
    }
}
