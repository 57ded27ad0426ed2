/*
 * Extension helpers for building JDF and JMF with FluentJdf: they add Comment, AuditPool and
 * GeneralID nodes and declare an xmlns prefix on an element. UploadJMF submits a job. It uploads
 * the JDF through the REST API, writes a SubmitQueueEntry JMF next to it that points to the
 * returned URL, sends it, and stores the reply. It returns its steps as log lines rather than
 * throwing.
 */
using FluentJdf.LinqToJdf;
using FluentJdf.LinqToJdf.Builder.Jdf;
using FluentJdf.LinqToJdf.Builder.Resource;
using System.Xml.Linq;
using FluentJdf.LinqToJdf.Builder.Jmf;
using System;
using FluentJdf.Messaging;
using System.IO;
using Ellalix.Cyrorel.Tools.AWI.Communication.Rest;
using System.Collections.Generic;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Properties;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public static class JDFExtensions
    {
        /// <summary>
        /// The ID is "CM_" followed by the GUID in "N" format, which is 32 hex digits without
        /// hyphens, so every comment gets a different ID.
        /// </summary>
        public static void AddComment(this IJdfNodeBuilder jdf, string name, string value) {
            jdf.RootJdfNode.AddNode(Element.Comment)
                .With()
                    .Attribute("ID", "CM_" + Guid.NewGuid().ToString("N"))
                    .Attribute("Name",name)
                .Element.Value = value;
        }

        /// <summary>
        /// Uses the same "CM_" ID scheme and records the application version and the local time in
        /// round-trip "o" format.
        /// </summary>
        public static void AddAuditInformation(this IJdfNodeBuilder jdf)
        {
            jdf.RootJdfNode.AddNode(Element.AuditPool)
                .With()
                    .Attribute("ID", "CM_" + Guid.NewGuid().ToString("N"))
                    .Attribute("AgentVersion", ApplicationContext.GetAppVersion())
                    .Attribute("TimeStamp", DateTime.Now.ToString("o"));
        }

        /// <summary>
        /// Adds a GeneralID child to the resource, with name as IDUsage and value as IDValue.
        /// </summary>
        public static void AddGeneralID(this ResourceNodeBuilder nodeBuilder, string name, string value) {
            nodeBuilder.With()
                .AddNode(Element.GeneralID)
                    .With()
                        .Attribute("IDUsage",name)
                        .Attribute("IDValue",value);
        }

        /// <summary>
        /// For key "xsi" this writes an xmlns:xsi attribute, replacing one that already exists. The
        /// element is returned so calls can be chained.
        /// </summary>
        public static XElement AddNamespace(this XElement element, string key, string nameSpace) {
            element.AddOrReplaceAttribute(new XAttribute(XNamespace.Xmlns + key, nameSpace));
            return element;
        }

        /// <summary>
        /// Any exception raised here, including from upload or transmission, is caught and ends up
        /// as a log line.
        /// </summary>
        public static string[] UploadJMF(string urlJMF, string controlFileLocation, OrderInfo order, OrderInfoItem item) {
            List<string> logging = new List<string>();
            try
            {
                string jdfUrl = CyrorelRestAPI.UploadJDF(controlFileLocation,item.ItemId);
                // The REST reply may come back quoted, so quotes are stripped before checking for
                // an empty URL.
                if (!String.IsNullOrEmpty(jdfUrl.Replace("\"",""))) {

                    var jmfTree = Message.Create();
                    jmfTree
                        .With()
                        .Attribute("Sender", order.OrderedBy.Login ?? (order.OrderedBy.FirstName + " " + order.OrderedBy.LastName))
                        .Attribute("TimeStamp", DateTime.Now.ToString("o"))
                        .Attribute("Version", "1.3");
                    jmfTree.AddCommand()
                        .SubmitQueueEntry()
                        .AddNode(name: "QueueSubmissionParams")
                        .With()
                        .Attribute("URL", jdfUrl.Replace("https", "http").Replace("\"", "")??"");
                    // The JMF path comes from replacing ".jdf", so "out/job.jdf" gives
                    // "out/job.jmf", and the reply is written to "out/job_response.jmf".
                    System.IO.File.WriteAllText(controlFileLocation.Replace(".jdf", ".jmf"), jmfTree.Message.ToString());
                    logging.Add(Resources.JFMFGeneratingFile + controlFileLocation.Replace(".jdf", ".jmf"));
                    logging.Add(Resources.JMFSendingFile + urlJMF);
                    IJmfResult jmfResult = jmfTree.Message.Transmit(urlJMF);
                    logging.Add(string.Format(Resources.JMFResponseFile, controlFileLocation.Replace(".jdf", ".jmf"),jmfResult.IsSuccess ? "Success" : "Failure"));
                    // A reply without a message throws, and the catch below turns that into an
                    // error log line.
                    if (jmfResult?.TransmissionPartCollection?.Message != null)
                    {
                        System.IO.File.WriteAllText(controlFileLocation.Replace(".jdf", "_response.jmf"), jmfResult.TransmissionPartCollection.Message.ToString());
                    }
                    else {
                        throw new Exception("Invalid JFM Response");
                    }
                }
                else
                {
                    // With no URL, nothing is written or sent.
                    logging.Add(Resources.JMFFailedCyrorel);
                }
            }
            catch (Exception ex)
            {
                logging.Add(Resources.JMFError + ex.Message);
            }
            return logging.ToArray();
        }
    }
}
