/*
 * Drives an AirRemoteFirmwareUpdater against device 1, which Device plugs and unplugs. The tests
 * cover detection, a full update, an unplug during an update and an unplug while idle. Each test
 * starts with the device unplugged. Because the updater works on other threads, the tests poll its
 * properties with Device.WaitFor. Dispose stops any loop the updater left running, so none carries
 * into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AirTTLB1Updater.Tests
{
    /// <summary>
    /// The shared "Device" collection runs these tests and the window test one at a time, since
    /// they all use the same device folder.
    /// </summary>
    [Collection("Device")]
    public class AirRemoteFirmwareUpdaterTests : IDisposable
    {
        private readonly AirRemoteFirmwareUpdater _updater = new AirRemoteFirmwareUpdater();

        public AirRemoteFirmwareUpdaterTests()
        {
            Device.Unplug();
        }

        [Fact]
        public void DetectionWaitsForThePluggedDeviceAndExtractsTheFirmware()
        {
            _updater.SetStartupState();
            _updater.DetectTheDevice();
            // A second with no device must leave the updater at Start.
            Thread.Sleep(1000);
            Assert.Equal(StateOfUpdate.Start, _updater.State);

            Device.Plug();
            Device.WaitFor(() => _updater.State == StateOfUpdate.DeviceFound && _updater.Hexfile != null);
            // Device 1 is the number of the folder that Device plugs in.
            Assert.Equal(1, _updater.DevId);
            // The extracted hex file must equal the embedded firmware resource byte for byte.
            Assert.Equal(Firmware(), File.ReadAllBytes(_updater.Hexfile));
        }

        [Fact]
        public void UpdateWritesTheFirmwareAndDetectionStartsAgain()
        {
            DetectPluggedDevice();
            // Old contents in memory make the final comparison prove the update wrote the
            // firmware.
            File.WriteAllText(Device.Memory, "old firmware");
            var states = new List<StateOfUpdate>();
            var progress = 0;
            _updater.PropertyChanged += (sender, e) =>
            {
                // Events arrive from the updater's threads, so the list and the maximum are
                // updated under a lock.
                lock (states)
                {
                    if (e.PropertyName == "State") states.Add(_updater.State);
                    progress = Math.Max(progress, _updater.ProgressBarState);
                }
            };

            _updater.StartFirmwareUpdate();
            Device.WaitFor(() => _updater.State == StateOfUpdate.Finished);
            Assert.False(_updater.ErrorOccured);
            Assert.True(progress > 0);
            Assert.Equal(Firmware(), File.ReadAllBytes(Device.Memory));

            // After Finished, detection starts again, so Start and DeviceFound follow the four
            // update states.
            Device.WaitFor(() => { lock (states) return states.Count >= 6; });
            Assert.Equal(new[] { StateOfUpdate.Erasing, StateOfUpdate.Loading, StateOfUpdate.Verifying,
                StateOfUpdate.Finished, StateOfUpdate.Start, StateOfUpdate.DeviceFound }, states.Take(6).ToArray());
        }

        [Fact]
        public void UnplugDuringUpdateEndsInUnknownErrorAndTheUpdateCanBeRetried()
        {
            DetectPluggedDevice();
            _updater.StartFirmwareUpdate();
            // Waiting for Busy makes sure the helper is in the middle of a command, so the unplug
            // fails it.
            Device.WaitFor(() => _updater.State == StateOfUpdate.Erasing && Device.Busy);

            Device.Unplug();
            // An unplug during an update marks an error and resets the progress to 0.
            Device.WaitFor(() => _updater.ErrorOccured && _updater.ProgressBarState == 0);
            Assert.Equal(StateOfUpdate.UnknownError, _updater.State);

            // Plugged back in once the reset after the error is over.
            Thread.Sleep(1000);
            Device.Plug();
            _updater.StartFirmwareUpdate();
            Device.WaitFor(() => _updater.State == StateOfUpdate.Finished);
        }

        [Fact]
        public void UnplugWhenIdleRestartsDetectionUntilPluggedBack()
        {
            DetectPluggedDevice();
            Device.Unplug();
            Device.WaitFor(() => _updater.State == StateOfUpdate.Start);

            Device.Plug();
            Device.WaitFor(() => _updater.State == StateOfUpdate.DeviceFound);
        }

        // Leaves no loop running: detection ends on a plugged device, and the unplug watch ends
        // when connect fails while an update is marked as running.
        public void Dispose()
        {
            // After an error, no loop needs stopping this way, so the device is only unplugged.
            if (!_updater.ErrorOccured)
            {
                Device.Plug();
                Device.WaitFor(() => _updater.State == StateOfUpdate.DeviceFound);
                Thread.Sleep(500);
                _updater.UpdateInProgress = true;
            }
            Device.Unplug();
            // The wait gives the updater's loops time to see the unplugged device and end.
            Thread.Sleep(1000);
        }

        private void DetectPluggedDevice()
        {
            Device.Plug();
            _updater.SetStartupState();
            _updater.DetectTheDevice();
            Device.WaitFor(() => _updater.State == StateOfUpdate.DeviceFound && _updater.Hexfile != null);
        }

        private static byte[] Firmware()
        {
            // The firmware is read from the updater's assembly under this resource name.
            using (var stream = typeof(AirRemoteFirmwareUpdater).Assembly.GetManifestResourceStream("AirTTLB1Updater.Resources.firmware.hex"))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
