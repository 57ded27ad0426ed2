/*
 * Fetches the legacy control data for one order item over REST, serializes it to indented UTF-8
 * XML with two leading comments giving the tool version and OS, and keeps the text in memory.
 * Nothing touches disk until ExecutionFinished writes that text to a per-item file, so the
 * constructor does all the work and must succeed first. The file-processing hooks do nothing here.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Ellalix.Cyrorel.Tools.AWI.Communication.Rest;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class CyrorelSoapControlFileGenerator : IControlFileGenerator
    {
        /// <summary>
        /// Holds the finished XML text from the constructor until ExecutionFinished writes it out.
        /// </summary>
        private readonly StringWriter _stringWriter;
        public bool SkipFileDownload { get { return false; } }
        public ControlFileType Type { get { return ControlFileType.None; } }
        public string ControlFilePath { get; }
        public bool RenameFiles { get { return false; } }

        public CyrorelSoapControlFileGenerator(OrderInfo order, OrderInfoItem item, string controlFilePath)
        {
            try
            {
                // One file per item, e.g. "Cyrorel_1001-2.xml".
                ControlFilePath = Path.Combine(controlFilePath, $"Cyrorel_{order.OrderNumber}-{item.Seq}.xml");

                _stringWriter = new StringWriter();
                // Throws into the catch below if the REST call fails, so no generator is built for
                // the item.
                CyrorelXml cyrorelXml = CyrorelRestAPI.GetLegacyControl(order.OrderID, item.ItemId);
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "\t",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace
                };

                byte[] bytes = null;
                // Passing false means no byte-order mark is written, so decoding the bytes later
                // puts no stray BOM character at the start of the stored text.
                UTF8Encoding encoding = new UTF8Encoding(false);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    XmlWriter writer = XmlWriter.Create(new StreamWriter(memoryStream, encoding), settings);
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(CyrorelXml));
                    // Written before Serialize so both comments come ahead of the root element.
                    writer.WriteComment($"AWI Version {ApplicationContext.GetAppVersion()}");
                    writer.WriteComment($"Platform {ApplicationContext.GetOS()}");

                    xmlSerializer.Serialize(writer, cyrorelXml);
                    // The whole stream is copied out from position 0 before the using block
                    // disposes it.
                    bytes = new byte[memoryStream.Length];
                    memoryStream.Position = 0;
                    memoryStream.Read(bytes, 0, bytes.Length);
                }
                _stringWriter.Write(encoding.GetString(bytes));
            }
            catch (Exception exc)
            {
                // The logged error gets the order-item number appended to the message, e.g.
                // "timeout 1001-2". The bare throw then rethrows the original exception unchanged
                // to the caller.
                Exception exception = new Exception(exc.Message + " " + order.OrderNumber + "-" + item.Seq);
                SQLiteUtils.GetInstance().Insert(new Error(exception));
                throw;
            }
        }

        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        { }

        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        { }

        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        { }

        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        { }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        { }

        public string[] ExecutionFinished(Guid executionID)
        {
            // Replaces any file already at the path. Returns null, so no file list is reported
            // back.
            File.WriteAllText(ControlFilePath, _stringWriter.ToString());

            return null;
        }
    }
}
