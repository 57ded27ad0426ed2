using System.IO;
using System.Linq;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class ProcessTests
    {
        [Fact]
        public void ProcessDownloadsMatchedItemsIntoTheRuleFolder()
        {
            Server.Login();
            var folder = Sample.Folder();
            SQLiteUtils.GetInstance().Insert(new Rule
            {
                SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID, Name = "All", Type = RuleType.CatchAll,
                DestinationPath = folder, DownloadFile = true, FilenamePattern = "",
                AttributesArray = new[] { RuleAttribute.DownloadUploadedFiles, RuleAttribute.DownloadGeneratedFiles }
            });

            new ProcessItems().Process();

            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToList();
            Assert.NotEmpty(files);
            Assert.NotEmpty(SQLiteUtils.GetInstance().Table<ProcessedItem>().ToList());
        }
    }
}
