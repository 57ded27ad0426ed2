using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Eto.Drawing;
using Infrastructure.Core;
using NLog;
using SQLite;
namespace Ellalix.Cyrorel.Tools.AWI.Core
{
    public class ApplicationContext
    {
        internal static Brand BrandInfo;
        internal static Image BrandLogo;
        internal static CustomerInfo CurrentCustomerInfo;
        internal static SubscriberSettings CurrentSubscriberSettings;
        internal static Subscriber CurrentSubscriber;
        internal static Logger Logger;
        internal static WorkflowStage[] CustomWorkflowStage;
        internal static IPlatformUtils PlatformHelper;
        /// <summary>
        /// Read from the RememberMe user setting when the class is first initialized.
        /// </summary>
        internal static bool StartedAutomatically = Settings.Default.RememberMe;

        /// <summary>
        /// Writes the exception to the Error table and to the NLog error log. If setting up the
        /// file target throws, that failure is stored as its own Error row, and the original
        /// exception is still recorded afterwards.
        /// </summary>
        public static void SaveError(Exception exception)
        {
            try
            {
                if (Logger == null)
                {
                    Logger = LogManager.GetCurrentClassLogger();
                }
                // When no target named "mainfile" exists, or it is not a FileTarget, log is null
                // and the next assignment throws into the catch below.
                var log = LogManager.Configuration.FindTargetByName("mainfile") as NLog.Targets.FileTarget;
                // Month and day are not zero-padded, so month 3 and day 5 give a name ending in
                // "-3-5.txt". The name is rebuilt on every call, so a new file is used each day.
                var debugLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AutomatedWorkflowIntegrator/Logs", $"errors_{DateTime.Now.Year}-{DateTime.Now.Month}-{DateTime.Now.Day}.txt");
                log.FileName = debugLogPath;
            }
            catch (Exception e)
            {
                SQLiteUtils.GetInstance().Insert(new Error { Date = DateTime.UtcNow, Message = e.Message, StackTrace = e.StackTrace });
            }
            if (exception != null)
                SQLiteUtils.GetInstance().Insert(new Error { Date = DateTime.UtcNow, Message = exception.Message, StackTrace = exception.StackTrace });
            // This is reached even when exception is null.
            Logger.Error(exception, "Application Error");
        }
        public static string GetAppVersion()
        {
            if (PlatformHelper!=null)
            {
                return PlatformHelper.GetApplicationVersion();
            }
            return "0.0.0.0";
        }
        public static string GetOS()
        {
            if (PlatformHelper != null)
            {
                return PlatformHelper.GetOS();
            }
            return "Unknow";
        }
        /// <summary>
        /// Uses the same daily file scheme as SaveError, but with the "consoleLog" target. Every
        /// exception is swallowed, so callers never see a failure.
        /// </summary>
        public static void SaveConsoleLog(string message)
        {
            try
            {
                if (Logger == null)
                {
                    Logger = LogManager.GetCurrentClassLogger();
                }
                var log = LogManager.Configuration.FindTargetByName("consoleLog") as NLog.Targets.FileTarget;
                var debugLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AutomatedWorkflowIntegrator/Logs", $"ConsoleLog_{DateTime.Now.Year}-{DateTime.Now.Month}-{DateTime.Now.Day}.txt");
                log.FileName = debugLogPath;
                // Logs at Info level, with the current UTC time as text placed directly before the
                // message.
                Logger.Log(LogLevel.Info, DateTime.UtcNow.ToString() + message);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Copies every appSettings key and value into a new dictionary. With no settings, it
        /// returns an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> GetServers()
        {
            System.Configuration.Configuration exeConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            Dictionary<string, string> result = new Dictionary<string, string>();
            System.Configuration.AppSettingsSection appSettings = (AppSettingsSection)exeConfig.GetSection("appSettings");
            if (appSettings.Settings.Count > 0)
            {
                foreach (var key in appSettings.Settings.AllKeys)
                {
                    string value = appSettings.Settings[key].Value;
                    result.Add(key, value);
                }
            }
            return result;
        }

        /// <summary>
        /// A missing key makes the indexer return null, so reading Value throws and the method
        /// returns an empty string.
        /// </summary>
        public static string GetServerUrl(string serverLocation)
        {
            System.Configuration.Configuration exeConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            System.Configuration.AppSettingsSection appSettings = (AppSettingsSection)exeConfig.GetSection("appSettings");
            try
            {
                return appSettings.Settings[serverLocation].Value;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Runs three steps in order: a one-time rule migration, cleanup on a version change, then
        /// repair and trimming of ProcessedItem rows.
        /// </summary>
        public static void AdjustDatabase()
        {
            // An empty ApplicationMajorVer marks data not yet migrated. It is set to the current
            // version at the end of this block, so the block runs only once.
            if (string.IsNullOrEmpty(CurrentSubscriberSettings.ApplicationMajorVer))
            {
                var rules = SQLiteUtils.GetInstance().Table<Rule>().ToList();
                foreach (var rule in rules)
                {
                    // A rule that already has a destination path or destination profile gets
                    // DownloadFile turned on.
                    if (!rule.DownloadFile)
                    {
                        if (!string.IsNullOrEmpty(rule.DestinationPath) || rule.DestinationProfile != null)
                        {
                            rule.DownloadFile = true;
                        }
                    }
                    // Rules with a control file path or profile get GenerateControlFile switched
                    // on. CyrorelSoap is reset to None in that same case only.
                    if (!rule.GenerateControlFile)
                    {
                        if (!string.IsNullOrEmpty(rule.ControlFilePath)|| rule.ControlFileDestinationProfile != null)
                        {
                            rule.GenerateControlFile = true;
                            if (rule.ControlFileType == ControlFileType.CyrorelSoap)
                            {
                                rule.ControlFileType = ControlFileType.None;
                            }
                        }
                    }
                    // Every rule is written back, even when nothing changed.
                    SQLiteUtils.GetInstance().Update(rule);
                }
                CurrentSubscriberSettings.ApplicationMajorVer = GetAppVersion();
                SQLiteUtils.GetInstance().Update(CurrentSubscriberSettings);
            }
            // Only the first AppVersioning row is read and used as the stored version.
            var versioning = SQLiteUtils.GetInstance().Table<AppVersioning>().FirstOrDefault();
            // On the first run there is no stored version, so it is inserted and the cleanup below
            // is skipped.
            if (versioning == null)
            {
                versioning = new AppVersioning { Version = GetAppVersion() };
                SQLiteUtils.GetInstance().Insert(versioning);
            }
            else if (versioning.Version != GetAppVersion())
            {
                // Recreating the Error table clears all logged errors. Processed items without an
                // OrderId are also removed. Failures are ignored, and the version is still updated
                // afterwards, so the cleanup is not retried.
                try
                {
                    SQLiteUtils.GetInstance().DropTable<Error>();
                    SQLiteUtils.GetInstance().CreateTable<Error>();
                    var itemsWithoutOrder = SQLiteUtils.GetInstance().Table<ProcessedItem>().ToList().Where(x => x.OrderId == null);
                    foreach (var processedItem in itemsWithoutOrder)
                    {
                        SQLiteUtils.GetInstance().Delete(processedItem);
                    }
                }
                catch (Exception)
                {

                }
                versioning.Version = GetAppVersion();
                SQLiteUtils.GetInstance().Update(versioning);
            }
            // Only the current subscriber's items with a null or empty DownloadedToPath are
            // changed; each gets "/". A failed update for one item does not stop the others.
            var itemsWithoutPath = SQLiteUtils.GetInstance().Table<ProcessedItem>().Where(i=>i.SubscriberID==CurrentCustomerInfo.SubscriberID && (i.DownloadedToPath == null || i.DownloadedToPath == "")).ToArray();
            if (itemsWithoutPath != null && itemsWithoutPath.Count()>0)
            {
                foreach (var item in itemsWithoutPath)
                {
                    item.DownloadedToPath = "/";
                    try
                    {
                        SQLiteUtils.GetInstance().Update(item);
                    }
                    catch (Exception)
                    {
                         
                    }
                    
                }
            }

            try //Delete Big Recordsets
            {
                var count = SQLiteUtils.GetInstance().Table<ProcessedItem>().Count();
                // When the table holds more than 30000 rows, items dated four months ago or
                // earlier are deleted. At exactly 30000 rows, nothing is deleted.
                if (count > 30000)
                {
                    var minDate = DateTime.Now.AddMonths(-4);
                    SQLiteUtils.GetInstance().Table<ProcessedItem>().Delete(x => x.Date <= minDate);
                }
                // The SignalRCache table is emptied on every call, whatever the row count.
                SQLiteUtils.GetInstance().DeleteAll<SignalRCache>();
            }
            catch
            {
            }
        }
    }
}
