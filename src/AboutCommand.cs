using System;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Eto.Drawing;
using Eto.Forms;

namespace Ellalix.Cyrorel.Tools.AWI
{

  /// <summary>
  /// About command to be added to the menu in UI.Mac
  /// </summary>
  public class AboutCommand : Command
  {
    public AboutCommand()
      : base()
    {
      // The command is identified by this ID.
      ID = "about";
      // need to define a menu item text for the Dock menu to appear (for some reason)
      Image = Bitmap.FromResource("Ellalix.Cyrorel.Tools.AWI.Resources.ellalix_a.png");
      MenuText = Resources.AboutAWI;
      ToolBarText = Resources.About;

            Shortcut = Keys.F1;
    }

        protected override void OnExecuted(EventArgs e)
        {
            base.OnExecuted(e);

            var aboutDialog = new AboutDialog();
            // ShowModal blocks until the dialog closes; a new dialog is built on each execution.
            aboutDialog.ShowModal(Application.Instance.MainForm);
        }
  }


  public class AboutDialog : Dialog
  {
    public AboutDialog()
    {
      Title = Resources.AboutAWI;
      Resizable = true;

      
      // Padding(20, 5) gives 20 horizontal and 5 vertical pixels around the content, and Spacing
      // sets 10 pixels between cells in both directions.
      var content = new DynamicLayout()
      {
                         Padding = new Padding(20,5),
                         Spacing = new Size(10, 10)
      };
      
      //image
      content.AddCentered(new ImageView { Image = Icon.FromResource("Ellalix.Cyrorel.Tools.AWI.Resources.48x48.png",GetType()) },
        null, null, true,true );
      
      content.Add(new Label
                  {
                      TextAlignment = TextAlignment.Center,
                      Font = new Font( SystemFont.Bold, 20),
                      Text = Resources.AWI
                  }
      );

      // The version is placed into the {0} slot of the localized version format string.
      var version = ApplicationContext.GetAppVersion();

      content.Add(new Label
                  {
            TextAlignment = TextAlignment.Center,
            Font = new Font(SystemFont.Default, 10),
            Text = string.Format(Resources.Version, version)
      });
      
      content.Add(new Label
                  {
                      TextAlignment = TextAlignment.Center,
                      Font = new Font(SystemFont.Default, 10),
                      Text = string.Format("Copyright {0} by Ellalix Systems", DateTime.Now.Year)
                  }
      );
      
      content.AddCentered(CloseButton(),
                          null,null,null, null,true,true);
      
      Content = content;
      
    }

    private Eto.Forms.Control CloseButton()
    {
      var button =  new Button
                {
                    Text = Resources.Close
                };
            // Registering the button as both default and abort button routes Enter and Escape to
            // its Click handler, which closes the dialog.
            DefaultButton = button;
            AbortButton = button;

            button.Click += (sender, e) => Close();
            return button;  
    }
    
  }

}
