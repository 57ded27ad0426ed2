/*
 * Builds a multipart/form-data body in memory from a name-to-value map and posts it with
 * HttpWebRequest. Each entry becomes one part. A FileParameter value becomes a file part carrying
 * its bytes, and any other value is written through its string form. The whole body is buffered
 * first, so ContentLength can be set before the request stream is opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    /// <summary>
    /// Posts plain fields and files as multipart/form-data.
    /// </summary>
    public static class FormUpload
    {
        /// <summary>
        /// Holds one file's bytes, the name sent in the filename attribute and its content type. A
        /// null content type is sent as application/octet-stream.
        /// </summary>
        public class FileParameter
        {
            public FileParameter(byte[] file, string fileName, string contentType)
            {
                File = file;
                FileName = fileName;
                ContentType = contentType;
            }

            public byte[] File { get; }
            public string FileName { get; }
            public string ContentType { get; }
        }

        /// <summary>
        /// An error status comes back as the response rather than as an exception, so callers can
        /// read the server's message.
        /// </summary>
        public static HttpWebResponse MultipartFormDataPost(string url, string userAgent, Dictionary<string, object> postParameters)
        {
            // A new boundary is made for each request, and the same string must appear in every
            // part delimiter and in the Content-Type header below.
            string boundary = "----AWI" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            foreach (var parameter in postParameters)
            {
                var file = parameter.Value as FileParameter;
                Write(body, file == null
                    ? $"--{boundary}\r\nContent-Disposition: form-data; name=\"{parameter.Key}\"\r\n\r\n{parameter.Value}"
                    : $"--{boundary}\r\nContent-Disposition: form-data; name=\"{parameter.Key}\"; filename=\"{file.FileName}\"\r\nContent-Type: {file.ContentType ?? "application/octet-stream"}\r\n\r\n");
                if (file != null)
                    body.Write(file.File, 0, file.File.Length);
                // Every part, whether text or file, ends with CRLF before the next delimiter. The
                // closing delimiter then adds two trailing dashes.
                Write(body, "\r\n");
            }
            Write(body, $"--{boundary}--\r\n");

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = userAgent;
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream())
                body.WriteTo(stream);
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                return response;
            }
        }

        private static void Write(Stream stream, string text)
        {
            // Field values, names and file names are encoded as UTF-8 bytes, while file contents
            // go in raw.
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
