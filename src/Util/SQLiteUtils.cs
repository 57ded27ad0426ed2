/*
 * Lazily opens one SQLite connection shared by all callers and returns it on later calls. On first
 * use it places database.db in an AutomatedWorkflowIntegrator folder under the user's Personal
 * folder. It also moves an older JobDownloader.db there from the working directory if one is
 * present, and creates each entity table.
 */
using System;
using System.IO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using SQLite;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    public static class SQLiteUtils
    {
        private static string DATABASE;
        private static SQLiteConnection INSTANCE;
        public static SQLiteConnection GetInstance()
        {
            if (INSTANCE == null)
            {
                // This is a relative path, so it is resolved against the current working
                // directory.
                var oldPath = string.Format("{0}.db", "JobDownloader");
                DATABASE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AutomatedWorkflowIntegrator", string.Format("{0}.db", "database"));
                if (!Directory.Exists(Path.GetDirectoryName(DATABASE)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(DATABASE));
                }

                if (File.Exists(oldPath))
                {
                    File.Move(oldPath, DATABASE);
                }

                INSTANCE = new SQLiteConnection(DATABASE, false);
                // CreateTable creates a missing table and adds missing columns to an existing one,
                // so running it on each start keeps existing data.
                INSTANCE.CreateTable<CustomerInfo>();
                INSTANCE.CreateTable<Error>();
                INSTANCE.CreateTable<FtpProfile>();
                INSTANCE.CreateTable<Integration>();
                INSTANCE.CreateTable<Rule>();
                INSTANCE.CreateTable<ProcessedItem>();
                INSTANCE.CreateTable<ProcessedOrderForIntegration>();
                INSTANCE.CreateTable<SubscriberSettings>();
                INSTANCE.CreateTable<PendingItem>();
                INSTANCE.CreateTable<AppVersioning>();
                INSTANCE.CreateTable<SignalRCache>();
            }
            return INSTANCE;
        }
    }
}
