/*
 * Runs as a Windows service that judges from two accelerometer readings whether the device is in
 * the tablet or the notebook position, and applies matching settings. A 400 ms timer drives all of
 * it: each tick first waits out a warm-up, then reads one sample from the library accelerometer
 * and one from an external helper process, turns their YZ projections into an angle and classifies
 * it. A classification takes effect only after three consecutive ticks agree; then DoToast
 * launches a notifier and DoAction switches auto-rotation, touchpad, keyboard, Wi-Fi and thermal
 * level. The timer stops itself after a few idle ticks; sensor callbacks, status changes, logon
 * and resume restart it through ResetTimer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows;
using Microsoft.Win32.SafeHandles;

using TransformLib.LibToastLauncher;
using TransformLib;
using Windows7.Sensors;

using TransformService.MyClass;

namespace TransformService {
    public partial class TransformService : ServiceBase {
        /// <summary>
        /// Gates the toast and action log entries; _logAngle below gates the per-sample angle
        /// entry.
        /// </summary>
        private bool _logMode = true;
        /// <summary>
        /// Bare file names; SetupPath combines all of them except the sensor helper with the
        /// service's base directory.
        /// </summary>
        private string _toggleName = "SensorToggling.exe";
        private string _touchpadName = "SetTouchPadStatus.exe";
        private string _stSensorName = "STSensorInfoApp.exe";
        private string _toastName = "TransformNotifier.exe";
        private string _launcherName = "ProcessLauncher.exe";

        /// <summary>
        /// Number of ticks TwoSensorAnalysis skips before the first reading; _startCounter keeps
        /// counting past it inside SetupSensor.
        /// </summary>
        private const int _defaultStartCounterWait = 8;
        /// <summary>
        /// Upper limit for _startCounter while waiting for the orientation sensor to announce
        /// itself. After the first 8 ticks, up to 7 more ticks wait, and the next one forces
        /// _sensorReady.
        /// </summary>
        private const int _defaultStartCounterTil = 15;
        /// <summary>
        /// Counts unavailable reads in GetGSensor1 since the last start or resume; a successful
        /// read does not clear it.
        /// </summary>
        private int _sensorError = 0;
        /// <summary>
        /// Set by the SensorEnter callback or forced by SetupSensor; no accelerometer object is
        /// created until it is true.
        /// </summary>
        private bool _sensorReady = false;

        /// <summary>
        /// Raises Elapsed every 400 ms on a thread-pool thread. It is created in SetupTimer and
        /// started by ResetTimer or OnContinue.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Held by each tick, reset and stop, so a tick that outlasts the interval never overlaps
        /// the next one.
        /// </summary>
        private readonly object _timerLock = new object();
        private bool _logAngle = false;

        /// <summary>
        /// Ticks left before the timer stops itself. A reset sets 8 and each tick decrements first,
        /// so the 9th tick without a reset takes it to -1 and stops the timer, after about 3.6 s.
        /// </summary>
        private const int _defaultTimerCounter = 8;

        /// <summary>
        /// Stays null until SetupSensor runs with the sensor ready; GetGSensor1 reaches that path
        /// while it is null.
        /// </summary>
        private LibAccelerometer _accelerometer;

        private string _launcher = null;
        private string _dir = null;
        private string _toastPath = null;
        private string _gSensorToggle;
        private string _touchpadOperationPath;

        private int _timerCounter;
        /// <summary>
        /// Consecutive same-status samples needed before FunctionNotebook or FunctionTablet acts;
        /// at one sample per 400 ms tick that is at least 1.2 s.
        /// </summary>
        private const int _defaultWindowSize = 3;
        /// <summary>
        /// Angle of the previous classified sample. AngleAnalysisNotebook uses it to treat a drop
        /// to 30 or below, straight after an angle above 180, as tablet.
        /// </summary>
        private double _lastAngle = 0;
        /// <summary>
        /// Shared by the warm-up in TwoSensorAnalysis and the readiness wait in SetupSensor; set
        /// back to 0 on start and resume.
        /// </summary>
        private int _startCounter;

        /// <summary>
        /// Last accepted helper-process sample; a next sample identical to it is rejected as stale.
        /// </summary>
        private double _lastX;
        private double _lastY;
        private double _lastZ;

        /// <summary>
        /// JustStart means the level is unknown, so the next ThermalLev0 or ThermalLev1 call always
        /// sends its value.
        /// </summary>
        public enum ThermalStatus {
            JustStart, Lev0, Lev1
        }
        /// <summary>
        /// JustStart marks that no position is decided yet. AngleAnalysis also returns it for
        /// angles in the dead bands, and TwoSensorAnalysis then clears both counters.
        /// </summary>
        public enum FlipStatus {
            JustStart,
            Tablet,
            Notebook
        }
        private ThermalStatus _thermalStatus = ThermalStatus.JustStart;
        /// <summary>
        /// ToastStatus picks the angle table AngleAnalysis uses and suppresses repeat toasts.
        /// ActionStatus separately suppresses repeat hardware actions, so either can be cleared
        /// without the other.
        /// </summary>
        private FlipStatus _toastStatus = FlipStatus.JustStart;
        private FlipStatus _actionStatus = FlipStatus.JustStart;
        public FlipStatus ToastStatus {
            get {
                return _toastStatus;
            }
            set {
                if (this._toastStatus != value) {
                    this._toastStatus = value;
                    // new toast status => do ResetTimer()
                    this.ResetTimer();
                }
            }
        }
        public FlipStatus ActionStatus {
            get {
                return _actionStatus;
            }
            set {
                if (_actionStatus != value) {
                    this._actionStatus = value;
                }
            }
        }

        /// <summary>
        /// Last position acted on by FunctionNotebook or FunctionTablet once their window was full;
        /// FunctionTablet reads it to drop the first tablet decision. ResetTimer clears it when it
        /// starts a stopped timer.
        /// </summary>
        private FlipStatus _lastStatus = FlipStatus.JustStart;
        /// <summary>
        /// Consecutive notebook and tablet classifications; in TwoSensorAnalysis each status resets
        /// the other status's counter.
        /// </summary>
        private int _counterNb = 0;
        private int _counterTb = 0;
        /// <summary>
        /// Tablet readings are classified only while the accelerometer magnitude stays within 0.4
        /// of 1.0.
        /// </summary>
        private const double _defaultGForceDiff = 0.40;

        /// <summary>
        /// Roaming application-data folder of the user whose settings CheckUserSetting last read;
        /// set to null after a failure.
        /// </summary>
        private string _settingPath = null;

        /// <summary>
        /// The timer is built here but not started; OnStart starts it. ToastStatus already holds
        /// JustStart, so assigning it again does not reach ResetTimer through the setter.
        /// </summary>
        public TransformService() {
            InitializeComponent();
            SetupLog();
            SetupPath();
            SetupTimer();
            SetupToast();
            
            // Both flags have to be set before the service starts, or OnPowerEvent and
            // OnSessionChange are not called.
            SetupPowerEvent();
            SetupLoginEvent();

            ToastStatus = FlipStatus.JustStart;
            ActionStatus = FlipStatus.JustStart;
            _thermalStatus = ThermalStatus.JustStart;
        }

        private void SetupLoginEvent() {
            this.CanHandleSessionChangeEvent = true;
        }

        private void SetupPowerEvent() {
            this.CanHandlePowerEvent = true;
        }

        /// <summary>
        /// On logon every status returns to JustStart, so the next decided position runs its
        /// actions again, while DoToast stays silent for that first change.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription) {
            switch (changeDescription.Reason) {
                case SessionChangeReason.SessionLogon:
                    this.ToastStatus = FlipStatus.JustStart;
                    this.ActionStatus = FlipStatus.JustStart;
                    this._thermalStatus = ThermalStatus.JustStart;
                    this.ResetTimer();
                    break;
            }

            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Suspend stops sampling and resets the sensor. Resume clears readiness and the counters,
        /// so the full warm-up and readiness wait run again before the first reading.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
            switch (powerStatus) {
                case PowerBroadcastStatus.QuerySuspend:
                case PowerBroadcastStatus.Suspend:
                    this.StopTimer();
                    if (this._accelerometer != null) {
                        this._accelerometer.ResetSensor();
                    }
                    break;
                case PowerBroadcastStatus.ResumeSuspend:
                    this._sensorReady = false;
                    this._startCounter = 0;
                    this._sensorError = 0;
                    this.ToastStatus = FlipStatus.JustStart;
                    this.ActionStatus = FlipStatus.JustStart;
                    this._thermalStatus = ThermalStatus.JustStart;
                    this.ResetTimer();
                    break;
            }

            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Helpers are resolved against the service's base directory rather than the current
        /// directory; a failure is logged and leaves the remaining paths null.
        /// </summary>
        private void SetupPath() {
            try {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                this._gSensorToggle = Path.Combine(basePath, this._toggleName);
                this._touchpadOperationPath = Path.Combine(basePath, this._touchpadName);
                this._toastPath = Path.Combine(basePath, this._toastName);
                this._launcher = Path.Combine(basePath, this._launcherName);
                this._dir = basePath;
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Builds a path under the current identity's profile and opens it with FileMode.Create,
        /// which creates the file or truncates it to zero length; the file is then closed at once.
        /// </summary>
        private void LoadUserSettings() {
            try {
                WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                string userName = principal.Identity.Name;
                EventLog.WriteEntry("get: " + userName);

                string settingPath = String.Format(@"C:\Users\{0}\AppData\Roaming\BRIVERIA Flip\setting.xml", userName);

                FileStream file = File.Open(settingPath, FileMode.Create);
                file.Close();
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Counters are cleared before the timer starts so the warm-up runs from zero; the
        /// SensorEnter handler may set _sensorReady before SetupSensor's wait runs out.
        /// </summary>
        protected override void OnStart(string[] args) {
            this._sensorReady = false;
            this._startCounter = 0;
            this._sensorError = 0;

            try {
                SensorManager.SensorEnter += new SensorEnterEventHandler(SensorManager_SensorEnter);
                this.ResetTimer();
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString());
            }
        }

        /// <summary>
        /// Only the first sensor whose friendly name contains "orientation", ignoring case, sets
        /// _sensorReady; later events change nothing.
        /// </summary>
        private void SensorManager_SensorEnter(Sensor sensor, SensorState state) {
            try {
                if (!this._sensorReady &&
                    (sensor.FriendlyName.ToLowerInvariant().Contains("orientation"))) {
                    this._sensorReady = true;
                    EventLog.WriteEntry("SensorEvent: g-sensor ready");
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString());
            }
        }

        /// <summary>
        /// Stops the timer without taking _timerLock, so a tick already running still finishes.
        /// Removing a new delegate instance works because delegate equality compares target and
        /// method.
        /// </summary>
        protected override void OnStop() {
            if (this._timer != null) {
                if (this._timer.Enabled) {
                    this._timer.Stop();
                }
            }

            try {
                SensorManager.SensorEnter -= new SensorEnterEventHandler(SensorManager_SensorEnter);
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString());
            }
        }

        /// <summary>
        /// Starts the timer only if it exists and is stopped, without touching counters or
        /// statuses.
        /// </summary>
        protected override void OnContinue() {
            base.OnContinue();
            if (this._timer != null) {
                if (!this._timer.Enabled) {
                    this._timer.Start();
                }
            }
        }

        /// <summary>
        /// Extends sampling by another 8 ticks whenever something happens. Counters and _lastStatus
        /// are cleared only when the timer was stopped, so a reset during a run keeps the current
        /// window. Monitor locks and mutexes are re-entrant for their owning thread, so calls from
        /// inside a tick do not deadlock.
        /// </summary>
        private void ResetTimer() {
            try {
                // Named mutex shared by every caller, including timer threads, so two resets never
                // interleave. The timer lock, taken first as in each tick, keeps a reset out of a
                // running tick or stop.
                lock (this._timerLock) {
                    using (Mutex m = new Mutex(false, "mReset")) {
                        m.WaitOne();

                        if (this._timer == null) {
                            this.SetupTimer();
                        }

                        this._timerCounter = _defaultTimerCounter;

                        if (!this._timer.Enabled) {
                            this._counterNb = 0;
                            this._counterTb = 0;
                            this._lastStatus = FlipStatus.JustStart;
                            this._timer.Start();
                        }

                        m.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Zeroing _timerCounter means a restart that skips ResetTimer, as in OnContinue, runs only
        /// one more tick.
        /// </summary>
        private void StopTimer() {
            try {
                lock (this._timerLock) {
                    if (this._timer == null) {
                        this.SetupTimer();
                    }
                    if (this._timer.Enabled) {
                        this._timer.Stop();
                    }
                    this._timerCounter = 0;
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The source has to be registered to the custom log before the component's EventLog can
        /// write through it. Registration needs administrative rights, which the LocalSystem
        /// account set in the installer has.
        /// </summary>
        private void SetupLog() {
            string sSource = "TransformServiceSource";
            string sLog = "TransformServiceLog";

            if (!EventLog.SourceExists(sSource)) {
                EventLog.CreateEventSource(sSource, sLog);
            }

            this.EventLog.Source = sSource;
            this.EventLog.Log = sLog;
        }

        /// <summary>
        /// Subscribes the Elapsed handler once per timer object; ResetTimer and StopTimer call this
        /// only when _timer is null, so handlers do not stack.
        /// </summary>
        private void SetupTimer() {
            this._timer = new System.Timers.Timer();
            this._timer.Interval = 400; // 0.4 sec.
            this._counterTb = 0;
            this._counterNb = 0;
            this._timer.Elapsed += new ElapsedEventHandler(this._timer_Elapsed);
            this._timerCounter = _defaultTimerCounter;
        }

        /// <summary>
        /// Each tick analyses one sample, then counts down. A ResetTimer call made during the
        /// analysis has already restored the counter to 8, so that tick leaves 7 and the timer
        /// keeps running.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e) {
            lock (this._timerLock) {
                this.TwoSensorAnalysis();
                if (--this._timerCounter < 0) {
                    this.StopTimer();
                }
            }
        }

        /// <summary>
        /// Called while the accelerometer is null. Until the ready flag is set, each call extends
        /// the timer and counts toward the limit of 15; the call that finds the limit reached
        /// forces readiness and creates the accelerometer, with OnGSensorChanged as its change
        /// handler.
        /// </summary>
        private void SetupSensor() {
            if (!this._sensorReady) {
                if (this._startCounter < _defaultStartCounterTil) {
                    this._startCounter++;
                    this.ResetTimer();
                }
                else {
                    this._sensorReady = true;
                }
            }

            if (this._sensorReady) {
                try {
                    EventLog.WriteEntry("new accelerometer");
                    this._accelerometer = new LibAccelerometer(new LibAccelerometer.AccelerometerEventHandler(this.OnGSensorChanged));
                    this._accelerometer.SetupSensor();
                }
                catch (Exception ex) {
                    EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Library callback: an empty message is treated as a change and extends sampling; any
        /// other message is logged as an error.
        /// </summary>
        private void OnGSensorChanged(object sender, ClassEventArgs e) {
            if (string.IsNullOrEmpty(e.Message)) {
                this.ResetTimer();
            }
            else {
                EventLog.WriteEntry(e.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// A failure to create the shortcut is logged and does not stop construction.
        /// </summary>
        private void SetupToast() {
            try {
                var toastInstaller = new LibToastInstaller();
                toastInstaller.TryCreateShortcut();
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Acts only once three consecutive notebook samples have arrived. _counterNb keeps growing
        /// after that, so each later notebook tick calls DoToast and DoAction again, and both
        /// return early when nothing has changed.
        /// </summary>
        private void FunctionNotebook(double angle) {
            if (this._counterNb < _defaultWindowSize) {
                return;
            }

            try {
                this._lastStatus = FlipStatus.Notebook;

                this.DoToast(FlipStatus.Notebook);
                this.DoAction(FlipStatus.Notebook, angle);
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Works like FunctionNotebook, but the first full tablet window after JustStart, or after
        /// notebook at an angle above 330, only records Tablet and returns. Because _counterTb
        /// keeps counting, the very next tablet tick passes this filter and acts.
        /// </summary>
        private void FunctionTablet(double angle) {
            if (this._counterTb < _defaultWindowSize) {
                return;
            }

            try {
                // filter begining inner state
                bool filterOut = false;
                if (
                    (this._lastStatus == FlipStatus.JustStart) ||
                    ((this._lastStatus == FlipStatus.Notebook) && (angle > 330))
                   ) {
                    filterOut = true;
                }

                this._lastStatus = FlipStatus.Tablet;

                if (filterOut) {
                    return;
                }

                this.DoToast(FlipStatus.Tablet);
                this.DoAction(FlipStatus.Tablet, angle);
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Every running TransformNotifier process is killed before the status changes. The first
        /// change away from JustStart updates ToastStatus silently; later changes show a toast.
        /// Assigning ToastStatus also resets the timer through its setter.
        /// </summary>
        private void DoToast(FlipStatus status) {
            try {
                if (this.ToastStatus == status) {
                    // filtered duplicate message
                    return;
                }

                // kill old toast
                Process[] toasts =
                    Process.GetProcessesByName("TransformNotifier");
                if (toasts.Length > 0) {
                    foreach (Process p in toasts) {
                        p.Kill();
                    }
                }

                // toast window check
                bool bShowToast = true;
                if (this.ToastStatus == FlipStatus.JustStart) {
                    // from begining
                    bShowToast = false;
                }

                this.ToastStatus = status;

                if (bShowToast) {
                    if (this._logMode) {
                        EventLog.WriteEntry("Toast: " + this.ToastStatus);
                    }
                    ShowToast(this.ToastStatus.ToString());
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Applies the settings for a new position once; repeats return early. The auto-rotation
        /// helper is launched only when the current state disagrees with the target: disabled in
        /// tablet, enabled in notebook.
        /// </summary>
        private void DoAction(FlipStatus status, double angle) {
            if (this.ActionStatus == status) {
                return;
            }

            this.ActionStatus = status;
            if (this._logMode) {
                EventLog.WriteEntry(String.Format("Action: {0}, angle: {1}", this.ToastStatus, angle));
            }

            /* Check autorotation */
            try {
                LibGSensorState.AutoRotationState autoRotate = LibGSensorState.GetAutoRotationState();
                // After a failed query, ActionStatus goes back to JustStart so a later tick
                // applies the position again. The switch below still runs, but Fail matches
                // neither toggle condition, so only the auto-rotation launch is skipped.
                if (autoRotate == LibGSensorState.AutoRotationState.Fail) {
                    EventLog.WriteEntry("Something wrong: GetAutoRotationState() failed");
                    ActionStatus = FlipStatus.JustStart;
                    ResetTimer();
                }

                // Tablet passes 1 to the touchpad, 0 to keyboard and Wi-Fi, and selects thermal
                // level 1; Notebook uses the opposite values.
                switch (status) {
                    case FlipStatus.Tablet:
                        if (autoRotate == LibGSensorState.AutoRotationState.Disable) {
                            Process.Start(this._gSensorToggle);
                        }
                        this.SetTouchpadOperation(1);
                        this.SetKeyboardOperation(0);
                        this.SetWifiPower(0);
                        this.ThermalLev1();
                        break;
                    case FlipStatus.Notebook:
                        if (autoRotate == LibGSensorState.AutoRotationState.Enable) {
                            Process.Start(this._gSensorToggle);
                        }
                        this.SetTouchpadOperation(0);
                        this.SetKeyboardOperation(1);
                        this.SetWifiPower(1);
                        this.ThermalLev0();
                        break;
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Tries the launcher in the active console session first. A zero session id or a false
        /// return from the launch falls back to starting the touchpad helper directly from the
        /// service. An exception is only logged and leaves ret true, so it does not trigger the
        /// fallback.
        /// </summary>
        private void SetTouchpadOperation(int i) {
            bool ret = true;

            try {
                string cmd = "";
                uint sessionId = ProcessLauncherNormal.WTSGetActiveConsoleSessionId();
                if (sessionId > 0) {
                    cmd = "\"" + this._launcher + "\" " + i.ToString();
                    if (!ProcessLauncherNormal.StartProcessWithNormal(null, cmd, false)) {
                        ret = false;
                    }
                }
                else {
                    ret = false;
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }

            if (!ret) {
                this.SetTouchpadOperation0(i);
            }
        }

        /// <summary>
        /// Starts the helper hidden, with the value as its only argument, and does not wait for it
        /// to exit; disposing the Process object does not end the child.
        /// </summary>
        private void SetTouchpadOperation0(int i) {
            try {
                using (Process p = new Process()) {
                    p.StartInfo.FileName = this._touchpadOperationPath;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Arguments = i.ToString();
                    p.Start();
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Any non-empty message returned by the Wi-Fi call is logged at information level.
        /// </summary>
        private void SetWifiPower(int i) {
            try {
                string message = WifiControl.Program.SetPowerWithCheck(i);
                if (!string.IsNullOrEmpty(message)) {
                    EventLog.WriteEntry(message);
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Impersonates the current user's token so that ApplicationData resolves to that user's
        /// roaming folder, loads the configuration from there and returns its ShowToast flag. The
        /// finally block undoes the impersonation before disposing the identity and closing the
        /// token, so the thread returns to the service identity even if loading throws.
        /// </summary>
        private bool CheckUserSetting() {
            bool result = false;

            try {
                IntPtr hToken = SessionFinder.GetCurrentUserToken();
                if (hToken == IntPtr.Zero) {
                    return false;
                }

                WindowsIdentity identity = new WindowsIdentity(hToken);
                WindowsImpersonationContext impersonation = identity.Impersonate();
                try {
                    string appdataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    this._settingPath = appdataFolder;

                    LibTransformConfig config = new LibTransformConfig();
                    config.LoadFromFile(appdataFolder);

                    if (config.ShowToast) {
                        result = true;
                    }
                }
                finally {
                    impersonation.Undo();
                    identity.Dispose();
                    // Wrapping the raw token in SafeAccessTokenHandle and disposing it closes the
                    // handle that GetCurrentUserToken returned.
                    new SafeAccessTokenHandle(hToken).Dispose();
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                result = false;
                this._settingPath = null;
            }

            return result;
        }

        /// <summary>
        /// A toast is shown only when the user's configuration enables it; the status name, Tablet
        /// or Notebook, becomes the notifier's command-line argument.
        /// </summary>
        private void ShowToast(string str) {
            if (!this.CheckUserSetting()) {
                return;
            }

            try {
                string cmd = "\"" + this._toastPath + "\" " + str;
                ProcessLauncherNormal.StartProcessWithNormal(null, cmd, false);
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Starts a command line in the local interactive session, with the service directory as
        /// working folder. Returns false when no session token is found or the launch throws.
        /// </summary>
        private bool CreateProcess(string str) {
            bool result = true;
            try {
                IntPtr hToken = SessionFinder.GetLocalInteractiveSession();
                if (hToken != IntPtr.Zero) {
                    ProcessLauncher.StartProcessAsUser(null, str, this._dir, hToken);
                }
                else {
                    result = false;
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns null whenever no reading is available: while the sensor is still being set up,
        /// while it stays unavailable, or after an exception resets it. Unavailable reads extend
        /// the timer and raise _sensorError from 0 to 101; the 102nd unavailable read stops the
        /// timer instead.
        /// </summary>
        private GSensorData GetGSensor1() {
            GSensorData result = null;
            try {
                if (this._accelerometer != null) {
                    if (!this._accelerometer.Available) {
                        // Setup is retried at most once per tick, before availability is checked.
                        this._accelerometer.SetupSensor();
                    }

                    if (this._accelerometer.Available) {
                        this._accelerometer.Refresh();
                        result = new GSensorData(
                            this._accelerometer.X,
                            this._accelerometer.Y,
                            this._accelerometer.Z);
                    }
                    else {
                        EventLog.WriteEntry("GSensor not available, retrying...", EventLogEntryType.Warning);
                        this.ResetTimer();
                        if (this._sensorError > 100) {
                            this.StopTimer();
                        }
                        else {
                            this._sensorError++;
                        }
                    }
                }
                else {
                    // The accelerometer is only created here, so the tick that creates it still
                    // returns null.
                    this.SetupSensor();
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                if (this._accelerometer != null) {
                    this._accelerometer.ResetSensor();
                }
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Runs the helper by its bare name and parses its output as colon-separated X:Y:Z. Returns
        /// null if there are fewer than three fields or any field fails to parse.
        /// </summary>
        private GSensorData GetGSensor2() {
            GSensorData result = null;
            try {
                using (Process p = new Process()) {
                    p.StartInfo.FileName = this._stSensorName;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();

                    string sResults = p.StandardOutput.ReadToEnd();
                    string[] lines = sResults.Split('\n');

                    // 1st-2nd maybe empty
                    string lastStr = string.Empty;
                    // Example: output "1:2:3\n" splits into "1:2:3" and an empty string; i = 1
                    // finds the empty last entry, so i = 2 picks "1:2:3". Only the last two
                    // entries are tried.
                    for (int i = 1; i < 3; i++) {
                        if (!string.IsNullOrEmpty(lastStr)) {
                            break;
                        }
                        if (lines.Length >= i) {
                            lastStr = lines[lines.Length - i];
                        }
                    }

                    var xyzStrArray = lastStr.Split(':');
                    if (xyzStrArray.Length > 2) {
                        bool ret = true;
                        double x, y, z;
                        // The default double style allows trailing white space, so a carriage
                        // return left over from \r\n output still parses.
                        if (!double.TryParse(xyzStrArray[0], out x)) {
                            ret = false;
                        }
                        if (!double.TryParse(xyzStrArray[1], out y)) {
                            ret = false;
                        }
                        if (!double.TryParse(xyzStrArray[2], out z)) {
                            ret = false;
                        }

                        if (ret) {
                            result = new GSensorData(x, y, z);
                        }
                    }
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Runs once per tick. The first 8 ticks only count and extend the timer. After that it
        /// reads both sensors, rejects bad samples, turns the pair into an angle, classifies it and
        /// updates the consecutive counters that gate FunctionNotebook and FunctionTablet.
        /// </summary>
        private bool TwoSensorAnalysis() {
            if (_startCounter < _defaultStartCounterWait) {
                _startCounter++;
                this.ResetTimer();
                return true;
            }

            GSensorData data1 = null;
            GSensorData data2 = null;

            try {
                data1 = this.GetGSensor1();
                if (data1 == null) {
                    return true;
                }
                // The helper process runs only once the library sensor has produced a reading.
                data2 = this.GetGSensor2();
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }

            // If either reading is missing, the tick ends without touching the counters.
            if (data1 != null && data2 != null) {
                try {
                    // sensor blocked
                    if (Math.Abs(data1.X) > 0.92) {
                        return true;
                    }

                    // don't use (11, 11, 11) / (2047, 2047, 2047)
                    if (((data2.X == data2.Y) && (data2.X == data2.Z)) || (data2.X == _lastX) && (data2.Y == _lastY) && (data2.Z == _lastZ)) {
                        return true;
                    }
                    else if (Math.Abs(data2.X) > (16.0 * 128)
                        || Math.Abs(data2.Y) > (16.0 * 128)
                        || Math.Abs(data2.Z) > (16.0 * 128)) {
                        return true;
                    }

                    // Stored only after the checks pass, so staleness is judged against the last
                    // accepted sample.
                    this._lastX = data2.X;
                    this._lastY = data2.Y;
                    this._lastZ = data2.Z;

                    // projection to YZ, YZ already.
                    // turn around
                    Vector v1 = new Vector(-data1.Y, data1.Z);
                    Vector v2 = new Vector(data2.Y, data2.Z);

                    // result: angle
                    double angle = Math.Atan2(Vector.CrossProduct(v1, v2), v1 * v2) * 180.0 / Math.PI;
                    // Maps the range to 0–360, so -90 becomes 270.
                    if (angle < 0d) { angle += 360d; }

                    if (this._logAngle) {
                        EventLog.WriteEntry("Angle: " + angle.ToString());
                    }

                    // decide
                    FlipStatus status = this.AngleAnalysis(angle, data1);
                    // Each notebook sample clears the tablet count and each tablet sample the
                    // notebook count, so the window counts only consecutive agreeing samples;
                    // JustStart clears both.
                    switch (status) {
                        case FlipStatus.JustStart:
                            _counterNb = 0;
                            _counterTb = 0;
                            break;
                        case FlipStatus.Notebook:
                            _counterNb++;
                            _counterTb = 0;
                            this.FunctionNotebook(angle);
                            break;
                        case FlipStatus.Tablet:
                            _counterNb = 0;
                            _counterTb++;
                            this.FunctionTablet(angle);
                            break;
                        default:
                            _counterNb = 0;
                            _counterTb = 0;
                            break;
                    }
                    // Updated only after classification, so AngleAnalysisNotebook compares against
                    // the previous sample's angle.
                    this._lastAngle = angle;
                }
                catch (Exception) {
                }
            }

            return true;
        }

        // angle decide
        private FlipStatus AngleAnalysis(double angle, GSensorData data) {
            // Chooses the angle table by ToastStatus. In tablet state a sample is classified only
            // if the accelerometer magnitude lies between 0.6 and 1.4; (0, 0.6, 0.8) has magnitude
            // 1.0 and passes, while any other magnitude yields JustStart.
            FlipStatus result = FlipStatus.JustStart;

            try {
                switch (this.ToastStatus) {
                    case FlipStatus.JustStart:
                        result = this.AngleAnalysisBeginning(angle);
                        break;
                    case FlipStatus.Notebook:
                        result = this.AngleAnalysisNotebook(angle);
                        break;
                    case FlipStatus.Tablet:
                        // G-Force check
                        double gForce = Math.Sqrt(Math.Pow(data.X, 2) + Math.Pow(data.Y, 2) + Math.Pow(data.Z, 2));
                        double gForceDiff = Math.Abs(gForce - 1.0);
                        if (gForceDiff < _defaultGForceDiff) {
                            result = this.AngleAnalysisTablet(angle);
                        }
                        break;
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }

            return result;
        }

        /// <summary>
        /// Leaving tablet needs 60–185 degrees, a narrower notebook band than the 30–185 of the
        /// other tables; 185–195, and 60 or below, give JustStart.
        /// </summary>
        private FlipStatus AngleAnalysisTablet(double angle) {
            FlipStatus result = FlipStatus.JustStart;

            if (angle > 195.0) {
                result = FlipStatus.Tablet;
            }
            else if ((angle < 185.0) && (angle > 60.0)) {
                result = FlipStatus.Notebook;
            }

            return result;
        }

        /// <summary>
        /// Between 185 and 195 nothing is decided, so a reading must cross that band to switch. A
        /// drop to 30 or below right after an angle above 180 counts as tablet and increments
        /// _counterTb here; TwoSensorAnalysis increments it again, so such a sample counts twice.
        /// </summary>
        private FlipStatus AngleAnalysisNotebook(double angle) {
            FlipStatus result = FlipStatus.JustStart;

            if (angle > 195.0) {
                result = FlipStatus.Tablet;
            }
            else if ((angle < 185.0) && (angle > 30.0)) {
                result = FlipStatus.Notebook;
            }
            else if ((angle <= 30.0) && (this._lastAngle > 180.0)) {
                _counterTb++;
                result = FlipStatus.Tablet;
            }

            return result;
        }

        /// <summary>
        /// Before any position is known, angles under 20 also mean tablet, while 20–30 and 185–195
        /// stay undecided.
        /// </summary>
        private FlipStatus AngleAnalysisBeginning(double angle) {
            FlipStatus result = FlipStatus.JustStart;

            if (angle > 195.0) {
                result = FlipStatus.Tablet;
            }
            else if ((angle < 185.0) && (angle > 30.0)) {
                result = FlipStatus.Notebook;
            }
            else if (angle < 20.0) {
                result = FlipStatus.Tablet;
            }

            return result;
        }

        /// <summary>
        /// Only a false result is logged; notebook sends 1 and tablet sends 0.
        /// </summary>
        private void SetKeyboardOperation(int value) {
            try {
                var result = ATK.Program.SetKeyboardAvailable(value);
                if (!result) {
                    EventLog.WriteEntry("set keyboard failed");
                }
            }
            catch (Exception ex) {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Cached in _thermalStatus, so repeated tablet decisions do not call SetThermalLevel
        /// again; the result is logged whatever its value.
        /// </summary>
        private void ThermalLev1() {
            if (this._thermalStatus == ThermalStatus.Lev1) {
                return;
            }
            this._thermalStatus = ThermalStatus.Lev1;
            var result = ATK.Program.SetThermalLevel(1);
            EventLog.WriteEntry(String.Format("set thermal lev(1), result: {0}", result));
        }

        /// <summary>
        /// Same as ThermalLev1, but for level 0, which notebook uses.
        /// </summary>
        private void ThermalLev0() {
            if (this._thermalStatus == ThermalStatus.Lev0) {
                return;
            }
            this._thermalStatus = ThermalStatus.Lev0;
            var result = ATK.Program.SetThermalLevel(0);
            EventLog.WriteEntry(String.Format("set thermal lev(0), result: {0}", result));
        }
    }
}
