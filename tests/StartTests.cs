/*
 * Checks the start-up UI and the About dialog in this test process, and a fresh start of the
 * program in a separate process. The window checks read MainForm's controls through Ui.Field and
 * run every read on the UI thread via Ui.Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ellalix.Cyrorel.Tools.AWI.UI;
using Eto.Forms;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheMainWindowWithMenuTabsConsoleAndButtons()
        {
            Ui.Start();
            var main = Ui.Find<MainForm>();
            // The application menu must hold exactly these two commands, in this order.
            Assert.Equal(new[] { typeof(AboutCommand), typeof(QuitCommand) }, Ui.Run(() => main.Menu.ApplicationItems.Select(i => i.Command.GetType()).ToArray()));
            Assert.Equal(new[] { "Download Rules", "Processed Items", "Queued Items" }, Ui.Run(() => Ui.Field<TabControl>(main, "mainTabControl").Pages.Select(p => p.Text).ToArray()));
            Assert.True(Ui.Run(() => Ui.Field<TextArea>(main, "consoleArea").Visible));
            Assert.Equal(new[] { "Settings", "Process", "Close" }, Ui.Run(() => new[] { "settingsButton", "processButton", "closeButton" }.Select(f => Ui.Field<Button>(main, f).Text).ToArray()));
        }

        [Fact]
        public void AboutFromTheMenuShowsNameVersionCopyrightAndCloses()
        {
            var main = Ui.LoggedIn();
            var item = Ui.Run(() => main.Menu.ApplicationItems.First(i => i.Command is AboutCommand));
            Assert.Equal(Keys.F1, Ui.Run(() => item.Shortcut));
            // The click is posted rather than run, and the dialog is then polled for with Ui.Wait.
            Ui.Post(item.PerformClick);
            Ui.Wait(() => Ui.Find<AboutDialog>() != null);
            var about = Ui.Find<AboutDialog>();
            var texts = Ui.Run(() => about.Children.OfType<Label>().Select(l => l.Text).ToArray());
            Assert.Equal(new[] { "Automated Workflow Integrator", "Version " + typeof(Program).Assembly.GetName().Version, $"Copyright {DateTime.Now.Year} by Ellalix Systems" }, texts);
            Ui.Run(() => about.Children.OfType<Button>().Single(b => b.Text == "Close").PerformClick());
            Ui.Wait(() => Ui.Find<AboutDialog>() == null);
        }

        // A fresh start in its own process: the login dialog shows, and Cancel (Esc) ends the program.
        [Fact]
        public void CancelOnTheLoginDialogOfAFreshStartEndsTheProgram()
        {
            var psi = new ProcessStartInfo("mono", "Ellalix.Cyrorel.Tools.AWI.exe") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            // An empty, randomly named temporary directory as HOME gives the program a fresh
            // start.
            psi.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // xdotool waits for a visible window from this process titled exactly Login, focuses
            // it and presses Escape. timeout stops it after 60 seconds.
            using (var app = Process.Start(psi))
            using (var xdo = Process.Start("timeout", $"60 xdotool search --sync --onlyvisible --pid {app.Id} --name ^Login$ windowfocus --sync key Escape"))
            {
                try
                {
                    xdo.WaitForExit();
                    // A non-zero exit means the Login window was never found or the key was not
                    // sent.
                    Assert.Equal(0, xdo.ExitCode);
                    Assert.True(app.WaitForExit(15000));
                }
                finally
                {
                    // Kills the program if it did not exit within 15 seconds, so a failure leaves
                    // no process running.
                    if (!app.HasExited) app.Kill();
                }
            }
        }
    }
}
