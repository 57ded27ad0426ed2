using System;
using System.IO;
using System.Linq;
using Ellalix.Cyrorel.Tools.AWI.Communication.Rest;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Xunit;

// The program keeps its state in statics and one SQLite file, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    /// <summary>
    /// The order server stand-in that .ci/run starts (AWI_SERVER, its data folder AWI_DATA).
    /// </summary>
    internal static class Server
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("AWI_SERVER") ?? "http://127.0.0.1:5080";
        public static readonly string Data = Environment.GetEnvironmentVariable("AWI_DATA") ?? "../../../../stubs/OrderServer/sample";

        /// <summary>
        /// Logs in through the REST client as LoginDialog does, and starts the subscriber with no
        /// rules, processed, queued or cached items.
        /// </summary>
        public static void Login(string user = "anna", string password = "anna123")
        {
            // Orders an earlier test added are taken back; the stand-in rescans every second.
            if (added.Count > 0)
            {
                added.ForEach(File.Delete);
                added.Clear();
                System.Threading.Thread.Sleep(1500);
            }
            Settings.Default.AdminDomain = Url;
            var subscriberId = CyrorelRestAPI.ValidateLogin(user, password, Url).Subscribers.First().SubscriberId;
            Assert.True(string.IsNullOrEmpty(CyrorelRestAPI.Authenticate(user, password, subscriberId, Url)));
            ApplicationContext.BrandInfo = CyrorelRestAPI.GetBrandInfo(subscriberId);
            ApplicationContext.CustomWorkflowStage = CyrorelRestAPI.GetCustomWorkflowStages(subscriberId);
            ApplicationContext.CurrentSubscriber = CyrorelRestAPI.GetSubscriberInfo(subscriberId);
            var db = SQLiteUtils.GetInstance();
            var id = subscriberId.ToString();
            ApplicationContext.CurrentCustomerInfo = db.Table<CustomerInfo>().FirstOrDefault(c => c.SubscriberID == id);
            if (ApplicationContext.CurrentCustomerInfo == null)
            {
                ApplicationContext.CurrentCustomerInfo = new CustomerInfo { SubscriberID = id, Username = user, Password = password, CyrorelServer = Url, LastLogin = DateTime.UtcNow };
                db.Insert(ApplicationContext.CurrentCustomerInfo);
            }
            ApplicationContext.CurrentSubscriberSettings = db.Table<SubscriberSettings>().FirstOrDefault(s => s.SubscriberID == id);
            if (ApplicationContext.CurrentSubscriberSettings == null)
            {
                ApplicationContext.CurrentSubscriberSettings = new SubscriberSettings { SubscriberID = id };
                db.Insert(ApplicationContext.CurrentSubscriberSettings);
            }
            db.DeleteAll<Rule>();
            db.DeleteAll<ProcessedItem>();
            db.DeleteAll<PendingItem>();
            db.DeleteAll<SignalRCache>();
        }

        /// <summary>
        /// Adds an order file to the stand-in's data folder, as a new order placed on the site, and
        /// waits until the stand-in has read it.
        /// </summary>
        public static void AddOrder(int number, string json)
        {
            var file = Path.Combine(Data, "orders", number + ".json");
            File.WriteAllText(file, json);
            added.Add(file);
            System.Threading.Thread.Sleep(2000); // the stand-in rescans its orders every second
        }

        static readonly System.Collections.Generic.List<string> added = new System.Collections.Generic.List<string>();
    }
}
