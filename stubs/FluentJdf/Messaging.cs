// Stand-in for the FluentJdf library: the JMF message builder and its HTTP transmission the control-file generators call.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using FluentJdf.LinqToJdf.Builder;
using FluentJdf.LinqToJdf.Builder.Jdf;
using FluentJdf.LinqToJdf.Builder.Jmf;

namespace FluentJdf.LinqToJdf.Builder.Jmf
{
    public class JmfNodeBuilder
    {
        internal JmfNodeBuilder(Messaging.Message message)
        {
            Message = message;
        }

        public Messaging.Message Message { get; }

        public AttributeBuilder With() => new AttributeBuilder(Message.Root, null);

        public JmfCommandBuilder AddCommand()
        {
            var command = new XElement(Names.Jdf + "Command", new XAttribute("ID", "C" + Guid.NewGuid().ToString("N")));
            Message.Root.Add(command);
            return new JmfCommandBuilder(command);
        }
    }

    public class JmfCommandBuilder : GenericJdfBuilder
    {
        internal JmfCommandBuilder(XElement command) : base(command) { }

        public JmfCommandBuilder SubmitQueueEntry()
        {
            Element.SetAttributeValue("Type", "SubmitQueueEntry");
            return this;
        }
    }
}

namespace FluentJdf.Messaging
{
    public interface IJmfResult
    {
        bool IsSuccess { get; }
        TransmissionPartCollection TransmissionPartCollection { get; }
    }

    public class TransmissionPartCollection
    {
        /// <summary>The JMF the receiver replied with, or null when the reply was not XML.</summary>
        public Message Message { get; internal set; }
    }

    public class Message
    {
        private class Result : IJmfResult
        {
            public bool IsSuccess { get; set; }
            public TransmissionPartCollection TransmissionPartCollection { get; set; }
        }

        internal Message(XElement root)
        {
            Root = root;
        }

        internal XElement Root { get; }

        public static JmfNodeBuilder Create() => new JmfNodeBuilder(new Message(new XElement(Names.Jdf + "JMF", new XAttribute("Version", "1.3"))));

        /// <summary>
        /// Posts the JMF and reads the reply. It succeeds on an HTTP success whose reply is XML with
        /// no ReturnCode other than 0.
        /// </summary>
        public IJmfResult Transmit(string url)
        {
            string reply;
            bool success = true;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/vnd.cip4-jmf+xml";
                try
                {
                    reply = client.UploadString(url, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + Root);
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    success = false;
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                        reply = reader.ReadToEnd();
                }
            }
            XElement replyRoot = null;
            try { replyRoot = XElement.Parse(reply); }
            catch (XmlException) { }
            success &= replyRoot != null && replyRoot.Elements().All(e => ((string)e.Attribute("ReturnCode") ?? "0") == "0");
            return new Result { IsSuccess = success, TransmissionPartCollection = new TransmissionPartCollection { Message = replyRoot == null ? null : new Message(replyRoot) } };
        }

        public override string ToString() => Root.ToString();
    }
}
