using System.Linq;
using System.Windows.Forms;
using Xunit;
using Zallara.Windows.Shell;

namespace Zallara.Tests.Shell
{
    public class ShellStartTests
    {
        [Fact]
        public void ShellShowsMenuAndStatusBarAndFileExitClosesIt()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = new ShellForm(new string[0], folder.Combine("public"), folder.Combine("private")))
            {
                form.Show();
                Application.DoEvents();

                MenuStrip menu = Ui.All(form).OfType<MenuStrip>().Single();
                ToolStripMenuItem file = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "&File");
                StatusStrip status = Ui.All(form).OfType<StatusStrip>().Single();
                Assert.Contains(status.Items.Cast<ToolStripItem>(), i => i.Text == "Ready" && i.Visible);

                file.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "E&xit").PerformClick();
                Application.DoEvents();

                Assert.False(form.Visible);
            }
        }
    }
}
