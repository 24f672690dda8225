// The start: does the controller's module framework's part for BurModule, with the stand-ins of stubs/ as the other services.
using System;
using System.IO;
using Ixvera.IFace.Cosi;
using Ixvera.IFace.Persisti;
using Ixvera.IFace.Systemconfig;

namespace Ixvera.Ctlrsvc.Bur.Host
{
    public static class BurHost
    {
        /// <summary>
        /// This is a drive-letter path. On a Unix host it is relative, so it resolves against the
        /// current directory that Setup sets.
        /// </summary>
        private const string XsltprocLink = "c:/ixvera/repro/bin/x64/libxslt.xsltproc.exe";

        public static BurModule Setup(string rootFolder)
        {
            Directory.CreateDirectory(rootFolder);
            // The drive-letter paths used below are relative on a Unix host, so they end up under
            // rootFolder only because this call comes first.
            Directory.SetCurrentDirectory(rootFolder);
            Directory.CreateDirectory(Paths.hansiplast);
            Directory.CreateDirectory(Path.GetDirectoryName(XsltprocLink));
            // The link is made only when nothing exists at that path, so a second run against the
            // same root does not throw on an existing file.
            if (!File.Exists(XsltprocLink))
            {
                File.CreateSymbolicLink(XsltprocLink, "/usr/bin/xsltproc");
            }
            var persistStore = BurHelper.GetOceroot() + "/bin/" + BurHelper.GetConfigXmlName();
            // The persist/Config.xml shipped beside the app seeds the store only on the first run;
            // an existing store is kept as it is.
            if (!File.Exists(persistStore))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(persistStore));
                File.Copy(Path.Combine(AppContext.BaseDirectory, "persist", "Config.xml"), persistStore);
            }
            PersistConnector.RegisterServer(new PersistServer(persistStore));
            SystemConfigConnector.RegisterServer(new SystemConfigServer { Version = 5, Release = 1, Level = 0, Patch = 2, SerialNumber = "SN-1001" });
            CosConnector.RegisterServer(new CosServer());
            return new BurModule();
        }

        public static void Main(string[] args)
        {
            // Without an argument, the current directory becomes the root.
            var module = Setup(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
            module.Startup();
            Console.WriteLine("BurHost: BurModule started; Enter or the end of input stops it");
            // ReadLine returns on Enter, or null at the end of input, and either way the module is
            // then shut down.
            Console.ReadLine();
            module.Shutdown();
        }
    }
}
