/*
 * Builds an imposition XML control file with a UltimateImposition root and a Redirection element
 * that holds PrintJob entries, one per order item and queue name. Each PrintJob lists a DocFile
 * for every generated file name it receives. Generators in the same execution share the document
 * through a temp file named by the execution ID. The constructor loads that file if it exists and
 * reuses a matching PrintJob, or else creates one, and each Process method appends entries and
 * saves the file again. ExecutionFinished then moves the temp file into the control file folder,
 * so it must be called after all Process calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using NLog;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class ImpoStripControlFileGenerator:IControlFileGenerator
    {
        /// <summary>
        /// Supplies the quantity written in each DocFile and the pricing attributes searched first
        /// for settings.
        /// </summary>
        private readonly OrderInfoItem _item;
        /// <summary>
        /// Supplies the fallback queue name and the attributes searched when the item has no value.
        /// </summary>
        private readonly ProductData _product;
        private readonly ControlFileParameters _params;
        public bool SkipFileDownload { get { return false; } }
        public bool RenameFiles { get { return false; } }
        public ControlFileType Type { get { return ControlFileType.ImpoStrip; } }
        public string ControlFilePath { get; }
        /// <summary>
        /// Lives in the system temp folder and is named only from the execution ID, so every
        /// instance built for one execution reads and extends the same document.
        /// </summary>
        private readonly string _tempFilePath;
        private readonly XmlDocument _xml;
        /// <summary>
        /// Documents element of the PrintJob this instance writes to, taken from the reused job or
        /// newly created in the constructor; AddDocFile relies on it being set.
        /// </summary>
        private readonly XmlElement _documents;
        /// <summary>
        /// Always passes batched = true, so an existing job is reused only when it carries this
        /// item's order key.
        /// </summary>
        public ImpoStripControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture, Guid executionID, ControlFileParameters parameters)
            : this(order, item, product, controlFilePath, culture, executionID, true, parameters)
        {

        }
        /// <summary>
        /// When batched is false, any existing PrintJob with the same queue name is reused,
        /// whatever its order key.
        /// </summary>
        protected ImpoStripControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product
            , string controlFilePath, CultureInfo culture, Guid executionID, bool batched, ControlFileParameters parameters)
        {
            _item = item;
            _product = product;
            _tempFilePath = Path.Combine(Path.GetTempPath(), String.Format("ImpoStrip_{0}.tmp", executionID));
            _params = parameters;
            _xml = new XmlDocument();
            // With no resolver, external resources referenced by the loaded temp file are not
            // fetched.
            _xml.XmlResolver = null;
            ControlFilePath = Path.Combine(controlFilePath, String.Format("ImpoStrip_{0}.xml", executionID));

            // Order 1001 with item sequence 2 gives the key "1001-2", which is stored as the job's
            // Order custom value.
            var orderKey = String.Format("{0}-{1}", order.OrderNumber, item.Seq);
            // The queue name comes from the "impostrip_QueueName" attribute, falls back to the
            // product name, and is then sanitized. For example, "Flyers A5 (x)" becomes
            // "Flyers-A5-x".
            var queueName = GetItemAttributeValue("impostrip_QueueName", "");
            if (String.IsNullOrEmpty(queueName))
            {
                queueName = product.ProductName;
            }
            queueName = RemoveSpecialCharacters(queueName);
            XmlElement printJob = null;
            XmlElement redirection;
            // The first instance of an execution starts a new document; later ones continue the
            // saved one.
            if (!File.Exists(_tempFilePath))
            {
                var root = _xml.CreateElement("UltimateImposition");
                _xml.AppendChild(root);

                redirection = _xml.CreateElement("Redirection");
                root.AppendChild(redirection);
            }
            else
            {
                _xml.Load(_tempFilePath);
                redirection = (XmlElement)_xml.SelectSingleNode("//UltimateImposition/Redirection");

                // In batched mode, {1} puts the order key into a predicate on the PrintJob and {0}
                // puts the queue name into the Name test. Without batching, the predicate is
                // omitted and only the queue name is matched.
                var matchedName = (XmlElement)_xml.SelectSingleNode(String.Format("//UltimateImposition/Redirection/PrintJob" + (batched ? "[CustomValues/CustomValue[@key='Order' and @value='{1}']]" : "") + "/QueueName/Name[.='{0}']", queueName, orderKey));
                // Finds the order key on any PrintJob, whatever its queue name.
                var jobOrderKeyNode = (XmlElement)_xml.SelectSingleNode(String.Format("//UltimateImposition/Redirection/PrintJob/CustomValues/CustomValue[@key='Order' and @value='{0}']", orderKey));

                if (matchedName != null)
                {
                    // In batched mode the queue is matched only on a PrintJob carrying the order
                    // key, so the job reused is the one owning both.
                    if (!batched || jobOrderKeyNode != null)
                    {
                        // Goes up from Name to QueueName and then to its PrintJob.
                        printJob = (XmlElement)matchedName.ParentNode.ParentNode;
                        _documents = (XmlElement)printJob.GetElementsByTagName("Documents")[0];
                    }
                }

            }

            // A new job is needed when there is no saved file or no match. Its JobID is either the
            // order key or its position: with two jobs already present it gets "3".
            if (printJob == null)
            {
                printJob = _xml.CreateElement("PrintJob");
                printJob.Attributes.Append(CreateAttribute("JobID", _params.UserOrderNumberItemSeqAsID ? String.Format("{0}-{1}", order.OrderNumber, item.Seq) : (redirection.ChildNodes.Count + 1).ToString()));
                var queueNameElement = _xml.CreateElement("QueueName");
                var nameElement = _xml.CreateElement("Name");
                nameElement.InnerText = queueName;
                queueNameElement.AppendChild(nameElement);

                printJob.AppendChild(queueNameElement);
                var customValues = _xml.CreateElement("CustomValues");
                var customValue = _xml.CreateElement("CustomValue");
                customValue.Attributes.Append(CreateAttribute("key", "Order"));
                customValue.Attributes.Append(CreateAttribute("value", orderKey));
                customValues.AppendChild(customValue);

                printJob.AppendChild(customValues);
                _documents = _xml.CreateElement("Documents");
                printJob.AppendChild(_documents);

                // The new job only reaches disk when a Process method saves the document.
                redirection.AppendChild(printJob);
            }
        }

        /// <summary>
        /// Proofs add nothing to the imposition file.
        /// </summary>
        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {

        }

        /// <summary>
        /// Each generated name becomes a DocFile in this job, and file and sourceFiles are not
        /// used. Saving after every call lets the next instance in the execution load these
        /// entries.
        /// </summary>
        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            foreach (var f in generatedFileNames)
            {
                AddDocFile(f);
            }
            _xml.Save(_tempFilePath);
        }

        /// <summary>
        /// Adds assets the same way as generated files, and saves.
        /// </summary>
        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            foreach (var f in generatedFileNames)
            {
                AddDocFile(f);
            }
            _xml.Save(_tempFilePath);
        }

        /// <summary>
        /// Adds uploaded files the same way as generated files, and saves.
        /// </summary>
        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            foreach (var f in generatedFileNames)
            {
                AddDocFile(f);
            }
            _xml.Save(_tempFilePath);
        }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {
        }

        public string[] ExecutionFinished(Guid executionID)
        {
            if (File.Exists(_tempFilePath))
            {
                // File.Move throws if a file with that name already exists at ControlFilePath. If
                // no file was ever processed, nothing is moved and nothing is reported.
                File.Move(_tempFilePath, ControlFilePath);
                return new[] { ControlFilePath };
            }
            return null;
        }
        /// <summary>
        /// Checks the item's pricing attributes first, matching the key without regard to case. An
        /// empty or missing value falls back to the first product attribute with that name, and
        /// then to defaultValue.
        /// </summary>
        private string GetItemAttributeValue(string key, string defaultValue = "")
        {
            String value = null;
            //looking for it in the pricing parameters
            if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
            {
                value = Convert.ToString(_item.PricingParameters.Attributes.Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Value).FirstOrDefault());
            }
            if (String.IsNullOrEmpty(value))
            {
                value = _product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();
            }
            return value ?? defaultValue;
        }
        /// <summary>
        /// Removes every character except ASCII letters, digits, space, underscore and hyphen, then
        /// turns spaces into hyphens.
        /// </summary>
        private string RemoveSpecialCharacters(string source)
        {
            Regex reg = new Regex(@"[^a-zA-Z0-9 _-]");
            return reg.Replace(source, String.Empty).Replace(" ", "-").Replace("'","");
        }

        /// <summary>
        /// Each DocFile uses all pages of the file and carries the item quantity, so a 250-copy
        /// item gives &lt;Quantity&gt;250&lt;/Quantity&gt;.
        /// </summary>
        private void AddDocFile(string path)
        {
            var doc = _xml.CreateElement("DocFile");
            var docName = _xml.CreateElement("FullPathName");
            docName.InnerText = path;
            doc.AppendChild(docName);

            var docRange = _xml.CreateElement("PageRange");
            docRange.Attributes.Append(CreateAttribute("UseAllPages", "true"));
            doc.AppendChild(docRange);
            var docQuantity = _xml.CreateElement("Quantity");
            docQuantity.InnerText = String.Format("{0}", _item.Quantity);
            doc.AppendChild(docQuantity);
            _documents.AppendChild(doc);
        }
        /// <summary>
        /// Attributes are created from _xml, so they belong to the same document as the elements
        /// they are added to.
        /// </summary>
        private XmlAttribute CreateAttribute(string name, string value)
        {
            XmlAttribute att = _xml.CreateAttribute(name);
            att.Value = value;
            return att;
        }
    }
}
