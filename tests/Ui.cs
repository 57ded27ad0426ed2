using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.UI;
using Eto.Forms;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    /// <summary>
    /// Starts the program once per test run as Program.Main does, on its own UI thread, and lets
    /// tests act on its windows there.
    /// </summary>
    internal static class Ui
    {
        static Thread thread;
        static Application app;

        public static void Start()
        {
            if (thread != null) return;
            Settings.Default.AdminDomain = Server.Url;
            Settings.Default.RememberMe = false;
            // Tests run before may have logged in through the REST client: start as a fresh process does.
            ApplicationCredentials.Instance.Clear();
            thread = new Thread(() => Program.Main(new string[0])) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Eto is touched from this thread only once its platform is up.
            Wait(() => System.Windows.Forms.Application.OpenForms.Count > 1);
            var t = new Thread(() => app = Application.Instance);
            t.Start();
            t.Join();
        }

        public static T Find<T>() where T : Window
        {
            return Run(() => app.Windows.OfType<T>().LastOrDefault(w => w.Visible));
        }

        public static T Run<T>(Func<T> f)
        {
            var r = default(T);
            app.Invoke(() => r = f());
            return r;
        }

        public static void Run(Action a) => app.Invoke(a);

        /// <summary>
        /// For actions that open a modal window: they return only when it closes, which the
        /// result tells.
        /// </summary>
        public static Func<bool> Post(Action a)
        {
            var done = false;
            app.AsyncInvoke(() => { a(); done = true; });
            return () => done;
        }

        /// <summary>
        /// Logs in through the login dialog the start shows, as a user does, once per run.
        /// </summary>
        public static MainForm LoggedIn()
        {
            Start();
            var login = Find<LoginDialog>();
            if (login != null)
            {
                Run(() =>
                {
                    Field<TextBox>(login, "loginBox").Text = "anna";
                    Field<PasswordBox>(login, "passwordBox").Text = "anna123";
                    Field<TextBox>(login, "adminUrlBox").Text = Server.Url;
                    Field<Button>(login, "connectButton").PerformClick();
                });
                Wait(() => Find<LoginDialog>() == null);
            }
            return Find<MainForm>();
        }

        public static void Wait(Func<bool> done, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Does what shows a message box, answers it OK and returns its text once that is done.
        /// </summary>
        public static string Answer(Action show)
        {
            var done = Post(show);
            System.Windows.Forms.Form box = null;
            Wait(() => (box = Run(() => System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null);
            var text = Run(() =>
            {
                box.DialogResult = System.Windows.Forms.DialogResult.OK;
                return (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            });
            Wait(done);
            return text;
        }

        /// <summary>
        /// A control a window keeps in a private field.
        /// </summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }
    }
}
