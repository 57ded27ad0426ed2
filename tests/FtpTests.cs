/*
 * Tests FTP profiles against a local FTP server: the connection probe, uploads of downloaded files
 * and control files to a profile's path, and keeping staged files when the upload fails. The
 * Process helper stores a profile and a catch-all rule, runs ProcessItems and collects the staged
 * paths from its Uploading status messages. Uploaded then lists what reached the server's folder
 * for the profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    /// <summary>
    /// FTP profiles against the pyftpdlib server .ci/run starts (AWI_FTP_PORT, user awi/awi, folder AWI_FTP_DIR).
    /// </summary>
    public class FtpTests
    {
        static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("AWI_FTP_PORT") ?? "2121");
        static readonly string Dir = Environment.GetEnvironmentVariable("AWI_FTP_DIR");

        /// <summary>
        /// Each profile gets a new random path, so every test uploads into its own folder on the
        /// server.
        /// </summary>
        static FtpProfile Profile(string password = "awi") => new FtpProfile
        {
            Name = "Test FTP", Host = "127.0.0.1", Port = Port, UserName = "awi", Password = password,
            Path = "/awi-" + Guid.NewGuid().ToString("N"), AllowFolderCreation = true
        };

        /// <summary>The probe FtpProfileForm's Test button sends; Save is enabled only when it returns.</summary>
        static void TestConnection(FtpProfile p)
        {
            var request = (FtpWebRequest)WebRequest.Create("ftp://" + p.Host + ":" + p.Port);
            request.UsePassive = p.Passive;
            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            request.Credentials = new NetworkCredential(p.UserName, p.Password);
            // GetResponse throws a WebException when login or listing fails; closing the response
            // at once is all the probe needs.
            request.GetResponse().Close();
        }

        [Fact]
        public void TestConnectsWithTheRightPasswordAndFailsWithAWrongOne()
        {
            TestConnection(Profile());
            var ex = Assert.Throws<WebException>(() => TestConnection(Profile("wrong")));
            // A wrong password is expected to fail at login, with status 530, NotLoggedIn.
            Assert.Equal(FtpStatusCode.NotLoggedIn, ((FtpWebResponse)ex.Response).StatusCode);
        }

        /// <summary>Stores the profile, runs Process with the rule, and checks the staging folders it uploaded from are gone (kept when the upload fails).</summary>
        static List<string> Process(FtpProfile profile, Action<Rule, int> destination, bool uploads = true)
        {
            Server.Login();
            var db = SQLiteUtils.GetInstance();
            profile.SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID;
            db.Insert(profile);
            var rule = new Rule
            {
                SubscriberID = profile.SubscriberID, Name = "Ftp", Type = RuleType.CatchAll, FilenamePattern = "",
                AttributesArray = new[] { RuleAttribute.DownloadUploadedFiles, RuleAttribute.DownloadGeneratedFiles }
            };
            // The callback fills the rule's destination fields with the profile's Id before the
            // rule is stored.
            destination(rule, profile.Id);
            db.Insert(rule);
            var staged = new List<string>();
            var process = new ProcessItems();
            // For a status Uploading <path> to <target>, the path starts after the 10 characters
            // of "Uploading " and ends at the first " to ". So "Uploading C:\s\card.pdf to /awi-x"
            // yields C:\s\card.pdf.
            process.StatusChanged += (s, e) => { if (e.Status.StartsWith("Uploading ")) staged.Add(e.Status.Substring(10, e.Status.IndexOf(" to ") - 10)); };
            process.Process();
            Assert.NotEmpty(staged);
            // After a successful upload each staged file's folder is expected to be deleted; the
            // failing test passes false to skip this check.
            if (uploads) Assert.All(staged, f => Assert.False(Directory.Exists(Path.GetDirectoryName(f))));
            return staged;
        }

        static string[] Uploaded(FtpProfile profile) =>
            Directory.GetFiles(Path.Combine(Dir, profile.Path.TrimStart('/')), "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray();

        [Fact]
        public void DownloadedFilesAreUploadedToTheProfilePath()
        {
            var profile = Profile();
            Process(profile, (r, id) => { r.DownloadFile = true; r.DestinationProfile = id; });
            Assert.Contains("card.pdf", Uploaded(profile));
        }

        [Fact]
        public void ControlFileIsUploadedToTheExistingProfilePathWithoutFolderCreation()
        {
            var profile = Profile();
            // Without folder creation, the profile's folder is made on the server side beforehand,
            // so the upload only has to write into it.
            profile.AllowFolderCreation = false;
            Directory.CreateDirectory(Path.Combine(Dir, profile.Path.TrimStart('/')));
            var folder = Sample.Folder();
            Process(profile, (r, id) =>
            {
                r.DownloadFile = true; r.DestinationPath = folder; r.GenerateControlFile = true;
                r.ControlFileType = ControlFileType.Ergosoft; r.ControlFileDestinationProfile = id;
            });
            // The rule writes locally to the scratch folder and sends the control file, expected
            // as .xml, through the profile.
            Assert.NotEmpty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
            Assert.Contains(Uploaded(profile), f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void FailedUploadKeepsTheStagedFiles()
        {
            // The wrong password makes the upload fail, so the staged files are expected to still
            // exist.
            var staged = Process(Profile("wrong"), (r, id) => { r.DownloadFile = true; r.DestinationProfile = id; }, false);
            Assert.All(staged, f => Assert.True(File.Exists(f)));
        }
    }
}
