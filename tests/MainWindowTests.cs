/*
 * Drives MainWindow as a user would, auto-baud on an HM-10 at 57600 and then read, and checks each
 * filled box.
 */
using Xunit;

namespace OpenSerial.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void AutoBaudThenReadFillsTheFields()
        {
            using (var module = new StandIn("hm10 --baud 57600 --name Tag --role 1 --pin 123456 --addr A81B6AAE5221"))
            using (var window = new MainWindow())
            {
                // The window is shown first because PerformClick raises Click only on a visible,
                // enabled button, and the read click relies on auto-baud having enabled
                // readButton.
                window.Show();
                window.portBox.Text = module.Port;
                window.moduleBox.SelectedIndex = 1;
                StandIn.DismissingMessageBoxes(window.autoBaudButton.PerformClick);
                window.readButton.PerformClick();
                Assert.Equal(new[] { "Tag", "57600", "主机模式", "123456", "A81B6AAE5221" }, new[]
                {
                    window.nameBox.Text, window.baudBox.Text, window.roleBox.Text, window.pinBox.Text, window.addrBox.Text
                });
            }
        }
    }
}
