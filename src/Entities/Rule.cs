/*
 * Stores one file-download rule per SQLite row and holds the logic that applies it.
 * IsFileNameAccepted filters files by extension, ParseItemName and NameParser build the name a
 * file is saved under, and GetMeaningID maps the chosen workflow stage to a fixed GUID. Rule
 * attributes are stored as one comma-joined string column; AttributesArray is the typed view that
 * the constructor and ParseItemName use. DestinationPathShow reads the shared SQLite instance to
 * show an FTP profile name. Properties marked Ignore are computed and are not stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Util;
using SQLite;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class Rule
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public String SubscriberID { get; set; }

        public String Name { get; set; }

        /// <summary>
        /// Destination directory path on local driver or UNC
        /// </summary>
        public String DestinationPath { get; set; }

        /// <summary>
        /// Ftp target folder
        /// </summary>
        public int? DestinationProfile { get; set; }

        public RuleType Type { get; set; }

        public String ValueMatches { get; set; }

        public String KeyMatches { get; set; }

        public String AllowedExtensions { get; set; }

        /// <summary>
        /// Array of RuleAttributes enum values joined by comas
        /// </summary>
        public String Attributes { get; set; }

        public int Order { get; set; }

        public String FilenamePattern { get; set; }

        public ControlFileType ControlFileType { get; set; }

        public String ControlFilePath { get; set; }

        /// <summary>
        /// Ftp target folder
        /// </summary>
        public int? ControlFileDestinationProfile { get; set; }



        public bool AllowSubsequetRules { get; set; }

        /// <summary>
        /// Defaults to true, so a new rule downloads files unless this is turned off.
        /// </summary>
        private bool _downloadFile = true;
        public bool DownloadFile
        {
            get { return _downloadFile; }
            set
            {
                _downloadFile = value;
            }
        }

        public bool GenerateControlFile { get; set; }

        public bool EnableQueuing { get; set; }

        public QueuingReleaseType ReleaseType { get; set; }

        public int? MininumThreshold { get; set; }

        public int? MaxHoldHours { get; set; }

        public long? TimePicker { get; set; }
        public int? DayPicker { get; set; }

        public DayOfWeek DayOfWeek { get; set; }

        public bool EnableStatusChange { get; set; }

        public WorkFlowStatus WorkFlowStage { get; set; }

        public string CustomWorkFlowId { get; set; }

        public bool GenerateOrderDetailReport { get; set; }

        public bool GenerateItemDetailReport { get; set; }

        public bool GeneratePickListReport { get; set; }

        public bool GenerateOrderSummaryReport { get; set; }

        public bool GenerateOrderSummaryCompactReport { get; set; }

        public bool GenerateOrderDetailCompactReport { get; set; }

        /// <summary>
        /// Destination directory path on local driver or UNC
        /// </summary>
        public String ReportFilePath { get; set; }

        /// <summary>
        /// Ftp target folder
        /// </summary>
        public int? ReportFileDestinationProfile { get; set; }

        public string ControlFileOptions { get; set; }

        public string ControlFileOrderName { get; set; }

        /// <summary>
        /// Display text for the destination; the Ignore attribute keeps it out of the table.
        /// </summary>
        [Ignore]
        public string DestinationPathShow
        {
            get
            {
                // A set DestinationProfile takes precedence even when DestinationPath is filled,
                // and a null path shows as "".
                return DestinationProfile.HasValue ? GetFtp() : DestinationPath ?? "";
            }
        }

        public bool ChangeStatusOnlyIfItemHasFile { get; set; }

        [Ignore]
        public RuleAttribute[] AttributesArray
        {
            get
            {
                // The stored string is re-split on every read, and empty entries are dropped:
                // "A,,B" yields two values. Tokens are passed to GetEnumValue untrimmed.
                return (Attributes ?? String.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).
                    Select(s => s.GetEnumValue<RuleAttribute>()).ToArray();
            }
            // Joins the enum names with commas and no spaces; for example, DownloadGeneratedFiles
            // and PrependDateTimeToFileName become
            // "DownloadGeneratedFiles,PrependDateTimeToFileName".
            set
            {
                var apendStatus = new List<string>();

                foreach (var status in value)
                {
                    apendStatus.Add(status.ToString());
                }
                Attributes = string.Join(",", apendStatus.ToArray());
            }
        }

        public bool UserOrderNumberSeqJobID { get; set; }

        /// <summary>
        /// New rules start with five attributes (generated, asset and uploaded file downloads, plus
        /// both filename prefixes) and accept only pdf and ps files.
        /// </summary>
        public Rule()
        {
            IList<RuleAttribute> defAttrs = new List<RuleAttribute>();
            defAttrs.Add(RuleAttribute.DownloadGeneratedFiles);
            defAttrs.Add(RuleAttribute.DownloadProductAssets);
            defAttrs.Add(RuleAttribute.DownloadUploadedFiles);
            defAttrs.Add(RuleAttribute.PrependDateTimeToFileName);
            defAttrs.Add(RuleAttribute.PrependOrderAndItemNumberToFileName);
            AttributesArray = defAttrs.ToArray();

            AllowedExtensions = "*.pdf, *.ps";
        }

        public string GetFtp()
        {
            // Looks up the FTP profile whose Id equals DestinationProfile. DestinationProfile must
            // have a value, because reading .Value when it is null throws. If no profile matches,
            // the result is an empty string.
            var data = SQLiteUtils.GetInstance().Table<FtpProfile>().FirstOrDefault(t => t.Id == DestinationProfile.Value);
            if (data != null)
            {
                return "Ftp: " + data.Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true when the file's extension is in AllowedExtensions, matched without regard
        /// to case.
        /// </summary>
        public bool IsFileNameAccepted(string filename)
        {

            if (AllowedExtensions.Trim().Length > 0)
            {
                // Splitting "*.pdf, *.ps" gives "*.pdf" and " *.ps". The leading space does not
                // matter, because each token is cut after its first dot.
                var exs = AllowedExtensions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var validExs = new List<string>();
                foreach (var ex in exs)
                {
                    var extPart = ex;
                    // The token is cut after its first dot, so "*.pdf" and ".pdf" both become
                    // "pdf".
                    if (extPart.IndexOf(".") >= 0)
                    {
                        extPart = extPart.Substring(extPart.IndexOf(".") + 1);
                    }
                    //Should skip asterisist
                    if (!"*".Equals(extPart))
                    {
                        validExs.Add(extPart);
                    }
                }

                // If no usable extension is left, as with "*" alone, nothing is filtered and the
                // method returns true.
                if (validExs.Any())
                {
                    // For the default list this builds ^.*\.(pdf|ps)$. "Flyer.PDF" matches, while
                    // "a.pdf.zip" does not, because the extension must end the name.
                    var rxText = string.Format("^.*\\.({0})$", string.Join("|", validExs.ToArray()));
                    var rx = new Regex(rxText, RegexOptions.IgnoreCase);
                    return rx.IsMatch(filename);
                }
            }

            // A blank extension list accepts every file name.
            return true;
        }

        /// <summary>
        /// Builds the saved file name. With no pattern it joins optional prefixes and the original
        /// name; otherwise it hands the pattern to NameParser.
        /// </summary>
        public string ParseItemName(OrderInfo order, OrderInfoItem item, ProductData product, DateTime downloadDate, FileType? type, string fileName, int? fileIndex = null)
        {
            string fileSaveName = null;
            // A null, empty or all-whitespace pattern selects the default, attribute-driven
            // naming.
            if (string.IsNullOrEmpty(FilenamePattern) || FilenamePattern.Trim().Length == 0)
            {
                IList<string> args = new List<string>();
                if (AttributesArray.Contains(RuleAttribute.PrependDateTimeToFileName))
                {
                    args.Add(string.Format("{0:yyyy-MM-dd-HH-mm-ss}", downloadDate));
                }

                if (AttributesArray.Contains(RuleAttribute.PrependOrderAndItemNumberToFileName))
                {
                    args.Add(string.Format("{0}.{1}", order.OrderNumber, item.Seq));
                }

                args.Add(fileName);
                // For order 1234, item 2 and "art.pdf", with only the order-and-item attribute
                // set, the result is "1234.2-art.pdf". With the date attribute also set, a
                // "yyyy-MM-dd-HH-mm-ss-" prefix comes first.
                fileSaveName = string.Join("-", args.ToArray());
            }
            else
            {
                fileSaveName = NameParser(order, item, product, downloadDate, type, this.FilenamePattern, fileName, fileIndex);
            }

            // Removes the characters Windows forbids in file names from either branch's result, so
            // the name cannot point into another folder.
            fileSaveName = fileSaveName
                .Replace("\\", string.Empty)
                .Replace("/", string.Empty)
                .Replace(":", string.Empty)
                .Replace("*", string.Empty)
                .Replace("?", string.Empty)
                .Replace("\"", string.Empty)
                .Replace("<", string.Empty)
                .Replace(">", string.Empty)
                .Replace("|", string.Empty);

            return fileSaveName;
        }

        /// <summary>
        /// Replaces each {token} in pattern with order, item, product, date or file values, then
        /// strips characters that are invalid in file names. Tokens it does not know stay as
        /// literal text.
        /// </summary>
        public static string NameParser(OrderInfo order, OrderInfoItem item, ProductData product, DateTime date, FileType? type, string pattern, string fileName = "", int? fileIndex = null)
        {
            string result = null;
            string tmp = pattern;
            // An empty or null pattern returns an empty string, not null.
            if (!string.IsNullOrEmpty(pattern))
            {
                tmp = tmp.Replace("{order}", Convert.ToString(order.OrderNumber));
                // String.Replace removes the token when the value is null, so a missing PO number
                // or site name leaves nothing behind.
                tmp = tmp.Replace("{po}", order.PONumber);
                tmp = tmp.Replace("{stn}", order.SiteName);
                tmp = tmp.Replace("{item}", Convert.ToString(item.Seq));
                tmp = tmp.Replace("{product}", item.ProductName);
                // {f}, {x}, {t} and {i} are replaced only when their input is given; otherwise the
                // braces stay in the name as literal text.
                if (!string.IsNullOrEmpty(fileName))
                {
                    tmp = tmp.Replace("{f}", System.IO.Path.GetFileNameWithoutExtension(fileName));
                }
                tmp = tmp.Replace("{id}", item.ItemName);
                tmp = tmp.Replace("{y}", date.ToString("yyyy"));
                tmp = tmp.Replace("{m}", date.ToString("MM"));
                tmp = tmp.Replace("{d}", date.ToString("dd"));
                tmp = tmp.Replace("{h}", date.ToString("HH"));
                tmp = tmp.Replace("{min}", date.ToString("mm"));
                if (!string.IsNullOrEmpty(fileName))
                {
                    // Gives the extension without its dot: "art.pdf" gives "pdf".
                    tmp = tmp.Replace("{x}", System.IO.Path.GetExtension(fileName).TrimStart('.'));

                }
                if (type.HasValue)
                {
                    tmp = tmp.Replace("{t}", type.Value.GetDescription());
                }
                tmp = tmp.Replace("{q}", Convert.ToString(item.Quantity));
                // Zero-pads the order to 7 digits and the item to 5, so order 1234, item 2 gives
                // "000123400002".
                tmp = tmp.Replace("{bc}", String.Format("{0:0000000}{1:00000}", order.OrderNumber, item.Seq));
                // Line breaks and tabs are removed at this point, so values inserted afterwards
                // ({pn} and {i}) are not cleaned of them.
                tmp = tmp.Replace("\n", String.Empty).Replace("\r", String.Empty).Replace("\t", String.Empty);
                tmp = tmp.Replace("{pn}", product.PrintersPartNum ?? string.Empty);
                if (fileIndex.HasValue)
                {
                    tmp = tmp.Replace("{i}", Convert.ToString(fileIndex.Value));
                }

                result = tmp;
                result = result
                    .Replace("\\", string.Empty)
                    .Replace("/", string.Empty)
                    .Replace(":", string.Empty)
                    .Replace("*", string.Empty)
                    .Replace("?", string.Empty)
                    .Replace("\"", string.Empty)
                    .Replace("<", string.Empty)
                    .Replace(">", string.Empty)
                    .Replace("|", string.Empty);
            }
            else
            {
                result = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Returns the fixed GUID tied to WorkFlowStage; each named stage has its own value.
        /// </summary>
        public Guid GetMeaningID()
        {
            switch (this.WorkFlowStage)
            {
                case WorkFlowStatus.Prepress:
                    return Guid.Parse("fe1feb94-a845-4d74-b52a-65523cbc9e96");
                case WorkFlowStatus.Press:
                    return Guid.Parse("2a874ee2-0b87-4a6a-b8b4-cdfe94e727b4");
                case WorkFlowStatus.Bindery:
                    return Guid.Parse("3345c74c-c252-41b9-a837-5b2ec68ad2b7");
                case WorkFlowStatus.Special:
                    return Guid.Parse("44695f66-26b1-4935-88c3-9935594b842f");
                case WorkFlowStatus.Shipping:
                    return Guid.Parse("c96bb19a-6a3c-4bd0-b0f0-3acb48edcaa2");
                case WorkFlowStatus.OrderComplete:
                    return Guid.Parse("7bfc2680-68cc-4eda-a86b-82927bc65a64");
                case WorkFlowStatus.OrderCancelled:
                    return Guid.Parse("168f1ca1-ea0c-478e-bcc7-b18bcfd1ba08");
                // Any stage not listed above, including values added to the enum later, maps to
                // this GUID.
                default:
                    return Guid.Parse("ef09bca7-e213-451c-860b-bab46946e64a");
            }
        }
    }
}
