using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using AirTTLB1Updater.Annotations;
using Microsoft.Win32;
using System.Timers;
using System.Windows.Forms;
using Timer = System.Timers.Timer;
using MessageBox = System.Windows.Forms.MessageBox;

namespace AirTTLB1Updater
{
    public enum StateOfUpdate
    {
        Start = 0,
        DeviceFound = 1,
        Erasing = 2,
        Loading = 3,
        Verifying = 4,
        Finished = 5,
        UnknownError = 6,
        FirmwareNotFound = 7,
        FirmwareError = 8
    };

    public class AirRemoteFirmwareUpdater : IFirmwareUpdater, INotifyPropertyChanged
    {

        private StateOfUpdate _state;
        private int _devId;
        private int _deviceIdCandidate;
        private string _hexfile;
        public int ProgressBarState
        {
            get { return _progressBarState; }
            set { _progressBarState = value; this.OnPropertyChanged("ProgressBarState"); }
        }

        public bool DeviceConnected
        {
            get { return _deviceConnected; }
            set
            {
                _deviceConnected = value; this.OnPropertyChanged("DeviceConnected");
            }
        }

        public bool ErrorOccured
        {
            get { return _errorOccured; }
            set { _errorOccured = value; this.OnPropertyChanged("ErrorOccured"); }
        }

        public bool UpdateInProgress
        {
            get { return _updateInProgress; }
            set { _updateInProgress = value; this.OnPropertyChanged("UpdateInProgress"); }
        }

        public bool StopTimer
        {
            get { return _stopTimer; }
            set { _stopTimer = value; this.OnPropertyChanged("StopTimer"); }
        }

        public StateOfUpdate State
        {
            get { return _state; }

            set
            {
                _state = value; this.OnPropertyChanged("State");

            }
        }

        public int DevId
        {
            get { return _devId; }
            set
            {

                _devId = value; this.OnPropertyChanged("DevId");
            }
        }

        public string Hexfile
        {
            get { return _hexfile; }
            set { _hexfile = value; OnPropertyChanged("Hexfile"); }
        }


        private AirRemoteFirmwareUpdateProcedure _updateProcedure;
        private BackgroundWorker _updateBgWorker;
        private BackgroundWorker _deviceDetector;
        private int _progressBarState;
        private Timer _timer;
        private Timer _restartTimer;
        private bool _stopTimer;
        private bool _errorOccured;
        private bool _deviceConnected;
        private bool _updateInProgress;


        public void SetStartupState()
        {
            State = StateOfUpdate.Start;
            DevId = 0;
            DeviceConnected = false;
            UpdateInProgress = false;
        }

        public void StartFirmwareUpdate()
        {

            if (State != StateOfUpdate.Start && !UpdateInProgress
                && State != StateOfUpdate.Finished && !_isUnplugged)
            {
                if (!Connect()) return;

                ErrorOccured = false;
                if (_updateBgWorker == null)
                {
                    _updateBgWorker = new BackgroundWorker();
                    _updateBgWorker.DoWork += bgWorker_DoWork;
                    _updateBgWorker.RunWorkerCompleted += bgWorker_RunWorkerCompleted;
                    _updateBgWorker.WorkerReportsProgress = true;
                    _updateBgWorker.WorkerSupportsCancellation = true;
                }

                _updateBgWorker.RunWorkerAsync();
            }
        }

        void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var result = _updateProcedure.EraseFirmware();
            if (SetErrorState(result))
            {
                _updateBgWorker.CancelAsync();
                if (_updateBgWorker.CancellationPending)
                {
                    ErrorOccured = true;
                    return;
                }
            }

            result = _updateProcedure.LoadNewFirmware();
			if (SetErrorState(result))
            {
                _updateBgWorker.CancelAsync();
                if (_updateBgWorker.CancellationPending)
                {
                    ErrorOccured = true;
                    return;
                }
            }

            result = _updateProcedure.VerifyNewFirmware();
			if (SetErrorState(result))
            {
                _updateBgWorker.CancelAsync();
                if (_updateBgWorker.CancellationPending)
                {
                    ErrorOccured = true;
                    return;
                }
            }
            _updateProcedure.ResetTheDevice();

        }

        void restartTimer_Elapsed(Object source, ElapsedEventArgs e)
        {
            SetStartupState();
            DetectTheDevice();
            _restartTimer.Dispose();
        }



        void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!ErrorOccured)
            {
                State = StateOfUpdate.Finished;
                _restartTimer = new Timer(10000d); //10000ms = 10 s
                _restartTimer.Elapsed += restartTimer_Elapsed;
                _restartTimer.Enabled = true;
            }
            else
            {
                _timer.Dispose();
                _timer = null;
                ProgressBarState = 0;
                _updateProcedure.ResetTheDevice();
            }
        }

        public void DetectTheDevice()
        {
            if (_updateProcedure == null)
            {
                _updateProcedure = new AirRemoteFirmwareUpdateProcedure { AirRemoteFirmwareUpdater = this };
            }
            if (_deviceDetector == null)
            {
                _deviceDetector = new BackgroundWorker();
                _deviceDetector.DoWork += deviceDetector_DoWork;
                _deviceDetector.RunWorkerCompleted += deviceDetector_RunWorkerCompleted;
                _deviceDetector.WorkerReportsProgress = true;
                _deviceDetector.WorkerSupportsCancellation = true;
            }
#if TRACE
            Trace.WriteLine("            _deviceDetector.RunWorkerAsync();");
#endif
            _deviceDetector.RunWorkerAsync();
        }

        void deviceDetector_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DevId = _deviceIdCandidate;
            ModifyRegistry(CheckRegistry());
            if (_areRegistryChangesImplemented)
            {
                ErrorOccured = false;
                Hexfile = _updateProcedure.FindFileForDevice();
                if (Hexfile == "")
                    State = StateOfUpdate.FirmwareNotFound;
                if (!_isUnplugged) State = StateOfUpdate.DeviceFound;
                CheckIfNotUnplugged();
            }
        }

        private void deviceDetector_DoWork(object sender, DoWorkEventArgs e)
        {
            var isOperationFailed = true;
            _deviceIdCandidate = 1;

            do
            {
                _updateProcedure.CurrentArgList.Clear();
                _updateProcedure.CurrentArgList.Add(" ");
                _updateProcedure.CurrentArgList.Add(_deviceIdCandidate.ToString(CultureInfo.InvariantCulture));
                _updateProcedure.CurrentArgList.Add(" connect ");

                var processInfo = _updateProcedure.CppExecutable.ArgumentBuilder(_updateProcedure.CurrentArgList);
                if (_updateProcedure.CppExecutable.RunExe(processInfo) == 0)
                    isOperationFailed = false;
            } while (isOperationFailed);

        }
        private bool Connect()
        {
            // Its own list: the unplug watch calls this while the update builds its commands.
            var argList = new List<string>();
            argList.Add(" ");
            argList.Add(DevId.ToString(CultureInfo.InvariantCulture));
            argList.Add(" connect ");
            var processInfo = _updateProcedure.CppExecutable.ArgumentBuilder(argList);
            return _updateProcedure.CppExecutable.RunExe(processInfo) == 0;
        }
        private bool _isUnplugged;
        BackgroundWorker _notUnplugged;

        public void CheckIfNotUnplugged()
        {
            if (_notUnplugged == null)
            {
                _notUnplugged = new BackgroundWorker();
                _notUnplugged.DoWork += notUnplugged_DoWork;
                _notUnplugged.RunWorkerCompleted += notUnplugged_RunWorkerCompleted;
                _notUnplugged.WorkerReportsProgress = true;
                _notUnplugged.WorkerSupportsCancellation = true;
            }
            _notUnplugged.RunWorkerAsync();
        }

        private void notUnplugged_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!UpdateInProgress && !_wereRegistryChanged)
            {
                SetStartupState();
                DetectTheDevice();
            }
        }
        private void notUnplugged_DoWork(object sender, DoWorkEventArgs e)
        {
            do
            {
                if (!Connect())
                {
                    if (UpdateInProgress) break;
                    _isUnplugged = true;
                }
                else { _isUnplugged = false; }
                Thread.Sleep(100);
            }
            while (!_isUnplugged);

        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) { handler(this, new PropertyChangedEventArgs(propertyName)); }

            if (propertyName != "State") return;

            if (State != StateOfUpdate.Erasing && State != StateOfUpdate.Loading && State != StateOfUpdate.Verifying)
                UpdateInProgress = false;
            else
                UpdateInProgress = true;

            switch (State)
            {
                case StateOfUpdate.Erasing:
                    TimerStarter(14);
                    ProgressBarState = 0;
                    break;
                case StateOfUpdate.Loading:
                    _timer.Interval = 131d;
                    ProgressBarState = 0;
                    StopTimer = false;
                    break;
                case StateOfUpdate.Verifying:
                    _timer.Interval = 127d;
                    ProgressBarState = 0;
                    StopTimer = false;
                    break;
                case StateOfUpdate.Finished:
                    _timer.Dispose();
                    _timer = null;
                    ProgressBarState = 0;
                    break;
            }
        }

        private void TimerStarter(int ms)
        {
            if (_timer == null)
            {
                _timer = new Timer(ms);
            }
            _timer.Elapsed += (o, args) =>
            {
                if (!StopTimer)
                    ProgressBarState = ProgressBarState + 1;

                if (ProgressBarState >= 240)
                    StopTimer = true;
            };
            _timer.Enabled = true;
        }




        private bool SetErrorState(int errorCode)
        {
            if (errorCode == -4)
            {
                State = StateOfUpdate.FirmwareError;
                return true;
            }
            if (errorCode != 0)
            {
                State = StateOfUpdate.UnknownError;
                return true;
            }
            return false;
        }


        private bool _areRegistryChangesImplemented;
        private bool _wereRegistryChanged;
        public bool CheckRegistry()
        {
            var ret = false;
            using (var usbRootKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
            if (usbRootKey != null)
            {
                foreach (var subKeyName in usbRootKey.GetSubKeyNames())
                {
                    using (var key = usbRootKey.OpenSubKey(subKeyName))
                    if ((key != null) && (key.ToString().Contains("VID_28B3")))
                    {
                        foreach (var sk in key.GetSubKeyNames())
                        {
                            using (var vidPidKey = key.OpenSubKey(sk))
                            if (vidPidKey != null)
                            {
                                foreach (var keyName in vidPidKey.GetSubKeyNames())
                                {
                                    if (keyName.Contains("Device Parameters"))
                                    {
                                        // Found
                                        using (var deviceParametersKey = vidPidKey.OpenSubKey(keyName, true))
                                        // WriteableKey
                                        if (deviceParametersKey != null)
                                        {
                                            var powerManagementValue = deviceParametersKey.GetValue("EnhancedPowerManagementEnabled");
                                            if (powerManagementValue != null && (int)powerManagementValue != 0)
                                            {
                                                deviceParametersKey.SetValue("EnhancedPowerManagementEnabled", 0,
                                                    RegistryValueKind.DWord);
                                                ret = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }


        public void ModifyRegistry(bool isRegistryChangeNecessary)
        {
            var resWrapper = new ResourcesWrapper();
            if (isRegistryChangeNecessary)
            {
                _wereRegistryChanged = true;
                try
                {
                    
                    MessageBox.Show(resWrapper.Reset);
                    _updateProcedure.ResetTheDevice();
                    DetectTheDevice();
                }
                catch (Exception)
                {
                    System.Windows.Application.Current.Shutdown(-1);
                }
            }
            else
            {
                _wereRegistryChanged = false;
                State = StateOfUpdate.DeviceFound;
                _areRegistryChangesImplemented = true;
                
            }

        }
    }
}
