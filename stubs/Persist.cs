// Stand-in for the controller's Persist service (configuration store): serves resources and attributes of one XML store file.
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Ixvera.Proglibs.Dus;

namespace Ixvera.ctlrsvc.Persist.Types
{
    public enum RemProductFamilyEnum
    {
        UnknownFamily,
        WideFormatFamily,
        ProductionFamily,
        OfficeFamily
    }
}

namespace Ixvera.IFace.Persisti
{
    public interface IPersist
    {
        IServerSession RegisterClient(string clientName);
    }

    public interface IServerSession
    {
        IResource GetRoot();
        IResource GetResourceByPath(string path, out bool found);
        void CreateBackupFile(string filename, IServerOperationMonitor monitor);
        void UnregisterClient();
    }

    public interface IResource
    {
        IResource GetChildResource(int id);
        IResource GetChildResourceByPath(string path, out bool found);
        bool HasAttribute(int id);
        int GetIntAttribute(int id);
        string GetStringAttribute(int id);
        bool GetBooleanAttribute(int id);
        void SetStringAttribute(int id, string value);
        void SetBooleanAttribute(int id, bool value);
    }

    public interface IServerOperationMonitor
    {
        void BackupCreated(bool success);
    }

    public static class PersistConnector
    {
        private static IPersist _mServer;

        public static void RegisterServer(IPersist server) { _mServer = server; }

        public static IPersist Connect() { return _mServer; }
    }

    public class PersistServer : IPersist, IServerSession
    {
        private readonly string _mStorePath;
        private XDocument _mStore;

        public PersistServer(string storePath)
        {
            _mStorePath = storePath;
        }

        public IServerSession RegisterClient(string clientName)
        {
            Dus.Trace2("Persist client: " + clientName + " store: " + _mStorePath);
            if (_mStore == null)
            {
                using (var store = File.OpenRead(_mStorePath))
                {
                    _mStore = XDocument.Load(store);
                }
            }
            return this;
        }

        public IResource GetRoot()
        {
            return new Resource(this, _mStore.Root);
        }

        public IResource GetResourceByPath(string path, out bool found)
        {
            return GetRoot().GetChildResourceByPath(path, out found);
        }

        public void CreateBackupFile(string filename, IServerOperationMonitor monitor)
        {
            var success = Save(filename);
            monitor.BackupCreated(success);
        }

        public void UnregisterClient()
        {
            Dus.Trace2("Persist client unregistered");
        }

        private bool Save(string filename)
        {
            try
            {
                lock (_mStore)
                {
                    _mStore.Save(filename);
                }
                return true;
            }
            catch (System.Exception e)
            {
                Dus.Fatal("Persist store not written to " + filename + ": " + e.Message);
                return false;
            }
        }

        private class Resource : IResource
        {
            private readonly PersistServer _mServer;
            private readonly XElement _mElement;

            public Resource(PersistServer server, XElement element)
            {
                _mServer = server;
                _mElement = element;
            }

            public IResource GetChildResource(int id)
            {
                return new Resource(_mServer, Find("RES_", id));
            }

            public IResource GetChildResourceByPath(string path, out bool found)
            {
                var element = _mElement.XPathSelectElement(path);
                found = element != null;
                return found ? new Resource(_mServer, element) : null;
            }

            public bool HasAttribute(int id) { return Find("ATTR_", id) != null; }

            public int GetIntAttribute(int id) { return int.Parse(Find("ATTR_", id).Value); }

            public string GetStringAttribute(int id) { return Find("ATTR_", id).Value; }

            public bool GetBooleanAttribute(int id) { return bool.Parse(Find("ATTR_", id).Value); }

            public void SetBooleanAttribute(int id, bool value) { SetStringAttribute(id, value.ToString()); }

            public void SetStringAttribute(int id, string value)
            {
                lock (_mServer._mStore)
                {
                    Find("ATTR_", id).Value = value;
                }
                _mServer.Save(_mServer._mStorePath);
            }

            private XElement Find(string kind, int id)
            {
                return _mElement.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith(kind) && (int)e.Attribute("id") == id);
            }
        }
    }
}
