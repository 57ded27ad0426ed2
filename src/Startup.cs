/*
 * Initializes the application. When the current culture's parent is Chinese, it switches the
 * culture to en-US, then builds and shows the main form with the optional platform helper. An
 * InvalidOperationException during startup is shown in an error box and the application quits;
 * other exceptions are not caught here.
 */
using System.Globalization;
using System.Threading;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.UI;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Eto;
using Eto.Forms;
using System;

namespace Ellalix.Cyrorel.Tools.AWI
{
  public class Startup : Application
  {
    private readonly IPlatformUtils helper;

    public Startup(Platform platform, IPlatformUtils helper = null) : base(platform)
    {
      // May be null; it is passed unchanged to MainForm.
      this.helper = helper;
    }

    protected override void OnInitialized(EventArgs e)
    {
      try
      {
        base.OnInitialized(e);
        // Only a culture whose direct parent is named zh, in any letter case, triggers the switch.
        if (Thread.CurrentThread.CurrentCulture.Parent != null && Thread.CurrentThread.CurrentCulture.Parent.Name.Equals("zh", StringComparison.InvariantCultureIgnoreCase))
        {
          var culture = CultureInfo.CreateSpecificCulture("en-US");
          // The defaults apply to threads created later, and the current thread is set explicitly
          // as well.
          CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
          Thread.CurrentThread.CurrentCulture = culture;
          Thread.CurrentThread.CurrentUICulture = culture;
        }
        // The form is built after the culture switch, so all its text follows en-US; Show comes
        // last.
        new MainForm(helper).Show();
      }
      catch (InvalidOperationException ex)
      {
        MessageBox.Show(ex.Message, MessageBoxType.Error);
        Quit();
      }
    }

    protected override void OnTerminating(System.ComponentModel.CancelEventArgs e)
    {
      base.OnTerminating(e);
    }
  }
}
