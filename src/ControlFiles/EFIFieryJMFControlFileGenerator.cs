/*
 * Extends the base control file generator so that the ticket it builds is also submitted to a
 * print server over JMF. Each of the three Process calls appends one numbered RunList partition
 * per source PDF, with the LayoutElement and FileSpec embedded inside the partition, and all three
 * share one run counter. ExecutionFinished is meant to run after those calls: it writes the base
 * class's ticket to ControlFilePath, resolves the JMF URL and uploads it, returning error strings
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using FluentJdf.LinqToJdf;
using FluentJdf.LinqToJdf.Builder;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class EFIFieryJMFControlFileGenerator : EFIFieryControlFileGenerator
    {
        public override ControlFileType Type => ControlFileType.EFIFieryJMF;

        /// <summary>
        /// Fallback server URL; an item or product "jdf_jmf_url" attribute takes precedence in
        /// ExecutionFinished.
        /// </summary>
        public string JMFServer { get; }

        /// <summary>
        /// Next Run value shared by all three Process methods, so runs number 1, 2, 3 across them
        /// in call order.
        /// </summary>
        private int runNumber = 1;

        public EFIFieryJMFControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, string serverURL)
            : base(order, item, product, controlFilePath)
        {
            JMFServer = serverURL;
        }

        /// <summary>
        /// A null source path gives an empty URL and an empty array adds nothing; the LayoutElement
        /// lives inside the partition instead of being referenced by ID.
        /// </summary>
        public override void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (sourceFiles.Length > 0)
            {
                foreach (string sourceFile in sourceFiles)
                {
                    Runlist.AddNode(Element.RunList).With().Attribute("Run", runNumber.ToString()).AddNode(Element.LayoutElement).With()
                        .Attribute("Class", "Parameter")
                        .Attribute("Status", "Available")                   
                        .AddNode(Element.FileSpec).With()
                        .Attribute("MimeType", "application/pdf")
                        .Attribute("URL", sourceFile ?? "");
                    runNumber++;
                }
            }
        }

        /// <summary>
        /// Same steps as ProcessGeneratedFile, continuing the shared counter.
        /// </summary>
        public override void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            if (sourceFiles.Length > 0)
            {
                foreach (string sourceFile in sourceFiles)
                {
                    Runlist.AddNode(Element.RunList).With().Attribute("Run", runNumber.ToString()).AddNode(Element.LayoutElement).With()
                        .Attribute("Class", "Parameter")
                        .Attribute("Status", "Available")
                        .AddNode(Element.FileSpec).With()
                        .Attribute("MimeType", "application/pdf")
                        .Attribute("URL", sourceFile ?? "");
                    runNumber++;
                }
            }
        }

        /// <summary>
        /// Same steps for uploaded files, again continuing the shared counter.
        /// </summary>
        public override void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (sourceFiles.Length > 0)
            {
                foreach (string sourceFile in sourceFiles)
                {
                    Runlist.AddNode(Element.RunList).With().Attribute("Run", runNumber.ToString()).AddNode(Element.LayoutElement).With()
                        .Attribute("Class", "Parameter")
                        .Attribute("Status", "Available")
                        .AddNode(Element.FileSpec).With()
                        .Attribute("MimeType", "application/pdf")
                        .Attribute("URL", sourceFile ?? "");
                    runNumber++;
                }
            }
        }

        /// <summary>
        /// Without the permission nothing is written or sent and a single error is returned; any
        /// exception from writing or uploading becomes one error prefixed by the resource message.
        /// </summary>
        public override string[] ExecutionFinished(Guid executionID)
        {
            List<string> errors = new List<string>();

            if (ApplicationContext.CurrentSubscriber.Permissions.CanUseCanon)
            {
                try
                {
                    File.WriteAllText(ControlFilePath, JDFTicket.ToString());

                    var jmfServerURL = GetItemAttributeValue("jdf_jmf_url", JMFServer);

                    errors.AddRange(JDFExtensions.UploadJMF(jmfServerURL, ControlFilePath, Order, OrderItem));
                }
                catch (Exception exc)
                {
                    errors.Add(Resources.JMFError + exc.Message);
                }
            }
            else
            {
                errors.Add("JMF: Subscriber does not have access to EFI JMF Control File");
            }

            return errors.ToArray();
        }
    }
}
