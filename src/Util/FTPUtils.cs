/*
 * Runs single FTP operations against the host, port and credentials of an FtpProfile: uploading a
 * local file, probing for a remote directory and creating one. Each call opens its own
 * FtpWebRequest. The two directory methods report failure as false instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    public class FTPUtils
    {
        public static void UploadFile(FtpProfile profile, string file, string destFolder)
        {
            // destFolder becomes the full target path of the upload. A leading slash is added if
            // missing and backslashes become forward slashes; the local file name isn't appended.
            var request = (FtpWebRequest)WebRequest.Create(("ftp://" + profile.Host + ":" + profile.Port + (destFolder.StartsWith("/") ? destFolder : ("/" + destFolder))).Replace("\\","/"));
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = new NetworkCredential(profile.UserName, profile.Password);
            request.UseBinary = true;
            request.UsePassive = profile.Passive;
            // The whole file is read into memory so ContentLength can be set before the request
            // stream is opened.
            byte[] fileContents = File.ReadAllBytes(file);
            request.ContentLength = fileContents.Length;
            using (Stream rs = request.GetRequestStream())
            {
                rs.Write(fileContents, 0, fileContents.Length);
            }

            var response = (FtpWebResponse)request.GetResponse();
            response.Close();
        }

        public static bool DirectoryExists(FtpProfile profile, string directory)
        {
            // A trailing slash is added so the path is listed as a directory. Any WebException,
            // including a login or connection failure, is reported as false, not only a missing
            // directory.
            var request = (FtpWebRequest)WebRequest.Create("ftp://" + profile.Host + ":" + profile.Port + (directory.StartsWith("/") ? directory : ("/" + directory)) + (directory.EndsWith("/")?"":"/"));
            request.Method = "NLST";
            request.Credentials = new NetworkCredential(profile.UserName, profile.Password);

            try
            {
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException)
            {
                return false;
            }                        
        }

        public static bool CreateDirectory(FtpProfile profile, string directory)
        {
            try
            {
                var request = WebRequest.Create("ftp://" + profile.Host + ":" + profile.Port + (directory.StartsWith("/") ? directory : ("/" + directory)));
                request.Method = WebRequestMethods.Ftp.MakeDirectory;
                request.Credentials = new NetworkCredential(profile.UserName, profile.Password);
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Any failure, such as a server refusal or a connection error, gives false rather
                // than an exception.
                return false;
            }                         
        }
    }
}
