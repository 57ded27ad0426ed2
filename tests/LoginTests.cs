/*
 * Drives the login dialog and the main form on the UI thread through the Ui helpers. The tests
 * check what a login leaves behind: brand, support details, loaded grids, the chosen subscriber,
 * stored credentials and the recorded app version. Open first makes sure a session is logged in,
 * then shows a new dialog modally through Ui.Post, so the test thread keeps working while it waits
 * for the dialog to appear. Tests that change the logged-in subscriber end by logging in again
 * through the dialog, which restores the shared state that later tests read.
 */
using System;
using System.Linq;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.UI;
using Ellalix.Cyrorel.Tools.AWI.UI.Controls;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Eto.Forms;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class LoginTests
    {
        /// <summary>
        /// This is read again on every use, so it reflects whichever subscriber the last login
        /// stored. Guid.Empty is the value checked after a refused login.
        /// </summary>
        static Guid Subscriber => ApplicationCredentials.Instance.Credentials.SubscriberId;

        static LoginDialog Open()
        {
            Ui.LoggedIn();
            var dlg = Ui.Run(() => new LoginDialog());
            // ShowModal blocks until the dialog closes, so it is posted rather than run. Ui.Wait
            // then polls until the dialog reports itself visible.
            Ui.Post(() => dlg.ShowModal());
            Ui.Wait(() => Ui.Run(() => dlg.Visible));
            return dlg;
        }

        /// <summary>
        /// Fills in user, password and server address, and clicks Connect when asked. It returns
        /// whether Connect is enabled after these edits, which is how the tests show that an empty
        /// field keeps it off.
        /// </summary>
        static bool Type(LoginDialog dlg, string user, string password, bool connect = false) => Ui.Run(() =>
        {
            Ui.Field<TextBox>(dlg, "loginBox").Text = user;
            Ui.Field<PasswordBox>(dlg, "passwordBox").Text = password;
            Ui.Field<TextBox>(dlg, "adminUrlBox").Text = Server.Url;
            var b = Ui.Field<Button>(dlg, "connectButton");
            if (connect) b.PerformClick();
            return b.Enabled;
        });

        // Logs in as anna through the dialog, which puts the program's shared state back.
        static void Connect(LoginDialog dlg)
        {
            Type(dlg, "anna", "anna123", true);
            // The dialog closing is taken as the sign that the login went through.
            Ui.Wait(() => !Ui.Run(() => dlg.Visible));
        }

        [Fact]
        public void LoginWithOneSubscriberShowsTheBrandAndLoadsTheData()
        {
            var main = Ui.LoggedIn();
            Assert.True(Ui.Run(() => Ui.Field<ImageView>(main, "brandLogo").Image != null));
            Assert.Equal("support@northwind.example", Ui.Run(() => Ui.Field<Label>(main, "supportEmailLabel").Text));
            Assert.Equal("+1 555 0100", Ui.Run(() => Ui.Field<Label>(main, "supportPhoneLabel").Text));
            // All three grids must have a data store once the login has loaded the data.
            Assert.True(Ui.Run(() => new[] { "_rulesGridView", "_processedItemsGridView", "_queuedItemsGridView" }.All(f => Ui.Field<EnhancedGridView>(main, f).GridView.DataStore != null)));
            // The first AppVersioning row must hold the program assembly's version.
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), SQLiteUtils.GetInstance().Table<AppVersioning>().First().Version);
        }

        [Fact]
        public void TwoSubscribersAreOfferedAndTheChosenOneIsLoggedIn()
        {
            var dlg = Open();
            Type(dlg, "ben", "ben123", true);
            var domains = Ui.Field<DropDown>(dlg, "domainOptions");
            // The domain list fills only after the first Connect, once the server has answered for
            // this user with two subscribers.
            Ui.Wait(() => Ui.Run(() => domains.Items.Count) == 2);
            var second = Ui.Run(() =>
            {
                domains.SelectedIndex = 1;
                Ui.Field<Button>(dlg, "connectButton").PerformClick();
                return domains.Items[1];
            });
            Ui.Wait(() => !Ui.Run(() => dlg.Visible));
            Assert.Equal("Harbor Graphics", second.Text);
            // The selected entry's key is the subscriber id as a string, and the login is expected
            // to store exactly that id.
            Assert.Equal(Guid.Parse(second.Key), Subscriber);
            // Logs in again as the default user so later tests do not run under the second
            // subscriber.
            Connect(Open());
        }

        [Fact]
        public void EmptyFieldsKeepConnectOffAndABadPasswordIsRefused()
        {
            Ui.LoggedIn();
            var domain = Settings.Default.AdminDomain;
            // With an empty admin domain the dialog must still show an https address. The setting
            // is put back as soon as the dialog is open.
            Settings.Default.AdminDomain = "";
            var dlg = Open();
            Settings.Default.AdminDomain = domain;
            Assert.StartsWith("https://", Ui.Run(() => Ui.Field<TextBox>(dlg, "adminUrlBox").Text));
            Assert.False(Type(dlg, "anna", ""));
            Assert.False(Type(dlg, "", "anna123"));
            // The refused login must show this message and leave the dialog open.
            Assert.Equal("Login failed. Check your login and password.", Ui.Answer(() => Type(dlg, "anna", "wrong", true)));
            Assert.True(Ui.Run(() => dlg.Visible));
            // After a refused login no subscriber is set, so Subscriber reads Guid.Empty.
            Assert.Equal(Guid.Empty, Subscriber);
            Type(dlg, "anna", "anna123");
            // An edit while the login runs keeps Connect off.
            Assert.False(Ui.Run(() =>
            {
                // The click and the edit happen in one UI-thread call, so the password changes
                // while the login started by the click is still running.
                Ui.Field<Button>(dlg, "connectButton").PerformClick();
                Ui.Field<PasswordBox>(dlg, "passwordBox").Text = "anna12";
                return Ui.Field<Button>(dlg, "connectButton").Enabled;
            }));
            // The login started with the correct password still completes and closes the dialog.
            Ui.Wait(() => !Ui.Run(() => dlg.Visible));
            // Without Remember the password is not kept.
            var sid = Subscriber.ToString();
            // The stored customer row is found by the subscriber the login set.
            Assert.True(string.IsNullOrEmpty(SQLiteUtils.GetInstance().Table<CustomerInfo>().First(c => c.SubscriberID == sid).Password));
        }

        [Fact]
        public void RememberMeFillsTheDialogAndLogsInByItselfNextTime()
        {
            var dlg = Open();
            Ui.Run(() => Ui.Field<CheckBox>(dlg, "rememberMeCheck").Checked = true);
            Connect(dlg);
            try
            {
                LoginDialog next = null;
                // The second dialog is expected to close by itself. The wait also requires a
                // subscriber, so it ends only after the automatic login.
                Ui.Post(() => (next = new LoginDialog()).ShowModal());
                Ui.Wait(() => Ui.Run(() => next != null && !next.Visible) && Subscriber != Guid.Empty);
                Assert.Equal("anna", Ui.Run(() => Ui.Field<TextBox>(next, "loginBox").Text));
                Assert.Equal("anna123", Ui.Run(() => Ui.Field<PasswordBox>(next, "passwordBox").Text));
            }
            finally
            {
                // RememberMe is cleared and saved even on failure, so later dialogs stay open for
                // the tests that type into them.
                Settings.Default.RememberMe = false;
                Settings.Default.Save();
            }
        }

        [Fact]
        public void DatabaseUpgradeTurnsOnDownloadForRulesWithAPathAndRecordsTheVersion()
        {
            Server.Login();
            var db = SQLiteUtils.GetInstance();
            var rule = new Rule { Name = "old", SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID, DestinationPath = "/tmp/old", DownloadFile = false };
            db.Insert(rule);
            // Clearing the stored major version and all version rows puts the database in the
            // state that AdjustDatabase upgrades from.
            ApplicationContext.CurrentSubscriberSettings.ApplicationMajorVer = "";
            db.Update(ApplicationContext.CurrentSubscriberSettings);
            db.DeleteAll<AppVersioning>();
            ApplicationContext.AdjustDatabase();
            // The rule was stored with a destination path and DownloadFile false, and the upgrade
            // must turn DownloadFile on.
            Assert.True(db.Get<Rule>(rule.Id).DownloadFile);
            Assert.Equal(ApplicationContext.GetAppVersion(), db.Table<AppVersioning>().Single().Version);
            db.Delete(rule);
        }
    }
}
