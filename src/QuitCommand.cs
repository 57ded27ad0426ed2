/*
 * A menu and toolbar command that quits the application.
 */
using System;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Eto.Forms;

namespace Ellalix.Cyrorel.Tools.AWI
{
    /// <summary>
    /// Quit command
    /// </summary>
    public class QuitCommand : Command
    {
        public QuitCommand()
        {
            ID = "quit";
          MenuText = Resources.Quit;
          ToolBarText = Resources.CleanQuit;
          ToolTip = Resources.CloseApplication;
            // CommonModifier is the platform's usual command key, so this is Ctrl+Q or, on macOS,
            // Cmd+Q.
            Shortcut = Keys.Q | Application.Instance.CommonModifier;
        }

        protected override void OnExecuted(EventArgs e)
        {
            base.OnExecuted(e);
            Application.Instance.Quit();
        }
    }
}
