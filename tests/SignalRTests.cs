/*
 * Tests order processing driven by SignalR signals from a test server. Run logs in, stores a
 * catch-all rule that downloads files into a sample folder, and wires both signal events to
 * background ProcessItems runs. Each test then adds orders built by Order and Item, and polls for
 * the downloaded file or the ProcessedItem rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ellalix.Cyrorel.Tools.AWI.Communication.SignalR;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class SignalRTests
    {
        /// <summary>
        /// Builds an order's JSON with two items. Only the second item's approval can be switched
        /// off, so an order from Order(n, false) has exactly one approved item.
        /// </summary>
        static string Order(int n, bool approved2 = true) => "{\"OrderNumber\": " + n + ", \"SiteID\": \"51000000-0000-4000-8000-000000000001\", " +
            "\"UserId\": \"c0000000-0000-4000-8000-000000000001\", \"DaysAgo\": 0, \"IsPaid\": true, \"OrderItems\": [" + Item(1, true) + "," + Item(2, approved2) + "]}";

        /// <summary>
        /// Every item lists the one upload card.pdf, so any processed order produces the file path
        /// that Run hands to the test body.
        /// </summary>
        static string Item(int seq, bool approved) => "{\"Seq\": " + seq + ", \"ProductId\": \"9d000000-0000-4000-8000-000000000001\", \"ItemName\": \"Cards\", " +
            "\"Quantity\": 500, \"IsApproved\": " + (approved ? "true" : "false") + ", \"Attributes\": {}, \"Files\": {\"Uploads\": [\"card.pdf\"]}}";

        /// <summary>
        /// Counts ProcessedItem rows for order n; the tests treat 2 as both items done.
        /// </summary>
        static int Processed(int n) => SQLiteUtils.GetInstance().Table<ProcessedItem>().Count(p => p.OrderNumber == n);

        // Logged in with a catch-all rule, signals handled as MainForm.LoginDialog_Closed does.
        static void Run(Action<string> body)
        {
            Server.Login();
            Assert.True(CyrorelSignalRClient.IsConnected);
            var folder = Sample.Folder();
            SQLiteUtils.GetInstance().Insert(new Rule
            {
                SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID, Name = "All", Type = RuleType.CatchAll,
                DestinationPath = folder, DownloadFile = true, FilenamePattern = "",
                AttributesArray = new[] { RuleAttribute.DownloadUploadedFiles, RuleAttribute.DownloadGeneratedFiles }
            });
            // Each signal is processed on a new thread. An order signal passes a null sequence,
            // and an item signal passes its own sequence.
            CyrorelSignalRClient.OrderSignalReceived order = (s, n) => new Thread(() => new ProcessItems().Process(n, null, true)).Start();
            CyrorelSignalRClient.OrderItemSignalReceived item = (s, n, seq) => new Thread(() => new ProcessItems().Process(n, seq, true)).Start();
            CyrorelSignalRClient.OnOrderSignalReceived += order;
            CyrorelSignalRClient.OnOrderItemSignalReceived += item;
            try { body(Path.Combine(folder, "card.pdf")); }
            finally
            {
                // The events are static, so unsubscribing here keeps a later test from running
                // these handlers a second time.
                CyrorelSignalRClient.OnOrderSignalReceived -= order;
                CyrorelSignalRClient.OnOrderItemSignalReceived -= item;
            }
        }

        /// <summary>
        /// Ticks divided by 10000 give milliseconds, and the result falls from 5000 to 104999; for
        /// example, a millisecond count ending in 23456 gives 28456.
        /// </summary>
        static int NewNumber() => 5000 + (int)(DateTime.Now.Ticks / 10000 % 100000);

        [Fact]
        public void OrderPlacedSignalsProcessEachOrderAtOnce() => Run(file =>
        {
            var first = NewNumber();
            foreach (var n in new[] { first, first + 1 })
            {
                Server.AddOrder(n, Order(n));
                Ui.Wait(() => File.Exists(file) && Processed(n) == 2);
                // Deleting the file makes the next order's wait see a fresh download rather than
                // this one.
                File.Delete(file);
            }
        });

        [Fact]
        public void ItemApprovedLaterIsProcessedOnItsSignal() => Run(file =>
        {
            var n = NewNumber();
            Server.AddOrder(n, Order(n, false));
            // Waits until only the approved item is recorded and no SignalRCache rows remain
            // before resending the same number with both items approved.
            Ui.Wait(() => Processed(n) == 1 && SQLiteUtils.GetInstance().Table<SignalRCache>().Count() == 0);
            Server.AddOrder(n, Order(n));
            Ui.Wait(() => Processed(n) == 2);
        });

        [Fact]
        public void AdjustDatabaseClearsTheSignalRCache()
        {
            Server.Login();
            SQLiteUtils.GetInstance().InsertOrReplace(new SignalRCache { OrderNumber = 1001, Date = DateTime.Now });
            ApplicationContext.AdjustDatabase();
            // The row inserted above must be gone after AdjustDatabase.
            Assert.Empty(SQLiteUtils.GetInstance().Table<SignalRCache>().ToList());
        }
    }
}
