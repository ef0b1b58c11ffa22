/*
 * Shows a MainWindow with its own updater and follows the Status label through detection, plugging
 * and the start of an update. The device is then unplugged during erasing, which must end in the
 * UnknownError text. States without a resource text appear as their enum names.
 */
using System.Windows.Forms;
using AirTTLB1Updater.Resources;
using Xunit;

namespace AirTTLB1Updater.Tests
{
    [Collection("Device")]
    public class MainWindowTests
    {
        [Fact]
        public void WindowFollowsTheUpdaterFromDetectionToAnUpdateError()
        {
            Device.Unplug();
            using (var window = new MainWindow(new AirRemoteFirmwareUpdater()))
            {
                window.Show();
                var status = window.Controls.Find("Status", true)[0];
                Device.WaitFor(() => status.Text == "Start");

                Device.Plug();
                Device.WaitFor(() => status.Text == "DeviceFound");

                ((Button)window.Controls.Find("Update", true)[0]).PerformClick();
                // Busy makes sure the helper is mid-command before the unplug.
                Device.WaitFor(() => status.Text == "Erasing" && Device.Busy);
                Device.Unplug();
                Device.WaitFor(() => status.Text == AirRemoteResources.UnknownError);
            }
        }
    }
}
