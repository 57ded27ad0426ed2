/*
 * Collects proof URLs and the rule's job and order names while one order item is processed.
 * ExecutionFinished then writes them into one XML file, together with order, item, site and
 * approver details, and returns that file's path. The pipeline calls the Process methods and
 * OrderItemProcessed before ExecutionFinished. Only e-doc proof URLs are kept, and the other
 * Process callbacks do nothing. Files are neither downloaded nor renamed for this type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    /// <summary>
    /// Writes one tFlow approval job per order item: the rule's job and order names, the proof
    /// URLs and the order and item identifiers.
    /// </summary>
    public class TucannaApprovalControlFileGenerator : IControlFileGenerator
    {
        private readonly OrderInfo _order;
        private readonly OrderInfoItem _item;
        private readonly ProductData _product;
        private readonly Site _site;
        /// <summary>
        /// Holds distinct, non-empty proof URLs in arrival order, and each becomes one Proof
        /// element.
        /// </summary>
        private readonly List<string> _proofUrls = new List<string>();
        private string _jobName;
        private string _orderName;

        public ControlFileType Type => ControlFileType.TucannaApproval;
        public bool SkipFileDownload => false;
        public bool RenameFiles => false;
        public string ControlFilePath { get; }

        public TucannaApprovalControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, Site siteInfo)
        {
            _order = order;
            _item = item;
            _product = product;
            _site = siteInfo;
            // The file name comes from the order number and item sequence: order 1042, item 2
            // gives 1042-2-Approval.xml inside the given folder.
            ControlFilePath = Path.Combine(controlFilePath, $"{order.OrderNumber}-{item.Seq}-Approval.xml");
        }

        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
            if (!string.IsNullOrEmpty(proofURL) && !_proofUrls.Contains(proofURL))
                _proofUrls.Add(proofURL);
        }

        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles) { }

        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles) { }

        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles) { }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string jobName, string orderName)
        {
            // Stored for ExecutionFinished. If this is never called, both stay null and the
            // fallbacks there apply.
            _jobName = jobName;
            _orderName = orderName;
        }

        /// <summary>
        /// Empty rule names fall back to the item (or product) name and the order number.
        /// </summary>
        public string[] ExecutionFinished(Guid executionID)
        {
            // Site uses the site's name when a Site was passed, else the order's domain. The
            // approver name joins first and last name and trims them, so with no OrderedBy both
            // Approver attributes are empty. Save overwrites any file already at the path.
            new XElement("ApprovalJob",
                new XElement("JobName", string.IsNullOrEmpty(_jobName) ? _item.ItemName ?? _product?.ProductName : _jobName),
                new XElement("OrderName", string.IsNullOrEmpty(_orderName) ? _order.OrderNumber.ToString() : _orderName),
                new XElement("OrderNumber", _order.OrderNumber),
                new XElement("OrderId", _order.OrderID),
                new XElement("ItemSeq", _item.Seq),
                new XElement("ItemId", _item.ItemId),
                new XElement("Site", _site?.SiteName ?? _order.SiteDomain),
                new XElement("Approver",
                    new XAttribute("Name", $"{_order.OrderedBy?.FirstName} {_order.OrderedBy?.LastName}".Trim()),
                    new XAttribute("Email", _order.OrderedBy?.Email ?? "")),
                new XElement("Proofs", _proofUrls.Select(url => new XElement("Proof", new XAttribute("URL", url)))))
                .Save(ControlFilePath);
            return new[] { ControlFilePath };
        }
    }
}
