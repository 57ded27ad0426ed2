/*
 * Runs item processing against the test server and checks its effects: files under a rule's
 * folder, ProcessedItem rows, workflow stages, reports, error rows and file renames. AddRule reads
 * the current subscriber, so each test logs in first, then adds rules and calls Process. Processed
 * keys every processed row by order and item sequence, and Files lists every file under a folder
 * as a sorted relative path. Tests that change settings restore the defaults in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellalix.Cyrorel.Tools.AWI.Communication.Rest;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class ProcessTests
    {
        // Rules as RuleForm stores them; anna's approved items in the default 7-day window: 1001-1 (card.pdf), 1001-2 (flyer.zip).
        static void AddRule(string folder, Action<Rule> set = null)
        {
            var db = SQLiteUtils.GetInstance();
            // The row count sets the next rule's name and order. With two rules present, the next
            // one is R2 at order 2.
            var n = db.Table<Rule>().Count();
            var rule = new Rule
            {
                SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID, Name = "R" + n, Order = n, Type = RuleType.CatchAll,
                ValueMatches = "", KeyMatches = "", AllowedExtensions = "*.pdf, *.zip", DownloadFile = true, DestinationPath = folder,
                FilenamePattern = "{order}-{item}-{f}.{x}", WorkFlowStage = WorkFlowStatus.None, CustomWorkFlowId = "",
                AttributesArray = new[] { RuleAttribute.DownloadUploadedFiles, RuleAttribute.DownloadGeneratedFiles }
            };
            // The callback runs before the insert, so whatever it changes is what gets stored.
            set?.Invoke(rule);
            db.Insert(rule);
        }

        static List<string> Process()
        {
            var log = new List<string>();
            var process = new ProcessItems();
            // Status messages are collected so a test can check which items the run reported.
            process.StatusChanged += (s, e) => log.Add(e.Message);
            process.Process();
            return log;
        }

        /// <summary>
        /// ToDictionary throws on a repeated key, so two rows for the same order and item fail the
        /// test.
        /// </summary>
        static Dictionary<string, ProcessedItem> Processed() =>
            SQLiteUtils.GetInstance().Table<ProcessedItem>().ToList().ToDictionary(p => p.OrderNumber + "-" + p.ItemSequence);

        /// <summary>
        /// Skipping folder.Length + 1 characters drops the folder and its separator, so a nested
        /// file comes back as 1001-2-flyer/flyer.pdf.
        /// </summary>
        static string[] Files(string folder) =>
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(f => f).ToArray();

        [Fact]
        public void ProcessDownloadsMatchedItemsIntoTheRuleFolder()
        {
            Server.Login();
            var folder = Sample.Folder();
            AddRule(folder);

            var log = Process();

            // The zip item ends up as a folder named by the pattern, holding flyer.pdf. The pdf
            // item is written as a single file named by the pattern.
            Assert.Equal(new[] { "1001-1-card.pdf", Path.Combine("1001-2-flyer", "flyer.pdf") }, Files(folder));
            Assert.Equal(new[] { "1001-1", "1001-2" }, Processed().Keys.OrderBy(k => k));
            Assert.All(Processed().Values, p => Assert.Equal(folder, p.DownloadedToPath));
            Assert.Contains(log, m => m.Contains("1001-2"));
        }

        [Fact]
        public void RequeuedItemIsFetchedAgainFromItsOrderDate()
        {
            Server.Login();
            var folder = Sample.Folder();
            AddRule(folder);
            // The 40-day window is needed to reach order 1004, which lies outside the default 7
            // days.
            Settings.Default.NumberOfDaysToQuery = 40;
            try { Process(); }
            finally { Settings.Default.NumberOfDaysToQuery = 7; }
            var file = Path.Combine(folder, "1004-1-card.pdf");
            File.Delete(file);
            var item = Processed()["1004-1"];
            // The next run uses the 7-day window again, so 1004-1 can only come back through the
            // requeue.
            item.Requeue = true;
            SQLiteUtils.GetInstance().Update(item);

            Process();

            Assert.True(File.Exists(file));
            Assert.False(Processed()["1004-1"].Requeue);
            // A later Date shows the second run rewrote the row rather than leaving it as it was.
            Assert.True(Processed()["1004-1"].Date > item.Date);
        }

        [Fact]
        public void RuleSetsStandardAndCustomWorkflowStage()
        {
            Server.Login();
            var folder = Sample.Folder();
            // Rules run in insert order. The first matches product names on cards and sets the
            // standard Press stage. The second catches the rest and sets the custom stage found by
            // its printer-stage name.
            AddRule(folder, r => { r.Type = RuleType.ProductNameOrUrlMatches; r.ValueMatches = "cards"; r.EnableStatusChange = true; r.WorkFlowStage = WorkFlowStatus.Press; });
            AddRule(folder, r => { r.EnableStatusChange = true; r.CustomWorkFlowId = ApplicationContext.CustomWorkflowStage.First(s => s.PrinterStage == "Files checked").WorkflowStageId.ToString(); });

            Process();

            // Statuses are read before the reset loop below, so the assertion sees the stages this
            // run set.
            var items = CyrorelRestAPI.GetOrderData(DateTime.UtcNow, 0, 10, 1001).Items.Single().OrderItems;
            foreach (var i in items) // back to Order Received for the other tests
                CyrorelRestAPI.ChangeStatus(i.ItemId, CyrorelRestAPI.GetWorkflowStage(i.ItemId, new Rule().GetMeaningID()).WorkflowStageId, "shop.northwind.example");
            Assert.Equal(new[] { "Press", "Files checked" }, items.OrderBy(i => i.Seq).Select(i => i.Status));
        }

        [Fact]
        public void RuleWritesTheChosenReports()
        {
            Server.Login();
            var folder = Sample.Folder();
            var reports = Path.Combine(folder, "reports");
            AddRule(folder, r => { r.ReportFilePath = reports; r.GeneratePickListReport = true; r.GenerateOrderSummaryCompactReport = true; });

            Process();

            // The run must write one PDF per chosen report, named by order number and report kind.
            Assert.Equal(new[] { "1001_OrderSummaryCompact.pdf", "1001_PickList.pdf" }, Files(reports));
            // Each report file must begin with the PDF header.
            Assert.All(Directory.GetFiles(reports), f => Assert.StartsWith("%PDF", File.ReadAllText(f)));
        }

        [Fact]
        public void DaysWindowAndPageSizeComeFromSettings()
        {
            Server.Login();
            AddRule(Sample.Folder());
            Settings.Default.NumberOfDaysToQuery = 40;
            // With one order per fetch, the run must still collect all three items in the 40-day
            // window.
            Settings.Default.NumberOfOrdersToFetch = 1;
            try { Process(); }
            finally { Settings.Default.NumberOfDaysToQuery = 7; Settings.Default.NumberOfOrdersToFetch = 100; }

            Assert.Equal(new[] { "1001-1", "1001-2", "1004-1" }, Processed().Keys.OrderBy(k => k));
        }

        [Fact]
        public void FailedDownloadIsLoggedInTheErrorTable()
        {
            Server.Login();
            SQLiteUtils.GetInstance().DeleteAll<Error>();
            AddRule(Sample.Folder());
            var order = File.ReadAllText(Path.Combine(Server.Data, "orders", "1001.json"));
            // This copy of order 1001 is renumbered 1030 and points at a file the server does not
            // have, so its download fails.
            Server.AddOrder(1030, order.Replace("1001", "1030").Replace("card.pdf", "missing.pdf"));
            try { Process(); }
            finally { File.Delete(Path.Combine(Server.Data, "orders", "1030.json")); }

            // The error message must contain the missing file's address.
            Assert.Contains(SQLiteUtils.GetInstance().Table<Error>().ToList(), e => e.Message.Contains("/files/missing.pdf"));
        }

        [Fact]
        public void AllowedExtensionWithALeadingDotAcceptsItsFiles()
        {
            Server.Login();
            var folder = Sample.Folder();
            // .pdf written without a star must still match pdf files, while the zip item stays
            // out.
            AddRule(folder, r => r.AllowedExtensions = ".pdf");
            Process();
            Assert.Equal(new[] { "1001-1-card.pdf" }, Files(folder));
        }

        [Fact]
        public void RenameRemovesTheTemporarySuffixInSubfolders()
        {
            var folder = Sample.Folder();
            Directory.CreateDirectory(Path.Combine(folder, "1001-2-flyer"));
            File.WriteAllText(Path.Combine(folder, "a.pdf.tempAWI"), "");
            File.WriteAllText(Path.Combine(folder, "1001-2-flyer", "flyer.pdf.tempAWI"), "");
            // Files in subfolders are renamed too, and only the suffix is removed from each name.
            new ProcessItems().FilesRename(folder, ".tempAWI");
            Assert.Equal(new[] { Path.Combine("1001-2-flyer", "flyer.pdf"), "a.pdf" }, Files(folder));
        }

        [Fact]
        public void DownloadDropsALegacyPrefixFromTheAddress()
        {
            var file = Path.Combine(Sample.Folder(), "card.pdf");
            // The address has a second full address after the server root, and the download must
            // still fetch a real PDF.
            StaticFileDownloader.DownloadFile(Server.Url + "/http://storefront.example/files/files/card.pdf", file);
            Assert.StartsWith("%PDF", File.ReadAllText(file));
        }
    }
}
