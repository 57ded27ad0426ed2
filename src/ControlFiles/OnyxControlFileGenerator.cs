/*
 * Sends each file collected for one order item to an Onyx RIP as a separate print job. The three
 * Process hooks only record generated-file names by source kind. OrderItemProcessed must run after
 * them: it reads the RIP device and optional quickset from item or product attributes, builds a
 * job XML with fixed print settings and customer metadata, and posts each file with that XML as a
 * multipart form. A missing device name, a missing server URL, a send failure or a non-200 reply
 * each throws an exception naming the order item, which ends the loop so no later files are sent.
 */
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Net;
using Ellalix.Cyrorel.Tools.AWI.Core;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class OnyxControlFileGenerator : IControlFileGenerator
    {
        public string ControlFilePath { get; }

        private readonly OrderInfoItem _item;
        private readonly OrderInfo _order;
        private readonly ProductData _product;
        private readonly Site _siteInfo;
        private readonly string _ripUrl;

        /// <summary>
        /// Maps a source kind ("generated", "asset", "uploaded") to the file names collected for
        /// it. Only OrderItemProcessed reads it.
        /// </summary>
        private readonly Dictionary<string, string[]> _downloadedFiles;

        public bool SkipFileDownload
        {
            get { return false; }
        }
        public ControlFileType Type
        {
            get { return ControlFileType.OnyxXML; }
        }
        public bool RenameFiles { get { return false; } }

        public OnyxControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, Site siteInfo, string controlFilePath, string serverURL)
        {
            ControlFilePath = controlFilePath;
            _item = item;
            _order = order;
            _product = product;
            _siteInfo = siteInfo;
            _ripUrl = serverURL;
            _downloadedFiles = new Dictionary<string, string[]>();
        }

        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        { }

        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (_downloadedFiles.ContainsKey("generated"))
            {
                // Union merges names from repeated calls and drops duplicates. A null array counts
                // as empty.
                _downloadedFiles["generated"] = _downloadedFiles["generated"].Union(generatedFileNames ?? new string[] { }).ToArray();
            }
            else
            {
                _downloadedFiles.Add("generated", generatedFileNames ?? new string[] { });
            }
        }

        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            if (_downloadedFiles.ContainsKey("asset"))
            {
                // Same as ProcessGeneratedFile, under the "asset" key.
                _downloadedFiles["asset"] = _downloadedFiles["asset"].Union(generatedFileNames ?? new string[] { }).ToArray();
            }
            else
            {
                _downloadedFiles.Add("asset", generatedFileNames ?? new string[] { });
            }
        }

        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (_downloadedFiles.ContainsKey("uploaded"))
            {
                // Same as ProcessGeneratedFile, under the "uploaded" key.
                _downloadedFiles["uploaded"] = _downloadedFiles["uploaded"].Union(generatedFileNames ?? new string[] { }).ToArray();
            }
            else
            {
                _downloadedFiles.Add("uploaded", generatedFileNames ?? new string[] { });
            }
        }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string jobName, string orderName)
        {
            // A CustomerStore site, in any letter case, uses the bare site name as company. Other
            // sites also append the orderer's login.
            bool isEstore = _siteInfo.SiteType.Equals("CustomerStore", StringComparison.InvariantCultureIgnoreCase);

            // Attribute lookups check the item's pricing parameters before product attributes. A
            // missing quickset is allowed and only drops the query string.
            string deviceName = GetItemAttributeValue("OnyxDeviceName");
            string quicksetName = GetItemAttributeValue("OnyxQuicksetName");
            if (string.IsNullOrEmpty(deviceName))
                throw new Exception($"Can't process the order item {order.OrderNumber}-{item.Seq}. OnyxDeviceName parameter is empty.");
            if (string.IsNullOrEmpty(this._ripUrl))
                throw new Exception($"Can't process the order item {order.OrderNumber}-{item.Seq}. RIP url parameter is empty.");

            // For example, server URL S, device "P1" and quickset "Q" give
            // S/onyx/printers/P1/jobs?quickset=Q. Trailing slashes on S are trimmed so only one
            // separates the path. The names are inserted as they are, without URL encoding.
            string jobsUrl = $"{_ripUrl.TrimEnd('/')}/onyx/printers/{deviceName}/jobs" + (string.IsNullOrEmpty(quicksetName) ? "" : $"?quickset={quicksetName}");

            // A login containing '@' is cut before it, so site "Main" with login "pat" or one
            // starting "pat@" yields "Main pat".
            string companyName = _siteInfo.SiteName + (isEstore ? "" : $" {(order.OrderedBy.Login.Contains("@") ? order.OrderedBy.Login.Substring(0, order.OrderedBy.Login.IndexOf('@')) : order.OrderedBy.Login)}");
            // The counter runs across all keys, numbering every file sent for the item. For
            // example, three files for item 1001-2 become jobs 1001-2-1, 1001-2-2 and 1001-2-3,
            // while a single file is just 1001-2.
            int counter = 1;
            foreach (string key in _downloadedFiles.Keys)
            {
                foreach (string file in _downloadedFiles[key])
                {
                    // The suffix is added only when more than one file was collected, so each
                    // file sent gets its own job name.
                    string customJobName = $"{order.OrderNumber}-{item.Seq}" + (_downloadedFiles.Values.Sum(f => f.Length) > 1 ? $"-{counter}" : "");

                    XmlDocument doc = new XmlDocument();

                    // The job element is never attached to doc. Its OuterXml alone is sent as the
                    // jobparams field.
                    XmlElement parameters = doc.CreateElement("job");

                    ObjectExtensions.AddElement(doc, "printer_media", "false", parameters);
                    // The copy count comes from the item quantity cast to int.
                    ObjectExtensions.AddElement(doc, "copies", ((int)item.Quantity).ToString(), parameters);
                    ObjectExtensions.AddElement(doc, "hold_for_operator", "false", parameters);
                    ObjectExtensions.AddElement(doc, "delete_after_processing", "false", parameters);
                    ObjectExtensions.AddElement(doc, "archive_setting", "0", parameters);
                    ObjectExtensions.AddElement(doc, "print_reflection", "false", parameters);
                    ObjectExtensions.AddElement(doc, "registration_marks", "false", parameters);
                    ObjectExtensions.AddElement(doc, "crop_marks", "false", parameters);
                    XmlElement overlapMarks = ObjectExtensions.AddElement(doc, "overlap_marks", "false", parameters);
                    ObjectExtensions.AddAttribute(overlapMarks, "top", "true");
                    ObjectExtensions.AddAttribute(overlapMarks, "bottom", "true");
                    ObjectExtensions.AddAttribute(overlapMarks, "left", "true");
                    ObjectExtensions.AddAttribute(overlapMarks, "right", "true");
                    ObjectExtensions.AddElement(doc, "crop_outline", "false", parameters);
                    ObjectExtensions.AddElement(doc, "print_label", "true", parameters);
                    ObjectExtensions.AddElement(doc, "large_text", "false", parameters);

                    // Job metatada
                    XmlElement metadata = ObjectExtensions.AddElement(doc, "job_metadata", "", parameters);
                    // meta_jobnum takes the OrderID, not the order number used in job names.
                    ObjectExtensions.AddAttribute(metadata, "meta_jobnum", order.OrderID.ToString());
                    ObjectExtensions.AddAttribute(metadata, "meta_company", $"{companyName}");
                    ObjectExtensions.AddAttribute(metadata, "meta_customer", $"{order.OrderedBy.FirstName} {order.OrderedBy.LastName}");

                    ObjectExtensions.AddElement(doc, "custom_job_name", $"{customJobName}", parameters);

                    // Job printing info
                    ObjectExtensions.AddElement(doc, "meta_company", $"{companyName}", parameters);
                    // Company and customer appear twice: as attributes of job_metadata and as
                    // direct children of job.
                    ObjectExtensions.AddElement(doc, "meta_customer", $"{order.OrderedBy.FirstName} {order.OrderedBy.LastName}", parameters);

                    // The whole file is read into memory before the post.
                    FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                    byte[] fileBytes = new byte[fs.Length];

                    fs.Read(fileBytes, 0, fileBytes.Length);
                    fs.Close();

                    Dictionary<string, object> postParameters = new Dictionary<string, object>();
                    postParameters.Add("jobfilename", (new FileInfo(file)).Name);
                    // The uploaded part is named with the job name and typed as PDF whatever the
                    // file holds. The jobfilename field carries the real file name.
                    postParameters.Add("jobfile", new FormUpload.FileParameter(fileBytes, customJobName, "application/pdf"));
                    postParameters.Add("jobparams", parameters.OuterXml);

                    HttpWebResponse webResponse = null;
                    string responseMessage = string.Empty;
                    try
                    {
                        // Any exception from sending or reading the reply is rethrown as a new
                        // exception carrying the order-item number and the original message. The
                        // original exception is not attached as an inner exception.
                        webResponse = FormUpload.MultipartFormDataPost(jobsUrl, "AWI", postParameters);
                        using (var sr = new StreamReader(webResponse.GetResponseStream()))
                            responseMessage = sr.ReadToEnd();
                        webResponse.Close();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Can't process the order item {order.OrderNumber}-{item.Seq}. Error while sending the request to Onyx RIP: " + ex.Message);
                    }

                    // Any status other than 200 OK fails the item, including other success codes,
                    // and the reply body becomes the message.
                    if (webResponse != null && webResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"Can't process the order item {order.OrderNumber}-{item.Seq}. Onyx RIP returned an error: " + responseMessage);
                    }

                    // Advances only after a successful send, so job numbers stay consecutive.
                    counter++;
                }
            }
        }

        /// <summary>
        /// Jobs are already sent in OrderItemProcessed, so nothing is written and no file list is
        /// returned.
        /// </summary>
        public string[] ExecutionFinished(Guid executionID)
        { return null; }

        /// <summary>
        /// Collects the names of the item's pricing parameters, then product attributes, that start
        /// with the prefix in any case and have a non-blank value. Names are lowercased and each is
        /// kept once.
        /// </summary>
        private string[] GetAllAvailableAttributesWithPrefix(string prefix)
        {
            IList<string> result = new List<string>();

            // Load from the pricing parameters
            if (_item.PricingParameters.Attributes != null)
            {
                foreach (string attribute in _item.PricingParameters.Attributes.Where(x => x.Key != null && x.Value != null && x.Value.ToString().Trim().Length > 0 && x.Key.ToString().StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Key.ToString()))
                {
                    if (!result.Contains(attribute.ToLower()))
                        result.Add(attribute.ToLower());
                }
            }

            // Load from Product attributes
            if (_product.Attributes != null)
            {
                foreach (string attribute in _product.Attributes.Where(x => x.AttributeName != null && x.AttributeValue != null && x.AttributeValue.ToString().Trim().Length > 0 && x.AttributeName.ToString().StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.AttributeName))
                {
                    if (!result.Contains(attribute.ToLower()))
                        result.Add(attribute.ToLower());
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Matches the key in any letter case. The item's first matching pricing parameter wins. If
        /// that is missing or empty, the first matching product attribute is used, and defaultValue
        /// is returned only when that is null too.
        /// </summary>
        internal string GetItemAttributeValue(string key, string defaultValue = "")
        {
            string result = null;

            // Check the pricing parameters first
            if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
            {
                // Convert.ToString turns the value into text. A missing match yields null or an
                // empty string, and the next check treats both as not found.
                result = Convert.ToString(_item.PricingParameters.Attributes.Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Value).FirstOrDefault());
            }

            // Check Attributes of Product
            if (string.IsNullOrEmpty(result))
            {
                // A null product attribute list, or an attribute with a null name, finds nothing.
                result = _product.Attributes?.Where(x => key.Equals(x.AttributeName, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();
            }

            return result ?? defaultValue;
        }
    }
}
