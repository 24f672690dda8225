/*
 * Integration tests of the backup service. Each test runs BurModule in its own temporary root and
 * calls IBackupManagement requests, most of which answer through a monitor callback rather than a
 * return value. Call gives a request an Answer and waits for the object[] of that callback's
 * arguments; the tests index those arrays in the callback's argument order. Persist edits
 * attributes of the stub store by resource and attribute id. Restart stops and starts the module,
 * so start-up work sees those edits and any prepared restore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Ixvera.Ctlrsvc.Bur.Host;
using Ixvera.IFace.Bur2i;
using Ixvera.IFace.Cosi;
using Ixvera.IFace.Persisti;
using Ixvera.IFace.Systemconfig;
using Xunit;

// The tests share the connectors, the once-only start work and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.Ctlrsvc.Bur.Tests
{
    // Each test starts BurModule as examples/BurHost does, in a new folder, and works through a client session.
    public class BurJobTests : IDisposable
    {
        /// <summary>
        /// Read as raw text by one test; it is the same path that IFinishRestoreBackupBeforeRestart
        /// writes when OCEROOT is unset.
        /// </summary>
        private const string PersistStore = "c:/ixvera/repro/bin/Config.xml";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own root, which
        /// Dispose deletes.
        /// </summary>
        private readonly string _mRoot = Path.Combine(Path.GetTempPath(), "bur-test-" + Guid.NewGuid());
        private BurModule _mModule;
        private Ixvera.IFace.Bur2i.IServerSession _mSession;
        private IBackupManagement _mBur;

        public BurJobTests()
        {
            Start();
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(_mRoot, true);
        }

        private void Stop()
        {
            // The client session is closed before the module shuts down, the reverse of the order
            // in which Start opens them.
            _mSession.UnregisterClient();
            _mModule.Shutdown();
        }

        private void Start()
        {
            // a new start of the service process does its once-only start work again
            typeof(BurBackupManagement).GetField("mOnlyOnce", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            _mModule = BurHost.Setup(_mRoot);
            _mModule.Startup();
            _mSession = BurServerConnector.Connect().RegisterClient("tests");
            _mBur = _mSession.RegisterBackupManagement();
        }

        /// <summary>
        /// Used where start-up work must run again on changed data, such as a cleared attribute or
        /// a prepared restore.
        /// </summary>
        private void Restart()
        {
            Stop();
            Start();
        }

        [Fact]
        public void StartTakesLastBackupDateFromNewestBackupOfThisHost()
        {
            var backup = CreateBackup("r1");
            // Attribute 1258 of resource 20 is cleared, so the value seen after the restart must
            // come from the backup itself and equal its TimeStamp.
            Persist(20).SetStringAttribute(1258, "");
            Restart();
            Assert.Equal(backup.TimeStamp, _mBur.GetLastBackupDate(out bool known));
            Assert.True(known);

            // Once attribute 215 of resource 160 is printer-b, the printer-a backup no longer
            // counts, so after the restart the date is unknown.
            Persist(160).SetStringAttribute(215, "printer-b");
            Persist(20).SetStringAttribute(1258, "");
            Restart();
            _mBur.GetLastBackupDate(out known);
            Assert.False(known);
        }

        [Fact]
        public void ClientSessionRegistersAndUnregisters()
        {
            // A second session on the same server gets its own management interface; in a fresh
            // root it counts zero backups.
            var session = BurServerConnector.Connect().RegisterClient("second");
            Assert.Equal(0, session.RegisterBackupManagement().GetBackupCount());
            session.UnregisterClient();
        }

        [Fact]
        public void CreateBackupWritesZipWithoutConfidentialInfo()
        {
            // answer[2] is the CreateResult, the third argument of BackupCreated after filename
            // and remark.
            var answer = Call(a => _mBur.CreateBackup("r1", ConfidentialInfo.NoInfo, a));
            Assert.Equal(CreateResult.ISCREATE_OK, answer[2]);
            var backup = Directory.GetFiles(Paths.backupmanagement).Single();
            Assert.StartsWith("printer-a_", Path.GetFileName(backup));
            // With NoInfo, Backup.xml keeps ordinary settings such as ATTR_PRINTER_NAME but drops
            // ATTR_ADMIN_PASSWORD.
            Assert.Contains("ATTR_PRINTER_NAME", EntryText(backup, "Backup.xml"));
            Assert.DoesNotContain("ATTR_ADMIN_PASSWORD", EntryText(backup, "Backup.xml"));
        }

        [Fact]
        public void GetBackupCountCountsManagementBackups()
        {
            Assert.Equal(0, _mBur.GetBackupCount());
            CreateBackup("r1");
            Assert.Equal(1, _mBur.GetBackupCount());
        }

        [Fact]
        public void GetBackupListListsBackupsWithTheirIdentification()
        {
            CreateBackup("r1");
            var backup = List().Single();
            Assert.Equal(("r1", "printer-a", "SN-1001", "WideFormatFamily", "810F"),
                         (backup.Remark, backup.Hostname, backup.Serialnumber, backup.SystemType, backup.ConfigType));
            Assert.Equal(new SwVersion(4, 2, 1, 0), backup.ControllerSwVersion);
            Assert.Equal(new SwVersion(5, 1, 0, 2), backup.SystemSwVersion);
            // ReadIdentification sets BackupFilename to the path it read, so the path must name an
            // existing file.
            Assert.True(File.Exists(backup.BackupFilename));
        }

        [Fact]
        public void GetBackupPropertiesReadsFolderOrFile()
        {
            var backup = CreateBackup("r1");
            // text.zip is not a zip archive and lies in the working folder, not the management
            // folder. The folder read therefore still gives one set, while reading the file alone
            // gives BUP_PROPERTIES_INVALID_BACKUP.
            File.WriteAllText("text.zip", "no backup");
            var folder = Call(a => _mBur.GetBackupProperties(Paths.backupmanagement, a));
            Assert.Equal(PropertiesResult.BUP_PROPERTIES_OK, folder[2]);
            // folder[1] is the list argument of PropertiesCreated.
            Assert.Single((List<IdentificationSet>)folder[1]);
            var file = Call(a => _mBur.GetBackupProperties(backup.BackupFilename, a));
            Assert.Equal(PropertiesResult.BUP_PROPERTIES_OK, file[2]);
            Assert.Equal("r1", ((List<IdentificationSet>)file[1]).Single().Remark);
            Assert.Equal(PropertiesResult.BUP_PROPERTIES_INVALID_BACKUP, Call(a => _mBur.GetBackupProperties("text.zip", a))[2]);
            Assert.Equal(PropertiesResult.BUP_PROPERTIES_NOT_FOUND, Call(a => _mBur.GetBackupProperties("none.zip", a))[2]);
        }

        /// <summary>
        /// Only WithInfo keeps the admin password and the accounting logs. AllowedInfo also needs
        /// the allowed flag, which is false in a fresh store.
        /// </summary>
        [Theory]
        [InlineData(ConfidentialInfo.NoInfo, false)]
        [InlineData(ConfidentialInfo.AllowedInfo, false)]
        [InlineData(ConfidentialInfo.WithInfo, true)]
        public void CreateIntermediateBackupKeepsConfidentialInfoOnlyWhenAsked(ConfidentialInfo info, bool kept)
        {
            // The folder is created so that ICreateBackup's Directory.Exists check passes and only
            // the info level decides whether accounting/jobs.log is added.
            Directory.CreateDirectory("e:/ixvera/accounting");
            File.WriteAllText("e:/ixvera/accounting/jobs.log", "job 1");
            var answer = Call(a => _mBur.CreateIntermediateBackup("r1", info, a));
            Assert.Equal(CreateResult.ISCREATE_OK, answer[2]);
            var backup = (string)answer[0];
            Assert.Equal(kept, EntryText(backup, "Backup.xml").Contains("ATTR_ADMIN_PASSWORD"));
            // EntryText gives null for a missing entry, so this checks whether the accounting
            // entry is present.
            Assert.Equal(kept, EntryText(backup, "accounting/jobs.log") != null);
            Assert.Equal(0, _mBur.GetBackupCount());
        }

        [Fact]
        public void BackupRestorableChecksBackupFamilyVersionAndSystem()
        {
            var backup = CreateBackup("r1").BackupFilename;
            File.WriteAllText("text.zip", "no backup");
            Assert.Equal(RestoreResult.IS_RESTORE_OK, _mBur.BackupRestorable(backup, RestoreType.RestoreType_Normal));
            Assert.Equal(RestoreResult.IS_RESTORE_BACKUP_NOT_FOUND, _mBur.BackupRestorable("none.zip", RestoreType.RestoreType_Normal));
            Assert.Equal(RestoreResult.IS_RESTORE_INVALID_BACKUP, _mBur.BackupRestorable("text.zip", RestoreType.RestoreType_Normal));

            ((SystemConfigServer)SystemConfigConnector.Connect()).SerialNumber = "SN-2002";
            // With another serial number a normal restore is refused but a clone passes, because
            // the serial number is compared only for non-clone restores.
            Assert.Equal(RestoreResult.IS_RESTORE_OTHER_SYSTEM, _mBur.BackupRestorable(backup, RestoreType.RestoreType_Normal));
            Assert.Equal(RestoreResult.IS_RESTORE_OK, _mBur.BackupRestorable(backup, RestoreType.RestoreType_Clone));

            // The remaining checks use RestoreType_Clone so that the serial number set above does
            // not decide the result.
            Persist(160).SetStringAttribute(937, "11");
            Assert.Equal(RestoreResult.IS_RESTORE_NEWER_VERSION, _mBur.BackupRestorable(backup, RestoreType.RestoreType_Clone));
            // Setting 937 back to 12 and raising 1257 to 2 still gives IS_RESTORE_NEWER_VERSION,
            // because either stored number above the running one is enough.
            Persist(160).SetStringAttribute(937, "12");
            Persist(160).SetStringAttribute(1257, "2");
            Assert.Equal(RestoreResult.IS_RESTORE_NEWER_VERSION, _mBur.BackupRestorable(backup, RestoreType.RestoreType_Clone));

            // 1257 is still 2, so the version check would fail too; IS_RESTORE_OTHER_FAMILY_TYPE
            // wins because the family type is checked first.
            Persist(20).SetStringAttribute(406, "2");
            Assert.Equal(RestoreResult.IS_RESTORE_OTHER_FAMILY_TYPE, _mBur.BackupRestorable(backup, RestoreType.RestoreType_Clone));
        }

        [Fact]
        public void RestoreBackupPreparesDataSetsCosAndReplacesStoreAtNextStart()
        {
            var backup = CreateBackup("r1").BackupFilename;
            var cos = (CosServer)CosConnector.Connect();
            Persist(160).SetStringAttribute(215, "printer-b");
            Persist(160).SetStringAttribute(1257, "4");

            // answer[1] is the RestoreResult of BackupRestored. A clone restore leaves the stub
            // Cos host name and time zone unset; a normal restore takes them from the backup.
            Assert.Equal(RestoreResult.IS_RESTORE_OK, Call(a => _mBur.RestoreBackup(RestoreType.RestoreType_Clone, backup, a))[1]);
            Assert.Equal((null, null), (cos.HostName, cos.TimeZone));
            Assert.Equal(RestoreResult.IS_RESTORE_OK, Call(a => _mBur.RestoreBackup(RestoreType.RestoreType_Normal, backup, a))[1]);
            Assert.Equal(("printer-a", "Europe/Amsterdam"), (cos.HostName, cos.TimeZone));
            Assert.Equal(RestoreResult.IS_RESTORE_BACKUP_NOT_FOUND, Call(a => _mBur.RestoreBackup(RestoreType.RestoreType_Normal, "none.zip", a))[1]);
            // a backup without Backup.xml is refused and leaves the prepared restore as it is
            using (var zip = ZipFile.Open(backup, ZipArchiveMode.Update))
            {
                zip.GetEntry("Backup.xml").Delete();
            }
            // IPrepareRestoreBackup refuses this backup before it cleans restoreDir, so the normal
            // restore prepared above is still the one applied at restart.
            Assert.Equal(RestoreResult.IS_RESTORE_INVALID_BACKUP, Call(a => _mBur.RestoreBackup(RestoreType.RestoreType_Normal, backup, a))[1]);

            // After the restart, attribute 215 holds the backup's printer-a again while 1257 still
            // reads 4. The restoredata folder is gone, matching what
            // IFinishRestoreBackupBeforeRestart does with a prepared restore.
            Restart();
            Assert.Equal("printer-a", Persist(160).GetStringAttribute(215));
            Assert.Equal(4, Persist(160).GetIntAttribute(1257));
            Assert.False(Directory.Exists(Paths.backupmanagement + "/restoredata"));
        }

        [Fact]
        public void DeleteInternalBackupRemovesTheBackup()
        {
            var backup = CreateBackup("r1").BackupFilename;
            // answer[1] is the deleted flag of BackupDeleted.
            Assert.Equal(true, Call(a => _mBur.DeleteInternalBackup(backup, a))[1]);
            Assert.Equal(0, _mBur.GetBackupCount());
        }

        [Fact]
        public void ImportBackupAddsOnlyNewValidBackups()
        {
            // An intermediate backup is not a management backup, so importing it adds a new one;
            // answer[0] is its filename.
            var backup = (string)Call(a => _mBur.CreateIntermediateBackup("r1", ConfidentialInfo.NoInfo, a))[0];
            File.WriteAllText("text.zip", "no backup");
            var imported = Call(a => _mBur.ImportBackup(backup, a));
            Assert.Equal(ImportResult.IMPORT_OK, imported[2]);
            // imported[1] is the filename the import gave the backup, which must appear in the
            // list with the same remark.
            Assert.Equal("r1", List().Single(s => s.BackupFilename == (string)imported[1]).Remark);
            Assert.Equal(ImportResult.IMPORT_ALREADY_EXISTS, Call(a => _mBur.ImportBackup(backup, a))[2]);
            Assert.Equal(ImportResult.IMPORT_INVALID_BACKUP, Call(a => _mBur.ImportBackup("text.zip", a))[2]);
            Assert.Equal(ImportResult.IMPORT_NOT_FOUND, Call(a => _mBur.ImportBackup("none.zip", a))[2]);
            // Only the first import added a backup; the refused imports left the count at one.
            Assert.Equal(1, _mBur.GetBackupCount());
        }

        [Fact]
        public void ExportBackupCopiesTheBackupToANewFile()
        {
            var backup = CreateBackup("r1").BackupFilename;
            Assert.Equal(ExportResult.EXPORT_OK, Call(a => _mBur.ExportBackup(backup, "e:/export.zip", a))[2]);
            Assert.Equal(File.ReadAllBytes(backup), File.ReadAllBytes("e:/export.zip"));
            // An existing target is refused rather than overwritten.
            Assert.Equal(ExportResult.EXPORT_FILENAME_ALREADY_EXISTS, Call(a => _mBur.ExportBackup(backup, "e:/export.zip", a))[2]);
            Assert.Equal(ExportResult.EXPORT_PATH_NOT_FOUND, Call(a => _mBur.ExportBackup(backup, "none/export.zip", a))[2]);
            Assert.Equal(ExportResult.EXPORT_FILE_NOT_FOUND, Call(a => _mBur.ExportBackup("none.zip", "e:/other.zip", a))[2]);
        }

        [Fact]
        public void GetLastBackupDateIsSetByCreateBackup()
        {
            _mBur.GetLastBackupDate(out bool known);
            Assert.False(known);
            CreateBackup("r1");
            var date = _mBur.GetLastBackupDate(out known);
            Assert.True(known);
            var now = DateTime.UtcNow;
            // The date holds whole seconds. A backup made at 30.7 s reads as 30 s, so now minus it
            // is at least 0.7 s and falls inside the one-minute range.
            Assert.InRange(now - new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second), TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void ConfidentialInfoAllowedIsKeptInThePersistStore()
        {
            Assert.False(_mBur.GetConfidentialInfoAllowed());
            _mBur.SetConfidentialInfoAllowed(true);
            Assert.True(_mBur.GetConfidentialInfoAllowed());
            // Checks the saved file, not only the getter. bool.ToString writes "True", and the
            // stub store saves its file after each set.
            Assert.Contains("id=\"1256\">True<", File.ReadAllText(PersistStore));
            var answer = Call(a => _mBur.CreateIntermediateBackup("r1", ConfidentialInfo.AllowedInfo, a));
            Assert.Contains("ATTR_ADMIN_PASSWORD", EntryText((string)answer[0], "Backup.xml"));
        }

        [Fact]
        public void CreateRecoveryBackupWritesFullAndLimitedBackups()
        {
            Assert.Equal(CreateResult.ISCREATE_OK, Call(a => _mBur.CreateRecoveryBackup(false, a))[2]);
            Assert.Contains("ATTR_ADMIN_PASSWORD", EntryText("e:/hansiplast/backup.zip", "Backup.xml"));
            var limited = Call(a => _mBur.CreateRecoveryBackup(true, a));
            Assert.Equal(CreateResult.ISCREATE_OK, limited[2]);
            // limited[0] is the filename from BackupCreated: a limited recovery backup goes to
            // beagle.zip, not backup.zip.
            Assert.Equal("e:/hansiplast/beagle.zip", limited[0]);
            Assert.DoesNotContain("ATTR_ADMIN_PASSWORD", EntryText("e:/hansiplast/beagle.zip", "Backup.xml"));
        }

        [Fact]
        public void RequestRecoveryRestoreNeedsARecoveryBackup()
        {
            // Without a recovery backup the request is not kept. List() waits for a monitor
            // answer, and the stub active object runs its scheduled actions one at a time in
            // order. So any work the request scheduled there has finished before the check.
            _mBur.RequestRecoveryRestore();
            List();
            Assert.False(_mBur.IsRecoveryRestoreRequested());
            Call(a => _mBur.CreateRecoveryBackup(false, a));
            _mBur.RequestRecoveryRestore();
            List();
            Assert.True(_mBur.IsRecoveryRestoreRequested());
        }

        [Fact]
        public void RestoreRecoveryBackupRestoresAndEndsTheRequest()
        {
            Call(a => _mBur.CreateRecoveryBackup(false, a));
            _mBur.RequestRecoveryRestore();
            Assert.Equal(RestoreResult.IS_RESTORE_OK, Call(a => _mBur.RestoreRecoveryBackup(a))[1]);
            // Restoring the recovery backup ends the request, and the Config.xml under restoredata
            // shows that a restore was staged.
            Assert.False(_mBur.IsRecoveryRestoreRequested());
            Assert.True(File.Exists(Paths.backupmanagement + "/restoredata/Config.xml"));
        }

        [Fact]
        public void CreateFactoryDefaultsMakesTheFactoryBackupOnce()
        {
            // Lies under the OCEROOT fallback folder.
            const string factoryBackup = "c:/ixvera/repro/bur/factory/factorySaveset2.zip";
            Assert.Equal(CreateResult.ISCREATE_OK, Call(a => _mBur.CreateFactoryDefaults(a))[2]);
            // A second call with remark "again" still reports ISCREATE_OK; the factory backup is
            // then expected to hold the "factory default" text in its identification.
            Assert.Equal(CreateResult.ISCREATE_OK, _mBur.CreateFactoryDefault("again"));
            Assert.Contains("factory default", EntryText(factoryBackup, "Identification.json"));
            Assert.Contains("ATTR_ADMIN_PASSWORD", EntryText(factoryBackup, "Backup.xml"));
        }

        [Fact]
        public void RestoreFactoryDefaultsRestoresTheFactoryBackup()
        {
            // Before any factory backup exists, the restore answers IS_RESTORE_BACKUP_NOT_FOUND.
            Assert.Equal(RestoreResult.IS_RESTORE_BACKUP_NOT_FOUND, Call(a => _mBur.RestoreFactoryDefaults(a))[1]);
            Call(a => _mBur.CreateFactoryDefaults(a));
            Assert.Equal(RestoreResult.IS_RESTORE_OK, Call(a => _mBur.RestoreFactoryDefaults(a))[1]);
            Assert.True(File.Exists(Paths.backupmanagement + "/restoredata/Config.xml"));
        }

        /// <summary>
        /// Asserts that creation succeeded and returns the listed set with that remark; Single
        /// fails if two backups share the remark.
        /// </summary>
        private IdentificationSet CreateBackup(string remark)
        {
            Assert.Equal(CreateResult.ISCREATE_OK, Call(a => _mBur.CreateBackup(remark, ConfidentialInfo.NoInfo, a))[2]);
            return List().Single(s => s.Remark == remark);
        }

        private List<IdentificationSet> List()
        {
            return (List<IdentificationSet>)Call(a => _mBur.GetBackupList(a))[0];
        }

        /// <summary>
        /// Registers a new stub Persist client on each call and returns the child resource with
        /// that id under the store root.
        /// </summary>
        private static IResource Persist(int resourceId)
        {
            return PersistConnector.Connect().RegisterClient("tests").GetRoot().GetChildResource(resourceId);
        }

        /// <summary>
        /// Gives null for a missing entry, so callers can tell it apart from an empty one.
        /// </summary>
        private static string EntryText(string zipFile, string entryName)
        {
            using (var zip = ZipFile.OpenRead(zipFile))
            {
                var entry = zip.GetEntry(entryName);
                return entry == null ? null : new StreamReader(entry.Open()).ReadToEnd();
            }
        }

        /// <summary>
        /// Waits up to one minute for the monitor's first answer and fails the test with a message
        /// if none comes; later answers are ignored.
        /// </summary>
        private static object[] Call(Action<Answer> call)
        {
            var answer = new Answer();
            call(answer);
            Assert.True(answer.Answers.TryTake(out var result, TimeSpan.FromMinutes(1)), "the monitor got no answer");
            return result;
        }

        /// <summary>
        /// One monitor for every request type. Each callback adds its arguments, in order, as one
        /// object[]; BackupCreated, for example, adds backupFilename, remark and result.
        /// </summary>
        private class Answer : IBackupListMonitor, IBackupPropertiesMonitor, IIntermediateBackupMonitor, IBackupCreatedMonitor,
                               IRestoreMonitor, IBackupDeletedMonitor, IImportMonitor, IExportMonitor
        {
            public readonly BlockingCollection<object[]> Answers = new BlockingCollection<object[]>();

            public void BackupListCreated(List<IdentificationSet> list) { Answers.Add(new object[] { list }); }
            public void PropertiesCreated(string location, List<IdentificationSet> list, PropertiesResult result) { Answers.Add(new object[] { location, list, result }); }
            public void BackupCreated(string backupFilename, string remark, CreateResult result) { Answers.Add(new object[] { backupFilename, remark, result }); }
            public void BackupRestored(string backupFilename, RestoreResult result) { Answers.Add(new object[] { backupFilename, result }); }
            public void BackupDeleted(string backupFilename, bool deleted) { Answers.Add(new object[] { backupFilename, deleted }); }
            public void BackupImported(string importFilename, string backupFilename, ImportResult result) { Answers.Add(new object[] { importFilename, backupFilename, result }); }
            public void BackupExported(string backupFilename, string exportPath, ExportResult result) { Answers.Add(new object[] { backupFilename, exportPath, result }); }
        }
    }
}
