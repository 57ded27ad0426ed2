/*
 * Holds process-wide static state (brand, customer, subscriber settings, logger, platform helper)
 * and helpers that write errors and console messages to per-day NLog files and an SQLite Error
 * table, read server entries from the executable's appSettings, and adjust the local database.
 * SaveError and SaveConsoleLog create the shared Logger lazily and point a named file target at
 * today's file before writing. AdjustDatabase reads CurrentSubscriberSettings and
 * CurrentCustomerInfo, so both must be set first, and gets version strings through PlatformHelper.
 */
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Eto.Drawing;
using NLog;
using NLog.Config;
using NLog.Targets;
using SQLite;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    public class MyApplicationContext
    {
        internal static Brand BrandInfo;
        internal static Image BrandLogo;
        internal static CustomerInfo CurrentCustomerInfo;
        internal static SubscriberSettings CurrentSubscriberSettings;
        internal static Logger Logger;
        internal static WorkflowStage[] CustomWorkflowStage;
        /// <summary>
        /// Read from the saved RememberMe setting once, when the class is first used.
        /// </summary>
        internal static bool StartedAutomatically = Settings.Default.RememberMe;

        internal static IPlatformUtils PlatformHelper;

        public static void SaveError(Exception exception)
        {
            try
            {
                if (Logger == null) Logger = LogManager.GetCurrentClassLogger();
                var target = LogManager.Configuration.FindTargetByName("mainfile") as FileTarget;
                // Month and day are not zero-padded, so month 3 and day 5 give
                // errors_<year>-3-5.txt under the Personal folder.
                var filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AutomatedWorkflowIntegrator/Logs", string.Format("errors_{0}-{1}-{2}.txt", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day));
                target.FileName = filename;

            }
            catch (Exception ex)
            {
                // If the target lookup or retargeting throws, that failure is stored as its own
                // Error row with UTC time, apart from the exception being reported.
                SQLiteUtils.GetInstance().Insert(new Error() { Date = DateTime.UtcNow, Message = ex.Message, StackTrace = ex.StackTrace });
            }

            // The reported exception is stored in SQLite only when it is non-null.
            if (exception != null) SQLiteUtils.GetInstance().Insert(new Error() { Date = DateTime.UtcNow, Message = exception.Message, StackTrace = exception.StackTrace });

            // This runs even if the setup above failed, and also when exception is null.
            Logger.Error(exception, "Application Error");
        }

        public static string GetAppVersion()
        {
            if (PlatformHelper != null)
            {
                return PlatformHelper.GetApplicationVersion();
            }
            else
                return "0.0.0.0";
        }

        public static string GetOS()
        {
            if (PlatformHelper != null)
            {
                return PlatformHelper.GetOS();
            }
            else
                return "Unknow";

        }
        /// <summary>
        /// Uses the "consoleLog" target with the same per-day naming as SaveError; any failure,
        /// including a missing target, is swallowed and the message is dropped.
        /// </summary>
        public static void SaveConsoleLog(string message)
        {
            try
            {
                if (Logger == null) Logger = LogManager.GetCurrentClassLogger();
                var target = LogManager.Configuration.FindTargetByName("consoleLog") as FileTarget;
                var filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AutomatedWorkflowIntegrator/Logs", string.Format("ConsoleLog_{0}-{1}-{2}.txt", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day));
                target.FileName = filename;

                Logger.Log(NLog.LogLevel.Info, message);

            }
            catch { }
        }
        /// <summary>
        /// Copies every appSettings key and value into a new dictionary; an empty section gives an
        /// empty dictionary.
        /// </summary>
        public static Dictionary<string, string> GetServers()
        {
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = new Dictionary<string, string>();
            var customSection = (AppSettingsSection)configFile.GetSection("appSettings");

            if (customSection.Settings.Count != 0)
            {
                foreach (var key in customSection.Settings.AllKeys)
                {
                    var value = customSection.Settings[key].Value;
                    settings.Add(key, value);
                }
            }

            return settings;
        }

        public static string GetServerUrl(string serverLocation)
        {
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var customSection = (AppSettingsSection)configFile.GetSection("appSettings");
            try
            {
                // Any exception while reading the entry, such as when the key is absent, makes the
                // method return an empty string.
                return customSection.Settings[serverLocation].Value;
            }
            catch (Exception)
            {
                return "";
            }
            
        }
        public static void AdjustDatabase()
        {
            // This rule migration runs only while ApplicationMajorVer is empty; setting it below
            // keeps it from running again.
            if (string.IsNullOrEmpty(CurrentSubscriberSettings.ApplicationMajorVer))
            {
                //quedamos que si en el categorizador seleccionaban una ruta y no se habia seleccionado quitaba para donde descargar ahora siempre descarga el archivo
                //asi que si esta seleccionad el destino y no seleccionaron el descargar archivo se lo seleccionamos
                var rules = SQLiteUtils.GetInstance().Table<Rule>().ToList();
                foreach (var rule in rules)
                {
                    // A rule with a destination path or destination profile is switched to
                    // download the file.
                    if (!rule.DownloadFile && (!string.IsNullOrEmpty(rule.DestinationPath) || rule.DestinationProfile != null))
                        rule.DownloadFile = true;
                    // Likewise, a control-file path or profile switches control-file generation
                    // on.
                    if (!rule.GenerateControlFile && (!string.IsNullOrEmpty(rule.ControlFilePath) || rule.ControlFileDestinationProfile != null))
                    {
                        rule.GenerateControlFile = true;
                        // A control file that gets switched on here never keeps the CyrorelSoap
                        // type; it is reset to None.
                        if (rule.ControlFileType == ControlFileType.CyrorelSoap)
                        {
                            rule.ControlFileType = ControlFileType.None;
                        }
                    }

                    SQLiteUtils.GetInstance().Update(rule);
                }
                CurrentSubscriberSettings.ApplicationMajorVer = MyApplicationContext.GetAppVersion();
                SQLiteUtils.GetInstance().Update(CurrentSubscriberSettings);
            }

            // The first AppVersioning row holds the last seen version; on first run it is created,
            // and a version change triggers the cleanup below.
            var appV = SQLiteUtils.GetInstance().Table<AppVersioning>().FirstOrDefault();
            if (appV == null)
            {
                appV = new AppVersioning() { Version = MyApplicationContext.GetAppVersion() };
                SQLiteUtils.GetInstance().Insert(appV);
            }
            else if (appV.Version != MyApplicationContext.GetAppVersion())
            {
                try
                {
                    // Dropping and recreating the Error table empties the stored error history.
                    SQLiteUtils.GetInstance().DropTable<Error>();
                    SQLiteUtils.GetInstance().CreateTable<Error>();

                    // The table is loaded into memory before filtering, so the OrderId test runs
                    // in C# rather than in SQL.
                    var itemsWithoutOrderId = SQLiteUtils.GetInstance().Table<ProcessedItem>().ToList().Where(x => x.OrderId == null);
                    foreach (var processedItem in itemsWithoutOrderId)
                    {
                        SQLiteUtils.GetInstance().Delete(processedItem);
                    }

                }
                catch
                {

                }
                // The new version is saved even when the cleanup threw, so a failed cleanup is not
                // tried again.
                appV.Version = MyApplicationContext.GetAppVersion();
                SQLiteUtils.GetInstance().Update(appV);
            }


            // Only the current subscriber's items with a null or empty DownloadedToPath are set to
            // "/"; each update failure is ignored.
            var itemsWithoutDownloadPath = SQLiteUtils.GetInstance().Table<ProcessedItem>().Where(i => i.SubscriberID == MyApplicationContext.CurrentCustomerInfo.SubscriberID && (i.DownloadedToPath == null || i.DownloadedToPath == "")).ToArray();
            if (itemsWithoutDownloadPath != null && itemsWithoutDownloadPath.Count() > 0)
            {
                foreach (var item in itemsWithoutDownloadPath)
                {
                    item.DownloadedToPath = "/";
                    try
                    {
                        SQLiteUtils.GetInstance().Update(item);
                    }
                    catch { }
                }
            }

            try
            {
                var count = SQLiteUtils.GetInstance().Table<ProcessedItem>().Count();
                // The count covers every subscriber; above 30000 rows, items dated four months ago
                // or earlier are deleted.
                if (count > 30000)
                {
                    var minDate = DateTime.Now.AddMonths(-4);
                    SQLiteUtils.GetInstance().Table<ProcessedItem>().Delete(x => x.Date <= minDate);
                }

                // The SignalRCache table is emptied on every call, whatever the row count.
                SQLiteUtils.GetInstance().Table<SignalRCache>().Delete();
            }
            catch { }

        }

    }
}
