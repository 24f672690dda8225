// Stand-in for the controller's active object: one background thread that runs the scheduled actions in order.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.AO
{
    public interface IActiveObject
    {
        bool IsScheduled { get; }
        void Schedule(Action action);
    }

    public static class ActiveObjectFactory
    {
        public static IActiveObject CreateActiveObject()
        {
            return new ActiveObject();
        }

        private class ActiveObject : IActiveObject
        {
            private readonly BlockingCollection<Action> _mActions = new BlockingCollection<Action>();
            private readonly Thread _mThread;

            public ActiveObject()
            {
                _mThread = new Thread(Run) { IsBackground = true };
                _mThread.Start();
            }

            public bool IsScheduled
            {
                get { return Thread.CurrentThread == _mThread; }
            }

            public void Schedule(Action action)
            {
                _mActions.Add(action);
            }

            private void Run()
            {
                foreach (var action in _mActions.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Dus.Fatal("Scheduled action failed: " + e);
                    }
                }
            }
        }
    }
}
