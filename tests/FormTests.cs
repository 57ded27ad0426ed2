/*
 * Drives the settings form and its sub-forms through their buttons and checks what reaches the
 * database and the saved settings. The first test adds and removes an integration, saves settings
 * and checks that the processed-items list keeps the new row limit; it restores every changed
 * setting in a finally block. The second adds an FTP profile after a successful connection test
 * and checks that the profile can't be removed while a rule refers to it.
 */
using System;
using System.Linq;
using Eto.Forms;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    using Core;
    using Entities;
    using Properties;
    using UI;
    using UI.Controls;
    using Util;
    using static RuleUiTests;

    public class FormTests
    {
        /// <summary>
        /// Clicks the settings button of the logged-in main window; the out delegate is handed to
        /// the waits after Save or Cancel.
        /// </summary>
        static SettingsForm OpenSettings(out Func<bool> closed) => Open<SettingsForm>(Ui.Field<Button>(Ui.LoggedIn(), "settingsButton").PerformClick, out closed);

        [Fact]
        public void SettingsAreKeptAndUsedAndIntegrationsAddedAndRemoved()
        {
            var main = Ui.LoggedIn();
            var db = SQLiteUtils.GetInstance();
            var sid = ApplicationContext.CurrentCustomerInfo.SubscriberID;
            // The values the test changes are captured first so the finally block can put them
            // back.
            var (days, max, console) = (Settings.Default.NumberOfDaysToQuery, Settings.Default.MaxNumberRecords, ApplicationContext.CurrentSubscriberSettings.SaveConsole);
            var settings = OpenSettings(out var closed);
            var integrations = Ui.Field<EnhancedGridView>(settings, "_integrationsGridView");
            var folder = Sample.Folder();
            try
            {
                var form = Open<IntegrationForm>(integrations.AddEntryButton.PerformClick, out var added);
                Set(form, ("integrationOptions", "ePace"), ("fileDestPathField", folder), ("formatFilenameField", "{order}.txt"));
                Ui.Run(Ui.Field<Button>(form, "saveButton").PerformClick);
                Ui.Wait(added);
                // The stored integration is found by the scratch folder this test created.
                var stored = db.Table<Integration>().ToList().Single(i => i.DestinationPath == folder);
                Assert.Equal((IntegrationFileType.ePace, "{order}.txt", sid), (stored.Type, stored.FilenamePattern, stored.SubscriberID));
                Click<Integration>(integrations, i => i.Id == stored.Id, integrations.RemoveEntryButton);
                // Removing the selected grid row is expected to delete the stored integration.
                Assert.Empty(db.Table<Integration>().Where(i => i.Id == stored.Id));

                // savePasswordField is expected to become RememberMe, and passwordField the stored
                // customer password.
                Set(settings, ("numberOfDaysToSearchField", 40), ("maxItemsGridField", 100), ("saveConsoleLog", true), ("savePasswordField", true), ("passwordField", "anna123"));
                Ui.Run(Ui.Field<Button>(settings, "saveButton").PerformClick);
                Ui.Wait(closed);
                Assert.Equal((40, 100, true), (Settings.Default.NumberOfDaysToQuery, Settings.Default.MaxNumberRecords, Settings.Default.RememberMe));
                Assert.True(db.Table<SubscriberSettings>().First(s => s.SubscriberID == sid).SaveConsole);
                Assert.Equal("anna123", db.Table<CustomerInfo>().First(c => c.SubscriberID == sid).Password);

                // 101 rows dated now, inside the 40-day window, against a limit of 100: the
                // refreshed grid is expected to show 100, so the limit cuts one row.
                db.InsertAll(Enumerable.Range(0, 101).Select(i => new ProcessedItem { Id = "ui-" + i, SubscriberID = sid, Date = DateTime.Now }));
                Refresh(main, "refreshProcessedItems");
                Assert.Equal(100, Ui.Run(() => Ui.Field<EnhancedGridView>(main, "_processedItemsGridView").GridView.DataStore.Count()));
            }
            finally
            {
                // The ui- prefix lets cleanup remove exactly the rows inserted above.
                db.Execute("delete from ProcessedItem where Id like 'ui-%'");
                (Settings.Default.NumberOfDaysToQuery, Settings.Default.MaxNumberRecords, Settings.Default.RememberMe) = (days, max, false);
                Settings.Default.Save();
                ApplicationContext.CurrentSubscriberSettings.SaveConsole = console;
                db.Update(ApplicationContext.CurrentSubscriberSettings);
            }
        }

        [Fact]
        public void FtpProfileIsSavedAfterATestAndNotRemovedWhileARuleUsesIt()
        {
            var db = SQLiteUtils.GetInstance();
            var settings = OpenSettings(out var closed);
            var profiles = Ui.Field<EnhancedGridView>(settings, "_ftpProfilesGridView");
            var form = Open<FtpProfileForm>(profiles.AddEntryButton.PerformClick, out var added);
            var save = Ui.Field<Button>(form, "saveButton");
            Set(form, ("profileNameField", "UiFtp"), ("hostField", "127.0.0.1"), ("portNumberField", int.Parse(Environment.GetEnvironmentVariable("AWI_FTP_PORT") ?? "2121")), ("pathField", "/ui"), ("usernameField", "awi"));
            // Save is expected to stay disabled while the password is still empty.
            Assert.False(Ui.Run(() => save.Enabled));
            Set(form, ("passwordField", "awi"));
            Assert.Equal(Resources.FtpConnectionSuccess, Ui.Answer(Ui.Field<Button>(form, "testButton").PerformClick));
            Ui.Post(save.PerformClick);
            Ui.Wait(added);
            var profile = db.Table<FtpProfile>().First(p => p.Name == "UiFtp");
            Assert.Equal(("127.0.0.1", "/ui", "awi", "awi"), (profile.Host, profile.Path, profile.UserName, profile.Password));

            var rule = new Rule { SubscriberID = profile.SubscriberID, Name = "UiFtp", DestinationProfile = profile.Id };
            db.Insert(rule);
            Func<FtpProfile, bool> row = p => p.Id == profile.Id;
            // With a rule pointing at the profile, removal is refused with the rules-using-profile
            // message, and the row is expected to stay.
            Assert.Equal(Resources.ErrorRulesUsingProfile, Ui.Answer(() => Click(profiles, row, profiles.RemoveEntryButton)));
            db.Delete(rule);
            Assert.NotEmpty(db.Table<FtpProfile>().Where(p => p.Id == profile.Id));
            Click(profiles, row, profiles.RemoveEntryButton);
            Assert.Empty(db.Table<FtpProfile>().Where(p => p.Id == profile.Id));
            Ui.Post(Ui.Field<Button>(settings, "cancelButton").PerformClick);
            Ui.Wait(closed);
        }
    }
}
