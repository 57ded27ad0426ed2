using Ellalix.Cyrorel.Tools.AWI.UI;
using Eto.Forms;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheMainWindowThenTheLoginDialog()
        {
            Ui.Start();
            Assert.NotNull(Ui.Find<MainForm>());
            Assert.NotNull(Ui.Find<LoginDialog>());
            var main = Ui.LoggedIn();
            Assert.Equal("support@northwind.example", Ui.Run(() => Ui.Field<Label>(main, "supportEmailLabel").Text));
        }
    }
}
