/*
 * Builds a window that lists the update steps and holds a progress bar, a status label and an
 * update button, all tied to an AirRemoteFirmwareUpdater. Once the window loads, it sets the
 * updater's startup state and starts device detection. The button starts the firmware update. Each
 * PropertyChanged event from the updater queues ShowUpdater on the window's thread. ShowUpdater
 * copies the progress, capped at the bar's maximum, and a status text derived from the state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AirTTLB1Updater.Resources;

namespace AirTTLB1Updater
{
    /// <summary>
    /// Shows the update steps, the updater's state and progress, and starts the update.
    /// </summary>
    public class MainWindow : Form
    {
        private readonly AirRemoteFirmwareUpdater _updater;
        private readonly ProgressBar _progressBar = new ProgressBar { Maximum = 240, Width = 440 };
        private readonly Label _status = NewLabel("", false);

        public MainWindow(AirRemoteFirmwareUpdater updater)
        {
            _updater = updater;
            Text = AirRemoteResources.WindowTitle;
            ClientSize = new Size(480, 420);
            // Tests find the label by this name through Controls.Find.
            _status.Name = "Status";

            // Tests find and click the button by the name "Update".
            var updateButton = new Button { Name = "Update", Text = AirRemoteResources.UpdateButtonDefault, AutoSize = true };
            updateButton.Click += (sender, e) => _updater.StartFirmwareUpdate();

            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12) };
            panel.Controls.AddRange(new Control[]
            {
                NewLabel(AirRemoteResources.StepA, true), NewLabel(AirRemoteResources.Instruction_A, false),
                NewLabel(AirRemoteResources.StepB, true), NewLabel(AirRemoteResources.Instruction_B, false),
                NewLabel(AirRemoteResources.StepC, true), NewLabel(AirRemoteResources.Instruction_C1, false),
                NewLabel(AirRemoteResources.Instruction_C2, false), _progressBar, _status, updateButton
            });
            Controls.Add(panel);

            // Changes come from worker and timer threads: they are shown on the window's thread.
            _updater.PropertyChanged += (sender, e) =>
            {
                // BeginInvoke needs a window handle, so changes raised before the handle exists
                // are dropped rather than shown.
                if (IsHandleCreated) BeginInvoke((Action)ShowUpdater);
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Detection starts only here, after the handle exists, so its state changes reach the
            // status label.
            _updater.SetStartupState();
            _updater.DetectTheDevice();
        }

        private void ShowUpdater()
        {
            // Setting Value above Maximum throws, so the progress is capped: a ProgressBarState of
            // 300 shows as 240.
            _progressBar.Value = Math.Min(_updater.ProgressBarState, _progressBar.Maximum);
            _status.Text = StatusText(_updater.State);
        }

        /// <summary>
        /// Only four states get resource texts. Every other state shows its enum name, so Erasing
        /// shows "Erasing", which the window test waits for.
        /// </summary>
        private static string StatusText(StateOfUpdate state)
        {
            switch (state)
            {
                case StateOfUpdate.Finished:
                    return AirRemoteResources.StepFinished + Environment.NewLine + AirRemoteResources.PleaseReconnectAgain;
                case StateOfUpdate.UnknownError:
                    return AirRemoteResources.UnknownError;
                case StateOfUpdate.FirmwareNotFound:
                    return AirRemoteResources.NotFound;
                case StateOfUpdate.FirmwareError:
                    // The state itself fills the format's placeholder, so it is written as
                    // "FirmwareError".
                    return string.Format(AirRemoteResources.GenericFailure, state);
                default:
                    return state.ToString();
            }
        }

        private static Label NewLabel(string text, bool heading)
        {
            // A MaximumSize height of 0 sets no height limit, while the 440 width makes long
            // instructions wrap.
            var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(440, 0) };
            if (heading) label.Font = new Font(label.Font, FontStyle.Bold);
            return label;
        }
    }
}
