/*
 * Manages backups of the controller configuration for one client: creating, listing, inspecting,
 * restoring, deleting, importing and exporting backup zip files, plus a recovery backup and a
 * factory-default saveset. Most public interface methods only trace and pass their arguments to a
 * private Schedule method. That method runs the work when _mActiveObject.IsScheduled is true;
 * otherwise it hands the active object a closure that calls the same Schedule method again, and
 * results go back through the caller's monitor callback. The work methods build a new
 * BackupRestoreCore per call and read system identity and settings from the persist, system-config
 * and cos clients of the BurServer. Creation goes through DoCreateBackup, which writes and strips
 * the config file before the core packs it, and restores go through RestoreBackupImpl, while the
 * time of the last backup is kept as an epoch-seconds string in the persist client and seeded from
 * existing backups by the first constructed instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixvera.Proglibs.Dus;


namespace Ixvera.Ctlrsvc.Bur
{
   /// <summary>
   /// Implements IBackupManagement for a single client. _mClientName only appears in trace and
   /// event-log text, so several instances differ in their logging, while the static mOnlyOnce is
   /// shared by all of them.
   /// </summary>
   public class BurBackupManagement : Ixvera.IFace.Bur2i.IBackupManagement
   {
      /// <summary>
      /// Scratch directory handed to every IGetBackupProperties call in this class (listing,
      /// properties, import and the startup seeding), so those calls all share it.
      /// </summary>
      private const string mTmpPropertiesDir = Paths.backupmanagement + "/tmpProperties";
      /// <summary>
      /// Fixed location the full recovery backup is copied to after ScheduleCreateRecoveryBackup
      /// succeeds. It is also the path reported to the monitor for non-limited recovery backups,
      /// whatever the result.
      /// </summary>
      private const string mHansiPlastBackupFilePath = "e:/hansiplast/backup.zip";
      private readonly BurServer _mBurServer;
      /// <summary>
      /// Decides whether scheduled work runs at once or is queued as a closure; see
      /// ScheduleGetBackupList for the pattern.
      /// </summary>
      private readonly Ixvera.IFace.AO.IActiveObject _mActiveObject;
      private readonly string _mClientName;
      /// <summary>
      /// Path whose existence IsRecoveryRestoreRequested reports and from which
      /// ScheduleRestoreRecoveryBackup restores. The restore asks for its deletion on success, so a
      /// completed recovery restore clears the request. Built from GetOceroot when the instance is
      /// constructed.
      /// </summary>
      private string mHansiPlastDoRestoreFilePath = BurHelper.GetOceroot() + "/hansiplast/restore/backup.zip";
      
      /// <summary>
      /// Static, so only the first BurBackupManagement constructed runs the seeding in
      /// SetDefaultBackupTime; later instances skip it.
      /// </summary>
      private static bool mOnlyOnce = true;
      
      /// <summary>
      /// The constructor seeds the stored last-backup time on the first instance, which already
      /// calls the persist client, so burServer must be able to supply that client at this point.
      /// </summary>
      public BurBackupManagement(BurServer burServer, Ixvera.IFace.AO.IActiveObject activeObject, string clientName)
      {
         Dus.Trace2("Constructor", Cat.DUS);
         _mBurServer = burServer;
         _mActiveObject = activeObject;
         _mClientName = clientName;
         SetDefaultBackupTime();
      }
      /// <summary>
      /// Counts every file directly in Paths.backupmanagement, of any type, without descending into
      /// subdirectories. If enumeration throws, for example because the directory is missing, the
      /// error is logged and 0 is returned.
      /// </summary>
      public int GetBackupCount()
      {
         int numberFiles = 0;
         Dus.Trace2("GetBackupCount: " + _mClientName, Cat.DUS);

         try
         {
            var files = Directory.GetFiles(Paths.backupmanagement);
            numberFiles = files.Length;
         }
         catch (Exception e)
         {
            Dus.Fatal("GetFiles Exception: " + e, Cat.DUS);
         }

         return numberFiles;
      }

      /// <summary>
      /// The list arrives through resultMonitor.BackupListCreated, possibly after this call has
      /// returned.
      /// </summary>
      public void GetBackupList(Ixvera.IFace.Bur2i.IBackupListMonitor resultMonitor)
      {
         Dus.Trace2("GetBackupList: " + _mClientName, Cat.DUS);
         ScheduleGetBackupList(resultMonitor);
      }

      /// <summary>
      /// Runs synchronously on the caller without going through the active object, and returns the
      /// core's verdict directly.
      /// </summary>
      public Ixvera.IFace.Bur2i.RestoreResult BackupRestorable(string backupFilename, Ixvera.IFace.Bur2i.RestoreType requestedType)
      {
         Dus.Trace2("BackupRestorableImpl: " + backupFilename, Cat.DUS);
         return BackupRestorableImpl(backupFilename, requestedType);
      }

      public void GetBackupProperties(string backupLocation, Ixvera.IFace.Bur2i.IBackupPropertiesMonitor resultMonitor)
      {
         Dus.Trace2("GetBackupProperties: " + backupLocation
         + " " + _mClientName, Cat.DUS);
         ScheduleGetBackupProperties(backupLocation, resultMonitor);
      }
      
      public void CreateIntermediateBackup(string remark, Ixvera.IFace.Bur2i.ConfidentialInfo includeConfidentialInfo, Ixvera.IFace.Bur2i.IIntermediateBackupMonitor resultMonitor)
      {
         Dus.Trace2(string.Format("CreateIntermediateBackup remark: {0} confidential: {1} from {2}", remark, includeConfidentialInfo,_mClientName), Cat.DUS);
         ScheduleCreateIntermediateBackup(remark, includeConfidentialInfo, resultMonitor);
      }

      public void CreateBackup(string remark, Ixvera.IFace.Bur2i.ConfidentialInfo includeConfidentialInfo, Ixvera.IFace.Bur2i.IBackupCreatedMonitor resultMonitor)
      {
         Dus.Trace2(string.Format("CreateIntermediateBackup remark: {0} confidential: {1} from {2}",remark, includeConfidentialInfo, _mClientName), Cat.DUS);
         ScheduleCreateBackup(remark, includeConfidentialInfo, resultMonitor);
      }

      /// <summary>
      /// Only tests that the file at mHansiPlastDoRestoreFilePath exists; its contents are not
      /// examined.
      /// </summary>
      public bool IsRecoveryRestoreRequested()
      {
         Dus.Trace2("IsRecoveryRestoreRequested: " + _mClientName, Cat.DUS);
         bool isRequested = System.IO.File.Exists(mHansiPlastDoRestoreFilePath);
         Dus.Trace2("IsRecoveryRestoreRequested: " + isRequested + " "
                    + _mClientName, Cat.DUS);
         return isRequested;
      }

      /// <summary>
      /// No result is reported to the caller; a failure of IActivateHansiPlastRecovery is only
      /// logged.
      /// </summary>
      public void RequestRecoveryRestore()
      {
         Dus.Trace2("RequestRecoveryRestore: " + _mClientName, Cat.DUS);
         ScheduleRequestRecoveryRestore();
      }
      /// <summary>
      /// isLimitedSize selects the beagle.zip variant without confidential data instead of the full
      /// backup.zip with it; see ScheduleCreateRecoveryBackup.
      /// </summary>
      public void CreateRecoveryBackup(bool isLimitedSize , Ixvera.IFace.Bur2i.IBackupCreatedMonitor resultMonitor)
      {
         Dus.Trace2("CreateRecoveryBackup isLimitedSize: " + isLimitedSize+ " " + _mClientName , Cat.DUS);
         ScheduleCreateRecoveryBackup(isLimitedSize , resultMonitor);
      }

      public void RestoreRecoveryBackup(Ixvera.IFace.Bur2i.IRestoreMonitor resultMonitor)
      {
         Dus.Trace2("RestoreRecoveryBackup: " + _mClientName, Cat.DUS);
         ScheduleRestoreRecoveryBackup(resultMonitor);
      }

      /// <summary>
      /// Tagged as management in the log text. RestoreFactoryDefaults shares the same scheduled
      /// path with a different tag.
      /// </summary>
      public void RestoreBackup(Ixvera.IFace.Bur2i.RestoreType requestedType, string backupFilename, Ixvera.IFace.Bur2i.IRestoreMonitor resultMonitor)
      {
         Dus.Trace2("RestoreBackup:  " + requestedType
         + " " + backupFilename + " " + _mClientName, Cat.DUS);
         ScheduleRestoreBackup(requestedType,backupFilename, BackupTypeForLog.management, resultMonitor);
      }

      /// <summary>
      /// A file that does not exist is reported to the monitor as deleted successfully.
      /// </summary>
      public void DeleteInternalBackup(string backupFilename, Ixvera.IFace.Bur2i.IBackupDeletedMonitor resultMonitor)
      {
         Dus.Trace2("DeleteInternalBackup: " + backupFilename
         + " " + _mClientName, Cat.DUS);
         ScheduleDeleteInternalBackup(backupFilename, resultMonitor);
      }

      /// <summary>
      /// The import result and the final stored name are reported through
      /// resultMonitor.BackupImported; see ImportBackupImpl for the checks.
      /// </summary>
      public void ImportBackup(string importFilename, Ixvera.IFace.Bur2i.IImportMonitor resultMonitor)
      {
         Dus.Trace2("ImportBackup: " + importFilename
         + " " + _mClientName, Cat.DUS);
         ScheduleImportBackup(importFilename, resultMonitor);
      }
      
      /// <summary>
      /// See ExportBackupImpl for the order of checks that decides the ExportResult.
      /// </summary>
      public void ExportBackup(string backupFilename, string exportPath, Ixvera.IFace.Bur2i.IExportMonitor resultMonitor)
      {
         Dus.Trace2("ExportBackup: " + backupFilename
         + " to: " + exportPath + " "
         + _mClientName, Cat.DUS);
         ScheduleExportBackup(backupFilename, exportPath, resultMonitor);
      }

      /// <summary>
      /// Explicit interface implementation, so it is reachable only through an IBackupManagement
      /// reference. When nothing is stored, backupDateKnown is false and every field is zero.
      /// </summary>
      Ixvera.IFace.Datetime.DateTime Ixvera.IFace.Bur2i.IBackupManagement.GetLastBackupDate(out bool backupDateKnown)
      {
         Dus.Trace2("GetLastBackupDate: " + _mClientName, Cat.DUS);
         return GetLastBackupEpochTime(out backupDateKnown);
      }
      
      /// <summary>
      /// Reads the persisted flag that getIncludeConfidentialInfoInBackup also uses for
      /// ConfidentialInfo.AllowedInfo. Setting it therefore changes what AllowedInfo backups
      /// contain.
      /// </summary>
      public bool GetConfidentialInfoAllowed()
      {
         Dus.Trace2("GetConfidentialInfoAllowed: " + _mClientName, Cat.DUS);
         return _mBurServer.GetPersistClient().GetHasConfidentialInfoInBackup();
      }
      
      public void SetConfidentialInfoAllowed(bool confidentialInfoAllowed)
      {
         Dus.Trace2("SetConfidentialInfoAllowed: " + confidentialInfoAllowed.ToString()
         + " " + _mClientName, Cat.DUS);
         _mBurServer.GetPersistClient().SetHasConfidentialInfoInBackup(confidentialInfoAllowed);
      }

      /// <summary>
      /// Synchronous. If factorySaveset2.zip already exists under bur/factory, nothing is created
      /// and ISCREATE_OK is returned, so this method does not overwrite an existing saveset. A new
      /// saveset always includes confidential info and does not touch the stored last-backup time.
      /// </summary>
      public Ixvera.IFace.Bur2i.CreateResult CreateFactoryDefault(string remark)
      {
         var ret = Ixvera.IFace.Bur2i.CreateResult.ISCREATE_OK;
         if (System.IO.File.Exists(BurHelper.GetOceroot() + "/bur/factory/factorySaveset2.zip") == false)
         {
            Dus.Trace2("");
            var backupDestinationPath = BurHelper.GetOceroot() + "/bur/factory";
            const bool confidentialInfo = true;
            ret = DoCreateBackup(backupDestinationPath, "factorySaveset2.zip", remark, confidentialInfo, BackupTypeForLog.factoryDefault);
            Dus.Trace2("CreateFactoryDefault result: " + ret);
         }
         else
         {
            Dus.Trace2("factory defaults file already present");
         }
         return ret;
      }

      /// <summary>
      /// Runs CreateFactoryDefault on the active object with the fixed remark "factory default" and
      /// reports an empty path to the monitor.
      /// </summary>
      public void CreateFactoryDefaults(Ixvera.IFace.Bur2i.IBackupCreatedMonitor resultMonitor)
      {
         Dus.Trace2("CreateFactoryDefaults: " + _mClientName, Cat.DUS);
         ScheduleCreateFactoryDefaults("factory default", resultMonitor);
      }

      /// <summary>
      /// Restores the factory saveset as a normal, non-clone restore. Host name and time zone from
      /// the saveset's config are therefore applied as in RestoreBackupImpl, and the file is kept
      /// afterwards.
      /// </summary>
      public void RestoreFactoryDefaults(Ixvera.IFace.Bur2i.IRestoreMonitor resultMonitor)
      {
         var requestedType = Ixvera.IFace.Bur2i.RestoreType.RestoreType_Normal;
         var backupFilename = BurHelper.GetOceroot() + "/bur/factory/factorySaveset2.zip";
         Dus.Trace2("RestoreFactoryDefaults:  " + requestedType + " " + backupFilename + " " + _mClientName, Cat.DUS);
         ScheduleRestoreBackup(requestedType, backupFilename, BackupTypeForLog.factoryDefault, resultMonitor);
      }
      

            #region local methods

      /// <summary>
      /// Stores the current UTC time as whole seconds since 1970-01-01 through SetLastRestoreDate,
      /// which GetLastBackupEpochTime reads back. For example, 1970-01-02 00:00:00 UTC is stored as
      /// "86400".
      /// </summary>
      private void SetLastBackupEpochTime()
      {
         var epochCorrect = DateTime.UtcNow - new DateTime(1970, 1, 1);

         // The cast to int drops fractional seconds, so 86400.7 seconds is stored as 86400.
         var epochSeconds = ((int)epochCorrect.TotalSeconds);
         var epochSecondsStr = "" + epochSeconds;

        _mBurServer.GetPersistClient().SetLastRestoreDate(epochSecondsStr);
      }

      /// <summary>
      /// Same conversion for a given stamp, whose Kind is ignored, so its fields are taken as UTC.
      /// Timestamps written by FillIdentificationSetWithSystemData come from DateTime.UtcNow.
      /// </summary>
      private void SetLastBackupEpochTime(DateTime dateTimeStamp)
      {
         var epochCorrect = dateTimeStamp - new DateTime(1970, 1, 1);

         var epochSeconds = ((int)epochCorrect.TotalSeconds);
         var epochSecondsStr = "" + epochSeconds;

         _mBurServer.GetPersistClient().SetLastRestoreDate(epochSecondsStr);
      }

      private Ixvera.IFace.Datetime.DateTime GetLastBackupEpochTime(out bool backupDateKnown)
      {
         var burPersistClient = _mBurServer.GetPersistClient();
         var dateTime = new Ixvera.IFace.Datetime.DateTime();
         var epochSecondsStr = burPersistClient.GetLastRestoreDate();
         if (string.IsNullOrEmpty(epochSecondsStr))
         {
            backupDateKnown = false;
            dateTime.Year = 0;
            dateTime.Month = 0;
            dateTime.Day = 0;
            dateTime.Hour = 0;
            dateTime.Minute = 0;
            dateTime.Second = 0;
         }
         else
         {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            var utc = epoch.AddSeconds(System.Convert.ToDouble(epochSecondsStr));
            dateTime.Year = utc.Year;
            dateTime.Month = utc.Month;
            dateTime.Day = utc.Day;
            dateTime.Hour = utc.Hour;
            dateTime.Minute = utc.Minute;
            dateTime.Second = utc.Second;
            backupDateKnown = true;
         }
         return dateTime;
      }



            #region schedule methods

      /// <summary>
      /// Pattern shared by every Schedule method. When IsScheduled is true, the work runs now.
      /// Otherwise a closure that calls this same method with the captured arguments is queued, so
      /// the work only executes on a call where IsScheduled was true.
      /// </summary>
      private void ScheduleGetBackupList(Ixvera.IFace.Bur2i.IBackupListMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleGetBackupList: ");
         if (_mActiveObject.IsScheduled)
         {
            GetBackupListImpl(resultMonitor);
            return;
         }

         Dus.Trace2("Busy re ScheduleGetBackupList: ");
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleGetBackupList(resultMonitor);
                                    });
      }


      private void ScheduleGetBackupProperties(string backupLocation, Ixvera.IFace.Bur2i.IBackupPropertiesMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleGetBackupProperties: " + backupLocation);
         if (_mActiveObject.IsScheduled)
         {
            GetBackupPropertiesImpl(backupLocation, resultMonitor);
            return;
         }

         Dus.Trace2("Busy re ScheduleGetBackupProperties: " + backupLocation);
         _mActiveObject.Schedule(() =>
            {
               ScheduleGetBackupProperties(backupLocation, resultMonitor);
            });
      }

      /// <summary>
      /// Creates a one-off backup in the system temp directory, tagged as service. Unlike
      /// ScheduleCreateBackup, it does not update the stored last-backup time.
      /// </summary>
      private void ScheduleCreateIntermediateBackup(string remark, Ixvera.IFace.Bur2i.ConfidentialInfo includeConfidentialInfo, Ixvera.IFace.Bur2i.IIntermediateBackupMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleCreateIntermediateBackup: " + remark);
         if (_mActiveObject.IsScheduled)
         {
            bool hasConfidentialInfoInBackup = getIncludeConfidentialInfoInBackup(includeConfidentialInfo);

            const bool isLimitedSizeBackup = false;
            // GetTempFileName yields a unique name such as C:\Temp\tmpA1B2.tmp, and its extension
            // is swapped to give C:\Temp\tmpA1B2.zip. The path is then split because
            // DoCreateBackup takes the directory and the file name separately.
            var backupFilePath = Path.ChangeExtension(Path.GetTempFileName(), "zip");
            Dus.Trace2("backupFilePath: " + backupFilePath);
            var path = Path.GetDirectoryName(backupFilePath);
            var backupName = Path.GetFileName(backupFilePath);
            Dus.Trace2("Path: " + path + " backup: " + backupName);
            var result = DoCreateBackup(path, backupName, remark, hasConfidentialInfoInBackup, BackupTypeForLog.service, isLimitedSizeBackup);
            // The full path is reported even when result is not ISCREATE_OK.
            resultMonitor.BackupCreated(backupFilePath, remark, result);
            Dus.Trace2("ScheduleCreateIntermediateBackup ready: " + remark);
            return;
         }

         Dus.Trace2("Busy re ScheduleCreateIntermediateBackup: " + remark);
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleCreateIntermediateBackup(remark, includeConfidentialInfo, resultMonitor);
                                    });
      }

      /// <summary>
      /// Maps the request to a boolean: NoInfo and any unknown value give false, and WithInfo gives
      /// true. AllowedInfo defers to the persisted setting managed by
      /// Get/SetConfidentialInfoAllowed.
      /// </summary>
      private bool getIncludeConfidentialInfoInBackup(Ixvera.IFace.Bur2i.ConfidentialInfo includeConfidentialInfo)
      {
         switch (includeConfidentialInfo)
         {
            case Ixvera.IFace.Bur2i.ConfidentialInfo.NoInfo:
               return false;
            case Ixvera.IFace.Bur2i.ConfidentialInfo.AllowedInfo:
               return _mBurServer.GetPersistClient().GetHasConfidentialInfoInBackup();
            case Ixvera.IFace.Bur2i.ConfidentialInfo.WithInfo:
               return true;
            default:
               return false;
         }
      }

      /// <summary>
      /// Creates a management backup in Paths.backupmanagement with an empty backup name passed to
      /// DoCreateBackup. The monitor receives an empty path.
      /// </summary>
      private void ScheduleCreateBackup(string remark, Ixvera.IFace.Bur2i.ConfidentialInfo includeConfidentialInfo, Ixvera.IFace.Bur2i.IBackupCreatedMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleCreateBackup: " + remark);
         if (_mActiveObject.IsScheduled)
         {
            bool hasConfidentialInfoInBackup = getIncludeConfidentialInfoInBackup(includeConfidentialInfo);
            
            var result = DoCreateManagementBackup(Paths.backupmanagement, "", remark, hasConfidentialInfoInBackup);
            // Only a successful management backup updates the stored last-backup time.
            // Intermediate, recovery and factory backups leave it unchanged.
            if (result == Ixvera.IFace.Bur2i.CreateResult.ISCREATE_OK)
            {
               SetLastBackupEpochTime();
            }

            resultMonitor.BackupCreated("", remark, result);
            Dus.Trace2("ScheduleCreateBackup ready: " + remark);
            return;
         }

         Dus.Trace2("Busy re ScheduleCreateBackup: " + remark);
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleCreateBackup(remark, includeConfidentialInfo, resultMonitor);
                                    });
      }


      /// <summary>
      /// Writes the recovery backup under GetOceroot()/hansiplast and then copies it to a second
      /// location. The limited variant goes to beagle.zip without confidential data, and the full
      /// one to backup.zip with confidential data.
      /// </summary>
      private void ScheduleCreateRecoveryBackup(bool isLimitedSizeBackup ,Ixvera.IFace.Bur2i.IBackupCreatedMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleCreateRecoveryBackup: ");
         if (_mActiveObject.IsScheduled)
         {
            var backupDestinationPath = BurHelper.GetOceroot() + "/hansiplast";

            Dus.Trace2("CreateBackupImpl: HansiRecoveryBackup limitedBackup: " + isLimitedSizeBackup.ToString());
            Ixvera.IFace.Bur2i.CreateResult result;
            if (isLimitedSizeBackup)
            {
               const bool confidentialInfo = false;
               result = DoCreateBackup(backupDestinationPath, "beagle.zip", "HansiRecoveryBackup",
                                                  confidentialInfo, BackupTypeForLog.recovery, isLimitedSizeBackup);
            }
            else
            {
               const bool confidentialInfo = true;
               result = DoCreateBackup(backupDestinationPath, "backup.zip", "HansiRecoveryBackup", confidentialInfo,
                                                  BackupTypeForLog.recovery, isLimitedSizeBackup);
            }


            // Copies are made only after a successful create. A copy failure is logged via
            // Dus.Fatal but does not change the result reported to the monitor.
            if (result == Ixvera.IFace.Bur2i.CreateResult.ISCREATE_OK)
            {
               if (isLimitedSizeBackup == false)
               {
                  try
                  {
                     Dus.Trace2("save HansiRecoveryBackup to: " + Paths.hansiplast + "\\backup.zip");
                     // The true argument overwrites any earlier copy at mHansiPlastBackupFilePath.
                     System.IO.File.Copy(BurHelper.GetOceroot() + "/hansiplast/backup.zip", mHansiPlastBackupFilePath, true);
                  }
                  catch (Exception e)
                  {
                     Dus.Fatal("Copy Exception: " + e, Cat.DUS);
                  }
                  Dus.Trace2("HansiPlast BackupCreated :");
               }
               else
               {
                  // The limited copy goes to Paths.hansiplast, the same path reported to the
                  // monitor below.
                  var targetzip = Paths.hansiplast + "/beagle.zip";
                  try
                  {
                     Dus.Trace2("save BeagleTempBackup to: " + targetzip);
                     System.IO.File.Copy(BurHelper.GetOceroot() + "/hansiplast/beagle.zip", targetzip, true);
                  }
                  catch (Exception e)
                  {
                     Dus.Fatal("Copy Exception: " + e, Cat.DUS);
                  }
                  Dus.Trace2("Beagle BackupCreated :");
               }

            }
            // The reported path is the copy's destination and is chosen by isLimitedSizeBackup
            // alone, whatever the result.
            resultMonitor.BackupCreated(isLimitedSizeBackup ? Paths.hansiplast + "/beagle.zip" : mHansiPlastBackupFilePath, "HansiRecoveryBackup", result);
            Dus.Trace2("ScheduleCreateRecoveryBackup ready ");
            return;
         }

         Dus.Trace2("Busy re ScheduleCreateRecoveryBackup: ");
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleCreateRecoveryBackup(isLimitedSizeBackup , resultMonitor);
                                    });
      }

      /// <summary>
      /// Restores the file at mHansiPlastDoRestoreFilePath with RestoreType_Hansiplast and asks for
      /// its deletion after a successful restore. After that deletion, IsRecoveryRestoreRequested
      /// returns false.
      /// </summary>
      private void ScheduleRestoreRecoveryBackup(Ixvera.IFace.Bur2i.IRestoreMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleRestoreRecoveryBackup: ");
         if (_mActiveObject.IsScheduled)
         {
            const bool DeleteBackupAfterRestore = true;
            RestoreBackupImpl(Ixvera.IFace.Bur2i.RestoreType.RestoreType_Hansiplast, mHansiPlastDoRestoreFilePath,
               BackupTypeForLog.recovery, resultMonitor, DeleteBackupAfterRestore);
            return;
         }

         Dus.Trace2("Busy re ScheduleRestoreRecoveryBackup: ");
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleRestoreRecoveryBackup(resultMonitor);
                                    });
      }

      /// <summary>
      /// Delegates the request to the core's IActivateHansiPlastRecovery; nothing is reported back
      /// to the caller.
      /// </summary>
      private void ScheduleRequestRecoveryRestore()
      {
         Dus.Trace2("ScheduleRequestRecoveryRestore: ");
         if (_mActiveObject.IsScheduled)
         {
            IBackupRestoreCore burRestoreCore = new BackupRestoreCore();
            if (!burRestoreCore.IActivateHansiPlastRecovery())
            {
               Dus.Fatal("Error IActivateHansiPlastRecovery: ", Cat.DUS);
            }
            return;
         }

         Dus.Trace2("Busy re ScheduleRequestRecoveryRestore: ");
         _mActiveObject.Schedule(() =>
                                    ScheduleRequestRecoveryRestore()
         );
      }

      /// <summary>
      /// Runs the synchronous CreateFactoryDefault on the active object and forwards its result,
      /// including the ISCREATE_OK returned when the saveset already exists.
      /// </summary>
      private void ScheduleCreateFactoryDefaults(string remark, Ixvera.IFace.Bur2i.IBackupCreatedMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleCreateFactoryDefaults: " + remark);
         if (_mActiveObject.IsScheduled)
         {
            var result = CreateFactoryDefault(remark);
            resultMonitor.BackupCreated("", remark, result);
            Dus.Trace2("ScheduleCreateFactoryDefaults ready: " + remark);
            return;
         }

         Dus.Trace2("Busy re ScheduleCreateFactoryDefaults: ");
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleCreateFactoryDefaults(remark, resultMonitor);
                                    });
      }

      /// <summary>
      /// Shared by RestoreBackup and RestoreFactoryDefaults; backupType only changes the log text
      /// written by RestoreBackupImpl.
      /// </summary>
      private void ScheduleRestoreBackup(Ixvera.IFace.Bur2i.RestoreType requestedType, string backupFilename, BackupTypeForLog backupType, Ixvera.IFace.Bur2i.IRestoreMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleRestoreBackup: ");
         if (_mActiveObject.IsScheduled)
         {
            RestoreBackupImpl(requestedType, backupFilename, backupType, resultMonitor);
            return;
         }

         Dus.Trace2("Busy re ScheduleRestoreBackup: ");
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleRestoreBackup(requestedType, backupFilename, backupType, resultMonitor);
                                    });
      }

      /// <summary>
      /// Deletion counts as successful when the file is already absent. Only an exception from
      /// File.Delete gives false.
      /// </summary>
      private void ScheduleDeleteInternalBackup( string backupFilename, Ixvera.IFace.Bur2i.IBackupDeletedMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleDeleteInternalBackup: ");
         if (_mActiveObject.IsScheduled)
         {
            var deletionSuccessful = true;
            if (File.Exists(backupFilename))
            {
               try
               {
                  File.Delete(backupFilename);
                  Dus.Trace2(backupFilename + ": Deleted");
               }
               catch (Exception e)
               {
                  Dus.Trace2("Exception: " + e);
                  deletionSuccessful = false;
               }
            }
            resultMonitor.BackupDeleted(backupFilename, deletionSuccessful);
            return;
         }

         Dus.Trace2("Busy re ScheduleDeleteInternalBackup: ");
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleDeleteInternalBackup(backupFilename, resultMonitor);
                                    });
      }

      private void ScheduleImportBackup(string importFilename, Ixvera.IFace.Bur2i.IImportMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleImportBackup: ");
         if (_mActiveObject.IsScheduled)
         {
            ImportBackupImpl(importFilename, resultMonitor);
            return;
         }

         Dus.Trace2("Busy re ScheduleImportBackup: ");
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleImportBackup(importFilename, resultMonitor);
                                    });
      }
      private void ScheduleExportBackup(string backupFilename, string exportPath, Ixvera.IFace.Bur2i.IExportMonitor resultMonitor)
      {
         Dus.Trace2("ScheduleExportBackup: ");
         if (_mActiveObject.IsScheduled)
         {
            ExportBackupImpl(backupFilename, exportPath, resultMonitor);
            return;
         }

         Dus.Trace2("Busy re ScheduleExportBackup: ");
         _mActiveObject.Schedule(() =>
                                    {
                                       ScheduleExportBackup(backupFilename, exportPath, resultMonitor);
                                    });
      }
      #endregion schedule methods

      #region DoCreate/Restore/Import/Export methods

      /// <summary>
      /// Reads the properties of Paths.backupmanagement into a fresh list. The PropertiesResult
      /// returned by the core is not checked, and the monitor gets whatever the list holds.
      /// </summary>
      private void GetBackupListImpl(Ixvera.IFace.Bur2i.IBackupListMonitor resultMonitor)
      {
         Dus.Trace2("GetBackupListImpl: ");
         IBackupRestoreCore burCore = new BackupRestoreCore();
         var identificationSetList = new List<Ixvera.IFace.Bur2i.IdentificationSet>();
         burCore.IGetBackupProperties(Paths.backupmanagement, mTmpPropertiesDir, identificationSetList);
         resultMonitor.BackupListCreated(identificationSetList);
      }

      /// <summary>
      /// Collects this system's family type, serial number, host name, version number and system
      /// mark number, and lets the core compare them with the backup, using tmpRestorable as
      /// scratch space.
      /// </summary>
      private Ixvera.IFace.Bur2i.RestoreResult BackupRestorableImpl(string backupFilename, Ixvera.IFace.Bur2i.RestoreType requestedType)
      {
         var srcSystemConfig = _mBurServer.GetSystemConfigClient();
         var srcPersistClient = _mBurServer.GetPersistClient();
         var familyType = srcPersistClient.GetFamilyType();
         var serialNumber = srcSystemConfig.GetSerialNumber();
         var hostName = srcPersistClient.GetHostName();
         var remVersionNumber = srcPersistClient.GetRemVersionNumber();
         var systemMarkNumber = srcPersistClient.GetSystemMarkNumber();
         IBackupRestoreCore burCore = new BackupRestoreCore();
         var restorableResult = burCore.IBackupRestorable(backupFilename, requestedType, remVersionNumber,systemMarkNumber, familyType,
           serialNumber, hostName, Paths.backupmanagement + "/tmpRestorable");

         return restorableResult;
      }


      /// <summary>
      /// Unlike GetBackupListImpl, passes the core's PropertiesResult to the monitor together with
      /// the list.
      /// </summary>
      private void GetBackupPropertiesImpl(string backupLocation, Ixvera.IFace.Bur2i.IBackupPropertiesMonitor resultMonitor)
      {
         Dus.Trace2("GetBackupPropertiesImpl: " + backupLocation);
         IBackupRestoreCore burCore = new BackupRestoreCore();
         var identificationSetList = new List<Ixvera.IFace.Bur2i.IdentificationSet>();
         var result = burCore.IGetBackupProperties(backupLocation, mTmpPropertiesDir, identificationSetList);
         resultMonitor.PropertiesCreated(backupLocation, identificationSetList, result);
      }

      /// <summary>
      /// Restore sequence: refresh the copy of the live config, let the core prepare the restore
      /// into restoredata, then for non-clone restores apply host name and time zone from the
      /// restored config. The outcome is logged, and the monitor is notified whatever the result.
      /// </summary>
      private void RestoreBackupImpl(Ixvera.IFace.Bur2i.RestoreType requestedType, string backupFilename, BackupTypeForLog backupType,
                                     Ixvera.IFace.Bur2i.IRestoreMonitor resultMonitor, bool DeleteBackupAfterRestore = false)
      {
         Dus.Trace2("RestoreBackupImpl type: " + requestedType + " : " + backupFilename);

         var burCosClient = _mBurServer.GetCosClient();
         var burPersistClient = _mBurServer.GetPersistClient();
         var accountingLogDirectory = burPersistClient.GetAccountingLogDirectory();

         // The previous copy is deleted before CreateBackupFile writes the current configuration,
         // so the copy reflects the state just before this restore.
         var backupOfConfigXml = BurHelper.GetOceroot() + "/bin/" + BurHelper.GetCopyOfConfigXmlName();
         BurHelper.FileDelete(backupOfConfigXml);
         burPersistClient.CreateBackupFile(backupOfConfigXml);

         IBackupRestoreCore burRestoreCore = new BackupRestoreCore();

         var systemMarkNumber = burPersistClient.GetSystemMarkNumber();
         // restoredata is also the directory from which the restored config is read below for host
         // name and time zone.
         var restoreResult = burRestoreCore.IPrepareRestoreBackup(Paths.backupmanagement + "/restoredata",
                                                                  backupFilename, requestedType,
                                                                  accountingLogDirectory, systemMarkNumber);

         // normal restore can change hostname and timezone
         if (restoreResult == Ixvera.IFace.Bur2i.RestoreResult.IS_RESTORE_OK)
         {
            // The backup file is deleted only after a successful restore and only when the caller
            // asked for it, as the recovery restore does.
            if (DeleteBackupAfterRestore)
            {
               BurHelper.FileDelete(backupFilename);
            }

            // Clone restores skip this block, so the current host name and time zone stay. Other
            // types take them from ATTR_PRINTER_NAME and ATTR_TIMEZONE under
            // RES_ROOT/RES_SERVICES_SETTINGS in the restored config.
            if (requestedType != Ixvera.IFace.Bur2i.RestoreType.RestoreType_Clone)
            {
               var restoreConfigFilePath = Paths.backupmanagement + "/restoredata/" + BurHelper.GetConfigXmlName();
               var attributeFound = false;
               var currentHostName = burPersistClient.GetHostName();
               var backupHostName = BurHelper.GetAttributeFromXmlFile(restoreConfigFilePath, "ATTR_PRINTER_NAME",
                                                                      "RES_ROOT/RES_SERVICES_SETTINGS", out attributeFound);
               // A value is applied only when the attribute is present, non-empty and different
               // from the current one. A missing attribute is ignored without a trace, and an
               // empty one with a trace.
               if (attributeFound)
               {
                  if (!string.IsNullOrEmpty(backupHostName))
                  {
                     if (currentHostName != backupHostName)
                     {
                        Dus.Trace2("Set the host name from: " + currentHostName + " to backup value: " + backupHostName);

                        burCosClient.SetHostname(backupHostName);
                     }
                     else
                     {
                        Dus.Trace2("Host name unchanged");
                     }
                  }
                  else
                  {
                     Dus.Trace2("Ignore EMPTY Host name in backup");
                  }
               }

               var currentTimeZone = burCosClient.GetTimeZone();
               var backupTimeZone = BurHelper.GetAttributeFromXmlFile(restoreConfigFilePath, "ATTR_TIMEZONE",
                                                                      "RES_ROOT/RES_SERVICES_SETTINGS", out attributeFound);
               if (attributeFound)
               {
                  if (!string.IsNullOrEmpty(backupTimeZone))
                  {
                     if (currentTimeZone != backupTimeZone)
                     {
                        Dus.Trace2("Set the timezone from: " + currentTimeZone + " to backup value: " + backupTimeZone);
                        burCosClient.SetTimeZone(backupTimeZone);
                     }
                     else
                     {
                        Dus.Trace2("Timezone unchanged");
                     }
                  }
                  else
                  {
                     Dus.Trace2("Ignore EMPTY TimeZone in backup");
                  }
               }
            }
         }

         // Success goes to the event log and failure to an SDS message that names the result. Both
         // texts include the BackupTypeForLog member name.
         if (restoreResult == Ixvera.IFace.Bur2i.RestoreResult.IS_RESTORE_OK)
         {
            Dus.SDSEventLog(string.Format("A {0} backup was restored successfully by client: {1}", backupType, _mClientName), Dus.SDSEvent.logREL1);
         }
         else
         {
            Dus.SDSMessage(string.Format("Error restoring {0} backup: {1}", backupType, restoreResult.ToString()), Dus.SDSMsg.BUR_TEXT_RESTORE_FAILED);
         }
         Dus.Trace2("notify BackupRestored: " + backupFilename + " " + restoreResult);
         resultMonitor.BackupRestored(backupFilename, restoreResult);
      }

      private Ixvera.IFace.Bur2i.CreateResult DoCreateManagementBackup(string backupDestinationPath, string backupName, string remark, bool includeConfidentialInfo)
      {
         return DoCreateBackup(backupDestinationPath, backupName, remark, includeConfidentialInfo, BackupTypeForLog.management);
      }

      /// <summary>
      /// Creation sequence: clear backupdata, write the live config there, strip it into the
      /// backup's config name, delete the unstripped copy, fill the identification set and let the
      /// core pack backupdata. If CreateBackupFile reports failure, the core is not called and
      /// ISCREATE_FAILED is returned, although stripping and filling still run.
      /// </summary>
      private Ixvera.IFace.Bur2i.CreateResult DoCreateBackup(string backupDestinationPath, string backupName, string remark, bool hasConfidentialInfoInBackup, BackupTypeForLog backupType, bool isLimitedSizeBackup = false)
      {
         Dus.Trace2("DoCreateBackup: " + remark + " hasConfidentialInfoInBackup: " + hasConfidentialInfoInBackup.ToString());
         var persistClient = _mBurServer.GetPersistClient();
         var accountingLogDirectory = persistClient.GetAccountingLogDirectory();
         var hostname = persistClient.GetHostName();
         var remVersionNumber = persistClient.GetRemVersionNumber();
         var systemMarkNumber = persistClient.GetSystemMarkNumber();
         BurHelper.CleanDirectory(Paths.backupmanagement + "/backupdata");

         var srcConfigFilename = Paths.backupmanagement + "/backupdata/" + BurHelper.GetConfigXmlName();
         var configWritten = persistClient.CreateBackupFile(srcConfigFilename);
         var strippedSrcConfigFilename = Paths.backupmanagement + "/backupdata/" + BurHelper.GetConfigXmlNameInBackup();

         // The stylesheet is chosen by isLimitedSizeBackup first and by the confidential flag
         // second; see StripConfigFile.
         StripConfigFile(strippedSrcConfigFilename, srcConfigFilename, hasConfidentialInfoInBackup , isLimitedSizeBackup);
         // Deleting the unstripped file leaves the stripped one as the config in backupdata when
         // the core packs that directory.
         BurHelper.FileDelete(srcConfigFilename);

         Ixvera.IFace.Bur2i.IdentificationSet identificationSet = new Ixvera.IFace.Bur2i.IdentificationSet();
         FillIdentificationSetWithSystemData(identificationSet, remark,
                                             hasConfidentialInfoInBackup);

         IBackupRestoreCore burCore = new BackupRestoreCore();
         var result = !configWritten ? Ixvera.IFace.Bur2i.CreateResult.ISCREATE_FAILED :
            burCore.ICreateBackup(backupDestinationPath, backupName, isLimitedSizeBackup, hasConfidentialInfoInBackup,
            Paths.backupmanagement + "/backupdata",
            accountingLogDirectory, hostname, identificationSet, systemMarkNumber, remVersionNumber);

         if (result == Ixvera.IFace.Bur2i.CreateResult.ISCREATE_OK)
         {
            Dus.SDSEventLog(string.Format("A {0} backup was created successfully by client: {1}", backupType, _mClientName), Dus.SDSEvent.logREL2);
         }
         else
         {
            Dus.SDSMessage(string.Format("Error creating {0} backup: {1}", backupType, result.ToString()), Dus.SDSMsg.BUR_TEXT_CREATE_FAILED);
         }
         return result;
      }

      /// <summary>
      /// Checks run in this order: the destination already exists, the source is missing, the
      /// destination directory is missing. The first match sets the result and nothing is copied.
      /// File.Copy is called without overwrite, so an export does not replace an existing file.
      /// </summary>
      private void ExportBackupImpl(string backupFilename, string exportPath,Ixvera.IFace.Bur2i.IExportMonitor resultMonitor)
      {
         Dus.Trace2("ExportBackupImpl: " + backupFilename + " to: " + exportPath);
         var exportResult = Ixvera.IFace.Bur2i.ExportResult.EXPORT_OK;

         try
         {
            // check if export file already exists
            if (File.Exists(exportPath))
            {
               exportResult = Ixvera.IFace.Bur2i.ExportResult.EXPORT_FILENAME_ALREADY_EXISTS;
            }
            else
            {
               if (File.Exists(backupFilename))
               {
                  try
                  {
                     var directory = Path.GetDirectoryName(exportPath);
                     // GetDirectoryName returns null for a root path or null input, which is
                     // reported as EXPORT_PATH_NOT_FOUND, the same as a missing directory.
                     if (directory != null && Directory.Exists(directory))
                     {
                        File.Copy(backupFilename,exportPath);
                     }
                     else
                     {
                        exportResult = Ixvera.IFace.Bur2i.ExportResult.EXPORT_PATH_NOT_FOUND;
                     }
                  }
                  catch (Exception e)
                  {
                     Dus.Trace2("Exception: " + e);
                     exportResult = Ixvera.IFace.Bur2i.ExportResult.EXPORT_CANT_COPY_EXPORTFILE;
                  }
               }
               else
               {
                  exportResult = Ixvera.IFace.Bur2i.ExportResult.EXPORT_FILE_NOT_FOUND;
               }
            }
         }
         catch (Exception e)
         {
            Dus.Trace2("Exception: " + e);
            exportResult = Ixvera.IFace.Bur2i.ExportResult.EXPORT_EXCEPTION;
         }
         resultMonitor.BackupExported(backupFilename, exportPath, exportResult);
      }

      /// <summary>
      /// Import sequence: copy the file into tmpImport, validate it through its properties, refuse
      /// it when an equal backup already exists in Paths.backupmanagement, then move the copy there
      /// under an Import_ name. importName stays empty unless the naming step is reached.
      /// </summary>
      private void ImportBackupImpl(string importFilePath, Ixvera.IFace.Bur2i.IImportMonitor resultMonitor)
      {
         Dus.Trace2("ImportBackupImpl: " + importFilePath);
         var importName = "";
         var importResult = Ixvera.IFace.Bur2i.ImportResult.IMPORT_OK;
         
         try
         {
            // check if import file is exists
            if (!File.Exists(importFilePath))
            {
               importResult = Ixvera.IFace.Bur2i.ImportResult.IMPORT_NOT_FOUND;
            }
            else
            {
               var fileName = Path.GetFileName(importFilePath);

               try
               {
                  Dus.Trace2("cleanup: " + Paths.backupmanagement + "\\tmpImport");
                  BurHelper.CleanDirectory(Paths.backupmanagement + "/tmpImport");
                  var backupfilename = Paths.backupmanagement + "/tmpImport/" + fileName;
                  Dus.Trace2("copy: " + importFilePath + " to " + backupfilename);
                  File.Copy(importFilePath, backupfilename, true);

                  IBackupRestoreCore burCore = new BackupRestoreCore();
                  var identificationSetList = new List<Ixvera.IFace.Bur2i.IdentificationSet>();
                  // Properties are read from the original importFilePath, not from the copy in
                  // tmpImport.
                  var propertiesResult = burCore.IGetBackupProperties(importFilePath, mTmpPropertiesDir, identificationSetList);

                  // A backup is invalid when the core does not return BUP_PROPERTIES_OK or finds
                  // no identification set. Only the first set is used for the duplicate check.
                  if ((propertiesResult != Ixvera.IFace.Bur2i.PropertiesResult.BUP_PROPERTIES_OK) || (identificationSetList.Count == 0))
                  {
                     Dus.Trace2("Backup not valid: " + propertiesResult + " count: " + identificationSetList.Count);
                     importResult = Ixvera.IFace.Bur2i.ImportResult.IMPORT_INVALID_BACKUP;
                  }
                  else
                  {
                     var existingBackupIdentificationSetList = new List<Ixvera.IFace.Bur2i.IdentificationSet>();
                     propertiesResult = burCore.IGetBackupProperties(Paths.backupmanagement, mTmpPropertiesDir, existingBackupIdentificationSetList);
                     if (backupExists(identificationSetList[0], existingBackupIdentificationSetList))
                     {
                        Dus.Trace2("BackupAlreadyExists");
                        importResult = Ixvera.IFace.Bur2i.ImportResult.IMPORT_ALREADY_EXISTS;
                     }
                     else
                     {
                        // Finds a free name: Import_b.zip first, then Import_b1.zip up to
                        // Import_b14.zip. With Import_b.zip and Import_b1.zip present, the loop
                        // moves on to test Import_b2.zip and settles there. Suffixed names always
                        // end in .zip and build on the unsuffixed name, so suffixes do not pile
                        // up.
                        importName = Paths.backupmanagement + "/Import_" + fileName;
                        var counter = 1;
                        var fileExistsTest = importName;
                        while (File.Exists(fileExistsTest) && counter < 15)
                        {
                           fileExistsTest = Path.GetDirectoryName(importName) + "/" +
                                            Path.GetFileNameWithoutExtension(importName) + (counter++) + ".zip";
                           Dus.Trace2("fileExistsTest");
                        }
                        importName = fileExistsTest;

                        Dus.Trace2(backupfilename + " move to: " + importName);
                        // If all fifteen names are taken, the loop ends on an existing name,
                        // File.Move throws and the result becomes IMPORT_CANT_COPY_IMPORTFILE.
                        File.Move(backupfilename, importName);
                     }
                  }
               }
               catch (Exception e)
               {
                  Dus.Trace2("Exception: " + e);
                  importResult = Ixvera.IFace.Bur2i.ImportResult.IMPORT_CANT_COPY_IMPORTFILE;
               }
            }
         }
         catch (Exception e)
         {
            Dus.Trace2("Exception: " + e);
            importResult = Ixvera.IFace.Bur2i.ImportResult.IMPORT_EXCEPTION;
         }
         resultMonitor.BackupImported(importFilePath, importName, importResult);
      }

      /// <summary>
      /// Linear search that returns true at the first entry backupEqual matches; an empty list
      /// gives false.
      /// </summary>
      private bool backupExists(Ixvera.IFace.Bur2i.IdentificationSet importIdentificationSet, List<Ixvera.IFace.Bur2i.IdentificationSet> identificationSetList)
      {
         var backupExists = false;
         foreach (Ixvera.IFace.Bur2i.IdentificationSet identificationSet in identificationSetList)
         {
            Dus.Trace2("identSet: " + identificationSet);
            if (backupEqual(identificationSet, importIdentificationSet))
            {
               backupExists = true;
               break;
            }
         }
         return backupExists;
      }


      
      /// <summary>
      /// Two sets are equal when serial number, timestamp, system type, config type and both
      /// software versions match under ==. Remark, Hostname and the confidential flag are not
      /// compared, so the same backup with a different remark still counts as a duplicate on
      /// import.
      /// </summary>
      private bool backupEqual(Ixvera.IFace.Bur2i.IdentificationSet identificationSet1,
                               Ixvera.IFace.Bur2i.IdentificationSet identificationSet2)
      {
         var equal = false;
         if (
    identificationSet1.Serialnumber == identificationSet2.Serialnumber //Serial nr
    && identificationSet1.TimeStamp == identificationSet2.TimeStamp //Time stamp
    && identificationSet1.SystemType == identificationSet2.SystemType //System type 5xxx, 7xxx
    && identificationSet1.ConfigType == identificationSet2.ConfigType //System size code//810F 215P
    && identificationSet1.SystemSwVersion == identificationSet2.SystemSwVersion //System version number
    && identificationSet1.ControllerSwVersion == identificationSet2.ControllerSwVersion //Backup version number
            )
         {
            Dus.Trace2("Backups are equal: ");
            equal = true;
         }
         return equal;
      }

      #endregion DoCreate/Restore/Import/Export methods

      /// <summary>
      /// Fills the identification set that the core stores with the backup. Its TimeStamp is the
      /// UTC creation time that SetDefaultBackupTime and the import duplicate check compare. If any
      /// client call throws, the exception is logged via Dus.Fatal and the fields after that point
      /// keep their defaults.
      /// </summary>
      private void FillIdentificationSetWithSystemData(Ixvera.IFace.Bur2i.IdentificationSet identificationSet, string remark, bool hasConfidentialInfoInBackup)
      {
         try
         {
            var burPersistClient = _mBurServer.GetPersistClient();
            var burSystemConfigClient = _mBurServer.GetSystemConfigClient();
            int Version, Release, Level, Patch;
            // The same four out variables are reused for the controller version read below, so
            // each version is copied into its own SwVersion before the next read.
            burSystemConfigClient.GetSystemVersion(out Version, out Release, out Level, out Patch);
            Ixvera.IFace.Bur2i.SwVersion systemVersion = new Ixvera.IFace.Bur2i.SwVersion();
            systemVersion.Version = Version;
            systemVersion.Release = Release;
            systemVersion.Level = Level;
            systemVersion.Patch = Patch;
            identificationSet.SystemSwVersion = systemVersion;

            burPersistClient.GetSiVersion(out Version, out Release, out Level, out Patch);
            Ixvera.IFace.Bur2i.SwVersion controllerVersion = new Ixvera.IFace.Bur2i.SwVersion();
            controllerVersion.Version = Version;
            controllerVersion.Release = Release;
            controllerVersion.Level = Level;
            controllerVersion.Patch = Patch;
            identificationSet.ControllerSwVersion = controllerVersion;

            var nowTime = DateTime.UtcNow;
            Ixvera.IFace.Datetime.DateTime Time = new Ixvera.IFace.Datetime.DateTime();
            Time.Year = nowTime.Year;
            Time.Month = nowTime.Month;
            Time.Day = nowTime.Day;
            Time.Hour = nowTime.Hour;
            Time.Minute = nowTime.Minute;
            Time.Second = nowTime.Second;
            identificationSet.TimeStamp = Time;
            identificationSet.SystemType = burPersistClient.GetFamilyType();
            identificationSet.ConfigType = burPersistClient.GetConfigType();
            identificationSet.Serialnumber = burSystemConfigClient.GetSerialNumber();
            identificationSet.Remark = remark;
            identificationSet.ContainsConfidentialInformation = hasConfidentialInfoInBackup;
            identificationSet.Hostname = burPersistClient.GetHostName();
         }
         catch (Exception e)
         {
            Dus.Fatal("GetIdentificationSetFromSystem fails: " + e);
         }

      }

      /// <summary>
      /// Runs xsltproc as a command line, with stdout and stderr redirected to backuplog2.trc in
      /// the log path. A limited-size backup always uses backup.xslt whatever the confidential
      /// flag; otherwise the flag picks between the two strip stylesheets.
      /// </summary>
      private void StripConfigFile(string strippedBackupFilename, string srcConfigFilename, bool hasConfidentialInfoInBackup ,  bool isLimitedSizeBackup=false)
      {
         var strippingCommand = "c:/ixvera/repro/bin/x64/libxslt.xsltproc.exe";
         strippingCommand = strippingCommand + " -o " + strippedBackupFilename;
         strippingCommand = strippingCommand + " " + BurHelper.GetBurScriptPath() + "/";
         if (isLimitedSizeBackup)
         {
            strippingCommand += "backup.xslt";
         }
         else if (hasConfidentialInfoInBackup)
         {
            strippingCommand += "stripBackupNoConfidential.xslt";
         }
         else
         {
            strippingCommand += "stripBackupConfidential.xslt";
         }
         strippingCommand = strippingCommand + " " + srcConfigFilename;
         strippingCommand = strippingCommand + " > " + BurHelper.GetLogPath() + "/backuplog2.trc 2>&1";
         Dus.Trace2("Backup cmd: " + strippingCommand);

         var retXSLT = BurHelper.ExecuteCommandLine(strippingCommand);
         
         // A nonzero exit code or a missing output file is reported only through Dus.Fatal, and no
         // status is returned to DoCreateBackup.
         if (retXSLT != 0)
         {
            Dus.Trace2("system is returning xslt err: " + retXSLT + " : " + BurHelper.XsltErrorToStr(retXSLT));
            Dus.Fatal("Error while performing backup script. See backuplog for details. system_ret = " + retXSLT, Dus.SDSCat.BUR);
         }
         if (!System.IO.File.Exists(strippedBackupFilename))
         {
            Dus.Fatal("Backup.xml has not been created " + retXSLT, Dus.SDSCat.BUR);
         }
      }

      /// <summary>
      /// Seeds the stored last-backup time with the newest of the persisted value and the
      /// timestamps of backups in Paths.backupmanagement whose Hostname equals the current host
      /// name. Example: with nothing persisted and backups from this host stamped 2020-05-01 and
      /// 2021-03-04, 2021-03-04 is stored. With nothing persisted and no matching backup, nothing
      /// is written.
      /// </summary>
      private void SetDefaultBackupTime()
      {
         Dus.Trace2("mOnlyOnce: " + mOnlyOnce.ToString());
         if (mOnlyOnce)
         {
            mOnlyOnce = false;
            IBackupRestoreCore burCore = new BackupRestoreCore();
            var identificationSetList = new List<Ixvera.IFace.Bur2i.IdentificationSet>();
            burCore.IGetBackupProperties(Paths.backupmanagement, mTmpPropertiesDir, identificationSetList);
            var host = _mBurServer.GetPersistClient().GetHostName();
            bool backupDateSetInPersist;
            // With nothing persisted, this starts as the all-zero date, which any real timestamp
            // beats in IsNewerTimestamp.
            var dateTimeLastBackup = GetLastBackupEpochTime(out backupDateSetInPersist);
            foreach (var identificationSet in identificationSetList)
            {
               if (identificationSet.Hostname == host && IsNewerTimestamp(identificationSet.TimeStamp, dateTimeLastBackup))
               {
                  dateTimeLastBackup = identificationSet.TimeStamp;
                  backupDateSetInPersist = true;
               }
            }

            // When the persisted value is not beaten, it is converted back and written again with
            // the same seconds count.
            if (backupDateSetInPersist)
            {
               var dateTime = new DateTime(dateTimeLastBackup.Year, dateTimeLastBackup.Month, dateTimeLastBackup.Day,
                                           dateTimeLastBackup.Hour, dateTimeLastBackup.Minute, dateTimeLastBackup.Second);
               SetLastBackupEpochTime(dateTime);
            }
         }
      }

      /// <summary>
      /// Compares field by field from year to second and returns true only when timeStamp1 is
      /// strictly later. For example, 2021-03-04 10:00:00 against 2021-03-04 09:59:59 is decided by
      /// the hours, 10 &gt; 9, and equal stamps give false.
      /// </summary>
      private bool IsNewerTimestamp(Ixvera.IFace.Datetime.DateTime timeStamp1 , Ixvera.IFace.Datetime.DateTime timeStamp2)
      {
         if (timeStamp1.Year > timeStamp2.Year)
         {
            return true;
         }
         if (timeStamp1.Year < timeStamp2.Year)
         {
            return false;
         }
         if (timeStamp1.Month > timeStamp2.Month)
         {
            return true;
         }
         if (timeStamp1.Month < timeStamp2.Month)
         {
            return false;
         }
         if (timeStamp1.Day > timeStamp2.Day)
         {
            return true;
         }
         if (timeStamp1.Day < timeStamp2.Day)
         {
            return false;
         }
         if (timeStamp1.Hour > timeStamp2.Hour)
         {
            return true;
         }
         if (timeStamp1.Hour < timeStamp2.Hour)
         {
            return false;
         }
         if (timeStamp1.Minute > timeStamp2.Minute)
         {
            return true;
         }
         if (timeStamp1.Minute < timeStamp2.Minute)
         {
            return false;
         }
         if (timeStamp1.Second > timeStamp2.Second)
         {
            return true;
         }
         if (timeStamp1.Second < timeStamp2.Second)
         {
            return false;
         }
         return false;
      }

      #endregion
      /// <summary>
      /// Used only as text in event-log and SDS messages, where the member name appears, as in "A
      /// recovery backup was created successfully".
      /// </summary>
      enum BackupTypeForLog
      {
         management,
         recovery,
         service,
         factoryDefault,
      }
   }
}
