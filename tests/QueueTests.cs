/*
 * Checks that a queuing rule holds matched items as PendingItem rows until its release condition
 * holds, then writes their files. Order places an approved order on the test server whose items
 * all carry a Batch attribute equal to a tag. Each test instance has its own tag and QueueRule
 * matches on it, so a rule sees only the orders its own test placed. After each Process call the
 * tests compare the pending rows with the files in the rule's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class QueueTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own tag.
        /// </summary>
        readonly string tag = Guid.NewGuid().ToString("N");

        // Places an order of approved items (one per quantity) whose attribute Batch is tag.
        internal static void Order(int number, string tag, params int[] quantities)
        {
            // Item i gets sequence i + 1, name Item i + 1 and its quantity, so quantities 10 and
            // 20 become items 1 and 2. Doubled braces yield literal JSON braces in the
            // interpolated string.
            var items = string.Join(",", quantities.Select((q, i) => $"{{\"Seq\":{i + 1},\"ProductId\":\"9d000000-0000-4000-8000-000000000001\",\"ItemName\":\"Item {i + 1}\",\"Quantity\":{q},\"Price\":12.5,\"IsApproved\":true,\"Attributes\":{{\"Batch\":\"{tag}\"}},\"Files\":{{\"Uploads\":[\"card.pdf\"]}}}}"));
            // The order is dated one minute before now in UTC.
            Server.AddOrder(number, $"{{\"OrderNumber\":{number},\"SiteID\":\"51000000-0000-4000-8000-000000000001\",\"UserId\":\"c0000000-0000-4000-8000-000000000001\",\"OrderDate\":\"{DateTime.UtcNow.AddMinutes(-1):yyyy-MM-ddTHH:mm:ssZ}\",\"PaymentMethod\":\"Invoice\",\"ShippingMethod\":{{\"Carrier\":\"UPS\",\"ServiceName\":\"Ground\"}},\"OrderItems\":[{items}]}}");
        }

        // A queuing rule for the items of this test's orders, with the fields the rule form stores.
        Rule QueueRule(QueuingReleaseType type, int threshold, int hours)
        {
            // The anchored key pattern matches only a key that is exactly Batch. TimePicker holds
            // a quarter hour expressed in ticks.
            var rule = new Rule
            {
                SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID, Name = "Queue " + type, Type = RuleType.ProductAttributeKeyMatches,
                KeyMatches = "^Batch$", ValueMatches = tag, DestinationPath = Sample.Folder(), FilenamePattern = "{order}-{item}.{x}",
                EnableQueuing = true, ReleaseType = type, MininumThreshold = threshold, MaxHoldHours = hours,
                TimePicker = TimeSpan.FromHours(0.25).Ticks, DayOfWeek = DayOfWeek.Sunday, DayPicker = 1
            };
            SQLiteUtils.GetInstance().Insert(rule);
            return rule;
        }

        static string[] Files(Rule rule) => Directory.GetFiles(rule.DestinationPath).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        static PendingItem[] Queue(Rule rule) => SQLiteUtils.GetInstance().Table<PendingItem>().Where(p => p.RuleId == rule.Id).ToArray();

        [Fact]
        public void JobsWaitUntilTheirNumberReachesTheThreshold()
        {
            Server.Login();
            // With a threshold of 3 jobs, the first order's two items wait. The single item of the
            // next order brings the count to 3 and releases all three.
            var rule = QueueRule(QueuingReleaseType.NumberOfUniqueJobs, 3, 24);
            rule.GenerateControlFile = true;
            rule.ControlFileType = ControlFileType.ImpoStripBatched;
            rule.ControlFilePath = Sample.Folder();
            SQLiteUtils.GetInstance().Update(rule);
            Order(6101, tag, 10, 20);
            new ProcessItems().Process();
            Assert.Equal(new[] { 1, 2 }, Queue(rule).Select(p => p.OrderItemSeq).OrderBy(s => s));
            Assert.Empty(Files(rule));

            Order(6102, tag, 30);
            new ProcessItems().Process();
            Assert.Empty(Queue(rule));
            Assert.Equal(new[] { "6101-1.pdf", "6101-2.pdf", "6102-1.pdf" }, Files(rule));
            // the released batch shares one gang control file
            var control = XDocument.Load(Directory.GetFiles(rule.ControlFilePath).Single());
            // All three released items appear in one control file with quantities 10, 20 and 30.
            Assert.Equal(new[] { "10", "20", "30" }, control.Descendants("Quantity").Select(q => q.Value));
        }

        [Fact]
        public void QuantityWaitsUntilItsSumReachesTheThreshold()
        {
            Server.Login();
            // 250 alone stays below 1000. Adding 800 makes 1050, which reaches the threshold and
            // releases both items.
            var rule = QueueRule(QueuingReleaseType.TotalQuantity, 1000, 24);
            Order(6111, tag, 250);
            new ProcessItems().Process();
            Assert.Equal(250m, Queue(rule).Single().Quantity);

            Order(6112, tag, 800);
            new ProcessItems().Process();
            Assert.Empty(Queue(rule));
            Assert.Equal(new[] { "6111-1.pdf", "6112-1.pdf" }, Files(rule));
        }

        [Fact]
        public void HoursReleaseTheQueueOnceItsOldestItemIsHeldTooLong()
        {
            Server.Login();
            var rule = QueueRule(QueuingReleaseType.Hours, 1, 2);
            Order(6121, tag, 5);
            new ProcessItems().Process();
            var pending = Queue(rule).Single();
            Assert.Empty(Files(rule));

            // Backdating the pending row by three hours puts it past the two-hour hold, so the
            // next run releases it.
            pending.Date = DateTime.Now.AddHours(-3);
            SQLiteUtils.GetInstance().Update(pending);
            new ProcessItems().Process();
            Assert.Empty(Queue(rule));
            Assert.Equal(new[] { "6121-1.pdf" }, Files(rule));
            // The released item is recorded as processed under the queuing rule's name.
            Assert.Contains(SQLiteUtils.GetInstance().Table<ProcessedItem>().ToList(), p => p.OrderNumber == 6121 && p.RuleName == rule.Name);
        }

        [Fact]
        public void MonthlyReleasesOnItsDayOfTheMonth()
        {
            Server.Login();
            var rule = QueueRule(QueuingReleaseType.Monthly, 1, 24);
            rule.TimePicker = 0;
            // Day % 28 + 1 always gives a day from 1 to 28 other than today. On the 5th it is 6,
            // on the 28th it is 1, and on the 31st it is 4.
            rule.DayPicker = DateTime.Now.Day % 28 + 1;
            SQLiteUtils.GetInstance().Update(rule);
            Order(6131, tag, 5);
            new ProcessItems().Process();
            Assert.Single(Queue(rule));

            // Moving the release day to today lets the next run release the queued item.
            rule.DayPicker = DateTime.Now.Day;
            SQLiteUtils.GetInstance().Update(rule);
            new ProcessItems().Process();
            Assert.Empty(Queue(rule));
            Assert.Equal(new[] { "6131-1.pdf" }, Files(rule));
        }
    }
}
