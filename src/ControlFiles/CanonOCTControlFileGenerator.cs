/*
 * Builds an INI-style control file (sections in square brackets, key=value lines) for one order
 * item. The constructor gathers fixed job, client and receiver values from the order, the item and
 * its ship-to address, plus extra values from attributes whose names start with "OCT_". The four
 * Process methods only collect generated file names. OrderItemProcessed then writes every section,
 * followed by one files block per collected file. The constructor must run first, then the Process
 * calls, then OrderItemProcessed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.DTO.PricingParameters;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class CanonOCTControlFileGenerator : IControlFileGenerator
    {
        /// <summary>
        /// Maps section name to its key/value pairs; the constructor adds the sections job, client
        /// and receiver in that order.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _data;
        /// <summary>
        /// Extra values keyed by attribute name without the "OCT_" prefix, such as "job.Media";
        /// only names starting with a section name and a dot are ever written.
        /// </summary>
        private readonly Dictionary<string, string> _additionalData;
        /// <summary>
        /// Generated file names in the order they were reported; duplicates are kept.
        /// </summary>
        private readonly List<string> _files;

        private readonly String _controlFilePath;
        public ControlFileType Type
        {
            get { return ControlFileType.CanonOCT; }
        }

        public string ControlFilePath
        {
            get { return _controlFilePath; }
        }

        public bool RenameFiles
        {
            get { return false; }
        }

        public CanonOCTControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture, Guid executionID)
        {
            // For order number 1001 and item sequence 2 the file is "1001-2.OCT" inside the given
            // folder.
            _controlFilePath = Path.Combine(controlFilePath, string.Format("{0}-{1}.OCT", order.OrderNumber, item.Seq));
            _additionalData = new Dictionary<string, string>();
            _files = new List<string>();

            var dataItems = item.PricingParameters.Attributes.Where(x => x.Key.ToString().StartsWith("OCT_", StringComparison.InvariantCultureIgnoreCase));

            foreach (var itemData in dataItems)
            {
                // Names are compared in lower case, so the first spelling seen wins; item pricing
                // attributes are read before product attributes and so take precedence over them.
                if (_additionalData.Keys.Select(x => x.ToLower()).Contains(itemData.Key.ToString().Substring(4).ToLower()))
                    continue;
                _additionalData.Add(itemData.Key.ToString().Substring(4), itemData.Value.ToString());
            }

            var productData = product.Attributes.Where(x => x.AttributeName.StartsWith("OCT_", StringComparison.InvariantCultureIgnoreCase));

            foreach (var productAttribute in productData)
            {
                // Product attributes only fill names the item's pricing attributes did not already
                // set.
                if (_additionalData.Keys.Select(x => x.ToLower()).Contains(productAttribute.AttributeName.Substring(4).ToLower()))
                    continue;
                _additionalData.Add(productAttribute.AttributeName.Substring(4), productAttribute.AttributeValue.ToString());
            }

            _data = new Dictionary<string, Dictionary<string, string>>();

            _data.Add("job", new Dictionary<string, string>());
            _data.Add("client", new Dictionary<string, string>());
            _data.Add("receiver", new Dictionary<string, string>());

            // An item with a null or empty name falls back to the product name.
            string jobName = !string.IsNullOrEmpty(item.ItemName) ? item.ItemName : item.ProductName;

            // The cut happens before the replacements, which keep the length, so the name stays at
            // most 64 characters.
            if (jobName.Length > 64)
                jobName = jobName.Substring(0, 64);

            // For example "Card #2 v1.0/a" becomes "Card _2 v1_0_a".
            jobName = jobName.Replace("#", "_").Replace("/", "_").Replace(".", "_");


            _data["job"].Add("Print", "yes");
            _data["job"].Add("Job_name", jobName);
            _data["job"].Add("Order_Id", string.Format("{0}-{1}", order.OrderNumber, item.Seq));
            _data["job"].Add("Copies", item.Quantity.ToString());

            // The three message keys are written only when the item has notes.
            if (!string.IsNullOrEmpty(item.Notes))
            {
                _data["job"].Add("Message", "yes");
                _data["job"].Add("Message_Text", item.Notes);
                _data["job"].Add("Message_Type", "display");
            }

            _data["client"].Add("Client_Name", string.Format("{0} {1}", order.OrderedBy.FirstName, order.OrderedBy.LastName));

            _data["receiver"].Add("Rec_Name", string.Format("{0} {1}", item.ShipTo.FirstName, item.ShipTo.LastName));
            _data["receiver"].Add("Rec_Company", item.ShipTo.Business);
            _data["receiver"].Add("Rec_City", item.ShipTo.City);
            // The three address lines are joined with single spaces, so empty lines leave extra
            // spaces behind.
            _data["receiver"].Add("Rec_Street", item.ShipTo.Address1 + " " + item.ShipTo.Address2 + " " + item.ShipTo.Address3);
            _data["receiver"].Add("Rec_Zip", item.ShipTo.Postal);
            _data["receiver"].Add("Rec_Country", item.ShipTo.Country);
            _data["receiver"].Add("Rec_Tel", item.ShipTo.Phone);
            _data["receiver"].Add("Rec_Fax", item.ShipTo.Fax);

        }

        /// <summary>
        /// Each Process method ignores its first argument and the source files and only records the
        /// generated names.
        /// </summary>
        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
            _files.AddRange(generatedFileNames);
        }

        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            _files.AddRange(generatedFileNames);
        }

        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            _files.AddRange(generatedFileNames);
        }

        public void ProcessUploadedFile(string file, string[] generatedFileName, string[] sourceFiles)
        {
            _files.AddRange(generatedFileName);
        }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {


            var contents = new StringBuilder();

            foreach (var section in _data.Keys)
            {

                contents.AppendLine(string.Format("[{0}]", section));

                // Line breaks in a value would start a new key or section, so they become spaces.
                foreach (var variable in _data[section])
                {
                    contents.AppendLine(string.Format("{0}={1}", variable.Key, variable.Value?.Replace('\r', ' ').Replace('\n', ' ')));
                }

                // Section prefixes match regardless of case, and these extras are written after
                // the section's fixed keys.
                var sectionData = _additionalData.Keys.Where(x => x.StartsWith(section + ".", StringComparison.InvariantCultureIgnoreCase));

                foreach (var key in sectionData)
                {
                    // Everything up to the first dot is dropped, so "job.Media" is written as
                    // "Media=...".
                    contents.AppendLine(string.Format("{0}={1}", key.Substring(key.IndexOf(".") + 1),
                        _additionalData[key]?.Replace('\r', ' ').Replace('\n', ' ')));
                }
            }

            // Every file gets its own files header, so three files give three files sections.
            foreach (var file in _files)
            {
                contents.AppendLine("[files]");
                contents.AppendLine(string.Format("File={0}", file));
                // The format is the extension without its dot, in upper case, so "a.pdf" gives
                // "PDF". A file name with no extension gives an empty format.
                contents.AppendLine(string.Format("Format={0}", Path.GetExtension(file).TrimStart('.').ToUpper()));
            }

            // Any control file already written for this item is replaced by the new contents.
            File.Delete(_controlFilePath);
            File.WriteAllText(_controlFilePath, contents.ToString());
        }
        /// <summary>
        /// Nothing happens here, because each control file is written when its item is processed.
        /// </summary>
        public void ExecutionFinished(Guid executionID)
        {

        }

    }
}
