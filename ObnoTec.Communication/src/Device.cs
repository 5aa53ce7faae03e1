/*
 * Holds the live state of one therapy unit as a bindable object. Callers write readings, settings
 * and status into the properties. Every setter that sees a real change calls NotifyChange for
 * itself and for each computed property that reads it, such as ModeName, Rate, Width or the
 * connection flags. Streamed data and session records bypass the properties and go through the
 * Invoke and Trigger methods, which post the matching event to the UI thread through
 * Execute.OnUIThread. Report downloads swap the StatisticsCollector under dailyLocker and return a
 * disposable that cancels them. Connected builds a ProtocolV4 around this object and its
 * Connection, so Connection must be assigned first.
 */
using ObnoTec.Common;
using ObnoTec.Communication.Protocols;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ObnoTec.Communication;

/// <summary>
/// Each property compares before assigning, so writing an unchanged value raises no notification;
/// BatteryPrecentage and BatteryVoltage are the exceptions and notify on every sample. Computed
/// getters keep no state and are re-evaluated from the backing fields on every read, which is why a
/// setter must also notify every computed name that depends on it.
/// </summary>
public class Device : NotifyPropertyChanged {
    public int DeviceTypeCounter { get; set; }
    /// <summary>
    /// SetDeviceInfo sets this to true once the type and capabilities come from a packet, and Reset
    /// sets it back to false.
    /// </summary>
    public bool DeviceTypeFromPacket { get; set; } = false;

    private DeviceType _type;
    private string _typeId;
    private Warning _warning;

    private DeviceState _state;
    private SettingsScreen _settingsScreen;
    private RemoteSwitchStatus _remoteSwitch;
    private SettingType _setting;
    private WorkRest _workRest;
    private EmgStim _emgStim;
    private CriticalError _criticalError;
    /// <summary>
    /// Stays null until an error array is assigned, and Reset puts null back, so readers must allow
    /// for null as well as an empty array.
    /// </summary>
    private StimFError[] _stimFErrors = null;
    private bool _arrow1Flashing = false, _arrow2Flashing = false;
    private string _settingsDate;
    private int _settingNumber = 0, _warningDetails = 0, _settingValue = 0;
    private bool _isStarted = false, _isPaused = false;
    private double _channel1, _channel2, _threshold1, _threshold2;
    private TimeSpan _time = TimeSpan.Zero, _workTime = TimeSpan.Zero, _restTime = TimeSpan.Zero;
    private TimeSpan _etsStimTime = TimeSpan.Zero;
    private int _phaseCount, _trials, _soundVolume;
    private string _firmwareVersion;
    private DeviceMode _mode;
    private byte _soundForStim, _stimRate, _electrodeDischargeTime, _program; // BYTE
    private ushort _stimWidth; // WORD
    private double _battery;
    private int _currentPhaseNumber;
    private EmgEtsStim _currentPhase;
    private byte _segmentCountdown;
    private byte _trialsCountdown;
    private ClinicalMode _clinicalMode;
    private bool _isLocked, _isLockedEmg, _isLockedStim, _isLockedStimProg;
    private bool _isChannel2OnStim;
    private AlternatingSynchronous _alternatingSynchronous;
    private CurrentPhaseType _currentPhaseType;
    private EmgStim _channel1Status, _channel2Status;
    private EmgStim _channel3Status, _channel4Status;
    private SoundMode _biofeedbackSound;
    private AutoManual _thresholdType;
    /// <summary>
    /// Both filters start as Wide, which FilterText reports as "On" for channel one.
    /// </summary>
    private WideNarrow _filter1 = WideNarrow.Wide, _filter2 = WideNarrow.Wide;
    private OnOff _channel2State;
    private OnOff _feedbackInhibit = OnOff.Off;
    private DeviceLang _lang;
    private ThresholdRatio _thresholdRatio;
    private double _rampUp, _rampDown;
    private int _totalPackets = 0, _errorPackets = 0;
    private byte _stimRateMin, _stimRateMax;
    private ushort _stimWidthMin, _stimWidthMax;
    private double _stim1, _stim2, _stim3, _stim4;
    private TimeSpan _programTime, _phaseTime;
    private ushort _tensTimeCounter;
    private byte _powerOffCounter;
    private double _delay;
    private PhaseType _settingsPhaseType;
    private DatePart _settingsDatePart;
    private int _etsStimCountdown;
    private DateTime _settingsDateTime;

    private double _errorRate = 0;
    private double _stimLimit;
    private byte _bargraphAveraging = 0;
    private bool _isPressureModeOnChannelA = false, _isPumpActive = false;

    // Per device properties, set from the packets or the type
    private int? _emgChannels = null, _stimChannels = null;
    /// <summary>
    /// Null means no explicit value, and the capability getters then derive the answer from Type.
    /// SetDeviceInfo fills all four overrides at once and Reset clears them, so they never survive
    /// a reset.
    /// </summary>
    private bool? _supportsDeviceControlled = null, _supportsHomeReport = null;

    // Set from 194v1
    private string _name;
    /// <summary>
    /// Filled by SetDeviceInfo together with _name; when not null it wins over _firmwareVersion in
    /// the FirmwareVersion getter.
    /// </summary>
    private string _version;

    // Set from the packets
    private int _emgPerSecond = 16;
    /// <summary>
    /// The four channel-active flags start false and Reset clears them; nothing in this class
    /// derives them from the channel counts.
    /// </summary>
    private bool _channel1Active = false, _channel2Active = false, _channel3Active = false, _channel4Active = false;

    // These are for the moving averages for the battery precentage (to smooth out the voltage/percentages)

    private CircularQueue<int> _batteryPrecentages;

    /// <summary>
    /// Both queues are created lazily by the first sample written through the matching setter, so
    /// before any sample the averages read as zero.
    /// </summary>
    private CircularQueue<int> _batteryVoltages;

    /// <summary>
    /// Reading returns the rounded mean of the samples currently held, not the last value written.
    /// Example: samples 80, 81 and 83 total 244, 244 / 3 = 81.33, and Math.Round gives 81.
    /// </summary>
    public int BatteryPrecentage {
        get {
            if (_batteryPrecentages == null)
                return 0;

            int total = 0;
            for (int i = 0; i < _batteryPrecentages.Count; i++) {
                total += _batteryPrecentages[i];
            }

            // The queue is created just before its first Enqueue, so by the time this division
            // runs it holds at least one sample and Count is not zero.
            return (int)Math.Round((double)total / _batteryPrecentages.Count);
        }

        set {
            if (_batteryPrecentages == null)
                _batteryPrecentages = new CircularQueue<int>(10);

            // This setter has no equality check, unlike the others: every write is a new sample
            // that can move the average, so the change is always announced.
            _batteryPrecentages.Enqueue(value);
            NotifyChange(() => BatteryPrecentage);
        }
    }
    /// <summary>
    /// Averages voltage samples the same way as BatteryPrecentage, using its own queue. Example:
    /// samples 3700 and 3701 average to 3700.5, and Math.Round, which rounds a midpoint to the even
    /// neighbour by default, returns 3700.
    /// </summary>
    public int BatteryVoltage {
        get {
            if (_batteryVoltages == null)
                return 0;

            int total = 0;
            for (int i = 0; i < _batteryVoltages.Count; i++) {
                total += _batteryVoltages[i];
            }

            return (int)Math.Round((double)total / _batteryVoltages.Count);
        }

        set {
            if (_batteryVoltages == null)
                _batteryVoltages = new CircularQueue<int>(10);

            _batteryVoltages.Enqueue(value);
            NotifyChange(() => BatteryVoltage);
        }
    }

    /// <summary>
    /// These events carry streamed data that the properties do not hold; each one is raised only
    /// through its Invoke method, which posts the call to the UI thread.
    /// </summary>
    public event Action<DateTime, bool, byte[]> PacketReceived;
    public event Action<DateTime, double, double> EmgReceived;
    public event Action<DateTime, double, double, double, double> StimReceived;
    public event Action<string> DebugReceived;
    public event Action<bool> PumpActivity;

    /// <summary>
    /// The outer null check skips the copy and the post when nobody listens. The check is repeated
    /// inside the lambda because a handler can detach between queuing and running. Only the length
    /// bytes starting at offset reach subscribers.
    /// </summary>
    public void InvokePacketReceived(DateTime time, bool parityOk, byte[] buffer, int offset, int length) {
        if (PacketReceived != null) {
            // Create a buffer because we are sending it on a different thread
            // And the buffer will have been discarded or changed by the time the console writes it
            var newBuffer = new byte[length];
            Array.Copy(buffer, offset, newBuffer, 0, length);

            Execute.OnUIThread(() => { if (PacketReceived != null) PacketReceived(time, parityOk, newBuffer); });
        }
    }
    /// <summary>
    /// This method does not write Channel1 or Channel2; the values go straight to subscribers
    /// together with the timestamp the caller supplies.
    /// </summary>
    public void InvokeEmgReceived(DateTime time, double channel1, double channel2) {
        if (EmgReceived != null) {
            Execute.OnUIThread(() => { if (EmgReceived != null) EmgReceived(time, channel1, channel2); });
        }
    }
    /// <summary>
    /// Same pattern as InvokeEmgReceived, with four stim values; the Stim1 to Stim4 properties are
    /// not changed here.
    /// </summary>
    public void InvokeStimReceived(DateTime time, double channel1, double channel2, double channel3, double channel4) {
        if (StimReceived != null) {
            Execute.OnUIThread(() => { if (StimReceived != null) StimReceived(time, channel1, channel2, channel3, channel4); });
        }
    }
    /// <summary>
    /// Copies the delegate once and posts that copy, so the handlers subscribed at the moment of
    /// the call receive the message even if they detach before the post runs.
    /// </summary>
    public void InvokeDebug(string message) {
        var handle = DebugReceived;
        if (handle != null)
            Execute.OnUIThread(() => { handle(message); });
    }
    /// <summary>
    /// Only relays the flag; the IsPumpActive property is separate and is not changed here.
    /// </summary>
    public void InvokePumpActivity(bool isActive) {
        if (PumpActivity != null) {
            Execute.OnUIThread(() => { PumpActivity?.Invoke(isActive); });
        }
    }

    /// <summary>
    /// Session callback for the 191v1 packet family; it differs from the 190v1 handler only by
    /// having no clinic name and by taking the 191v1 patient and statistics types.
    /// </summary>
    public delegate void DeNovoSessionHandler(int index, int total, ObnoTec.Communication.Protocols.Packet191v1.PatientData patient, ObnoTec.Communication.Protocols.Packet191v1.SessionStatistics session);
    public delegate void RalveTroSessionHandler(int index, int total, string clinicName, ObnoTec.Communication.Protocols.Packet190v1.PatientData patient, ObnoTec.Communication.Protocols.Packet190v1.SessionStatistics session);

    /// <summary>
    /// Handler is triggered when a Ralvetro session packet is received, once for each session.
    /// <see cref="index"/> is the index of the session and <see cref="total"/> is the session count for this device.
    /// </summary>
    public event RalveTroSessionHandler OnRalveTroSession;
    /// <summary>
    /// Handler is triggered when a DeNovo session packet is received, once for each session.
    /// <see cref="index"/> is the index of the session and <see cref="total"/> is the session count for this device.
    /// </summary>
    public event DeNovoSessionHandler OnDeNovoSession;

    /// <summary>
    /// Raises the 190v1 session event on the UI thread and checks again for subscribers when the
    /// posted call runs.
    /// </summary>
    public void TriggerRalveTroSession(int index, int total, string clinicName, ObnoTec.Communication.Protocols.Packet190v1.PatientData patient, ObnoTec.Communication.Protocols.Packet190v1.SessionStatistics session) {
        if (OnRalveTroSession != null)
            Execute.OnUIThread(() => { OnRalveTroSession?.Invoke(index, total, clinicName, patient, session); });
    }
    /// <summary>
    /// Same pattern for the 191v1 session event.
    /// </summary>
    public void TriggerDeNovoSession(int index, int total, ObnoTec.Communication.Protocols.Packet191v1.PatientData patient, ObnoTec.Communication.Protocols.Packet191v1.SessionStatistics session) {
        if (OnDeNovoSession != null)
            Execute.OnUIThread(() => { OnDeNovoSession?.Invoke(index, total, patient, session); });
    }

    /// <summary>
    /// Assigned only under dailyLocker by DownloadReport, DownloadSession and CancelDownload. Only
    /// one collector is current at a time, and starting a new download simply replaces the previous
    /// one.
    /// </summary>
    public StatisticsCollector StatisticsCollector { get; private set; }

    // We must have a lock on all the header files, DHeader and days; the protocols hold the same one
    private object dailyLocker = Protocol.dailyLocker;
    /// <summary>
    /// Read by InvokeReportProgress; InvokeReportComplete clears it together with completeCallback.
    /// </summary>
    private Action<int> progressCallback;
    private Action<Dictionary<DateTime, DailyEntry>> completeCallback;

    // Called from the view model
    public IDisposable DownloadReport(Action<Dictionary<DateTime, DailyEntry>> callback, Action<int> progressCallback) {
        lock (dailyLocker) {
            completeCallback = callback;
            this.progressCallback = progressCallback;
            StatisticsCollector = StatisticsCollector.ForReport(InvokeReportComplete, InvokeReportProgress);
        }

        return new Disposer(CancelDownload);
    }

    /// <summary>
    /// This captures all the statistics for all ralvetro and denova sesssions
    /// </summary>
    /// <param name="callback"></param>
    public IDisposable DownloadSession(Action<DailyEntry> callback) {
        // Same swap as DownloadReport, but with a per-session collector; its callback receives one
        // DailyEntry at a time instead of a dictionary.
        lock (dailyLocker) {
            StatisticsCollector = StatisticsCollector.ForSession(callback);
        }

        return new Disposer(CancelDownload);
    }


    // Called by the UI
    private void CancelDownload() {
        // Uses the same lock as the download methods, so a cancel cannot interleave with a
        // collector swap.
        lock (dailyLocker) {
            StatisticsCollector = StatisticsCollector.Inactive;
        }
    }

    // Called by the business layer
    public void InvokeReportProgress(int progress) {
        // Copies the field first, so a completion that clears it on another thread cannot leave a
        // null between the check and the posted call.
        var callback = progressCallback;
        if (callback != null)
            Execute.OnUIThread(() => callback(progress));
    }
    /// <summary>
    /// The callback runs once: both callbacks are cleared before posting, so a repeated completion
    /// finds nothing to call and later progress reports are dropped.
    /// </summary>
    public void InvokeReportComplete(Dictionary<DateTime, DailyEntry> entries) {
        var callback = completeCallback;
        progressCallback = null;
        completeCallback = null;

        if (callback != null)
            Execute.OnUIThread(() => callback(entries));
    }

    /// <summary>
    /// Only whether _name is null decides the branch: the name from SetDeviceInfo, else
    /// DeviceTypeUtility.GetDeviceName(Type). Example: a name "N" with FirmwareVersion "1.0"
    /// gives "N v1.0", while an empty or whitespace version gives just "N".
    /// </summary>
    public string Name {
        get {
            string name = DeviceTypeUtility.GetDeviceName(Type);

            // Once SetDeviceInfo has run, the NotConnected and None special cases in the other
            // branch are skipped.
            if (_name != null) {
                // The name has been set from 194v1, just prepend the firmware version
                if (string.IsNullOrWhiteSpace(FirmwareVersion))
                    return _name;

                return string.Format("{0} v{1}", _name, FirmwareVersion);
            } else {
                // We don't have a name, fall back to all the 193 stuff we've done
                if (Type == DeviceType.NotConnected)
                    return "Not Connected";

                // For DeviceType.None the version is never appended, even when one is present.
                if (Type == DeviceType.None || string.IsNullOrWhiteSpace(FirmwareVersion))
                    return name;

                return string.Format("{0} v{1}", name, FirmwareVersion);
            }
        }
    }

    /// <summary>
    /// This returns the big long name of the mode
    /// </summary>
    public string ModeName {
        get {
            // DeviceHelper reads ClinicalMode and Program together for this and the two names
            // below, so both of those setters notify all three.
            return DeviceHelper.GetProgramName(ClinicalMode, Program);
        }
    }

    /// <summary>
    /// This returns the summary name of the mode (REGULAR, QUICK, CUSTOM, MED, SPORT, START)
    /// </summary>
    public string ShortModeName {
        get {
            return DeviceHelper.GetShortModeName(ClinicalMode, Program);
        }
    }

    /// <summary>
    /// This returns just the "mode" without the "program". So for RalveTro it will just return "RalveTro"
    /// </summary>
    public string ModeOnly {
        get {
            return DeviceHelper.GetModeName(ClinicalMode, Program);
        }
    }

    /// <summary>
    /// This is the "mode name" for the windows with STIM on them
    /// </summary>
    public string RalveTroModeName {
        get {
            // Appends the enum name of CurrentPhase, so the text changes whenever CurrentPhase
            // does, and the CurrentPhase setter notifies this name.
            return "RalveTro_" + CurrentPhase;
        }
    }

    public ClinicalMode ClinicalMode {
        get {
            return _clinicalMode;
        }
        set {
            // Every computed property that reads ClinicalMode is notified here; any new property
            // derived from it must be added to this list.
            if (this._clinicalMode != value) {
                _clinicalMode = value;
                NotifyChange(() => this.ClinicalMode);
                NotifyChange(() => ModeName);
                NotifyChange(() => ShortModeName);
                NotifyChange(() => ModeOnly);
                NotifyChange(() => StimType);
                NotifyChange(() => IsCustomMode);

            }
        }
    }

    public DeviceType Type {
        get {
            return _type;
        }
        set {
            // These notifications use string names, so renaming one of these properties without
            // updating its string stops its refresh. Several of the listed properties fall back to
            // Type only while SetDeviceInfo has supplied no override.
            if (_type != value) {
                _type = value;
                NotifyChange("Type");
                NotifyChange("Name");
                NotifyChange("IsSimplex");
                NotifyChange("IsSimplexPro");
                NotifyChange("IsSimulator");
                NotifyChange("IsChannel2On");
                NotifyChange("EmgChannels");
                NotifyChange("StimChannels");
                NotifyChange("HasTwoChannels");
                NotifyChange("HasFourChannels");
                NotifyChange("SupportsHomeReport");
                NotifyChange("SupportsDeviceControlled");
                NotifyChange("BargraphAveraging");
                NotifyChange("IsPressureModeOnChannelA");
                NotifyChange("IsPumpActive");
                NotifyChange("IsPressureModeOfSimplexProOnChannelA");
                NotifyChange("IsPressureModeOfSimplexProOnChannelB");
            }
        }
    }

    public string TypeId {
        get {
            return _typeId;
        }
        set {
            if (_typeId != value) {
                _typeId = value;
                NotifyChange("TypeId");
            }
        }
    }

    public DeviceState State {
        get {
            return _state;
        }
        set {
            // Captures both connection flags before the assignment so that each is compared
            // afterwards and notified only if it flipped. Example: going from None to NotConnected
            // turns IsUsbConnected from false to true but leaves IsConnected false, so only
            // IsUsbConnected is announced.
            if (_state != value) {
                bool wasConnected = this.IsUsbConnected;
                bool wasTotallyConnected = this.IsConnected;

                _state = value;
                NotifyChange(() => State);
                // IsSendingHomeReport depends only on State, so it is announced on every state
                // change, whether or not it flipped.
                NotifyChange(() => IsSendingHomeReport);

                if (wasTotallyConnected != IsConnected) {
                    NotifyChange(() => IsConnected);
                    NotifyChange(() => IsNotConnected);
                }

                if (wasConnected != IsUsbConnected)
                    NotifyChange(() => IsUsbConnected);
            }
        }
    }

    public DeviceMode Mode {
        get {
            return _mode;
        }
        set {
            if (_mode != value) {
                _mode = value;
                NotifyChange("Mode");
            }
        }
    }


    public WorkRest WorkRest {
        get {
            return _workRest;
        }
        set {
            if (_workRest != value) {
                _workRest = value;
                NotifyChange("WorkRest");
            }
        }
    }

    public EmgStim EmgStim {
        get {
            return _emgStim;
        }
        set {
            if (_emgStim != value) {
                _emgStim = value;
                NotifyChange("EmgStim");
            }
        }
    }

    public RemoteSwitchStatus RemoteSwitch {
        get {
            return _remoteSwitch;
        }
        set {
            if (_remoteSwitch != value) {
                _remoteSwitch = value;
                NotifyChange(() => RemoteSwitch);
            }
        }
    }

    public CriticalError CriticalError {
        get {
            return _criticalError;
        }
        set {
            if (_criticalError != value) {
                _criticalError = value;
                NotifyChange(() => CriticalError);
            }
        }
    }

    public StimFError[] StimFErrors {
        get {
            return _stimFErrors;
        }
        set {
            if (_stimFErrors != value) {
                _stimFErrors = value;
                NotifyChange(() => StimFErrors);
            }
        }
    }

    /// <summary>
    /// An explicit flag from SetDeviceInfo wins; otherwise the result is true for every Type except
    /// the two listed.
    /// </summary>
    public bool SupportsDeviceControlled {
        get {
            if (_supportsDeviceControlled.HasValue)
                return _supportsDeviceControlled.Value;

            return Type != DeviceType.None && Type != DeviceType.Simplex;
        }
    }

    /// <summary>
    /// Same override rule as SupportsDeviceControlled. The fallback is false for None, for the
    /// types matched by the two unit-type checks, and for the one further type listed.
    /// </summary>
    public bool SupportsHomeReport {
        get {
            if (_supportsHomeReport.HasValue)
                return _supportsHomeReport.Value;

            return Type != DeviceType.None && !IsSimplex && !IsSimplexPro && Type != DeviceType.DuplexLite;
        }
    }

    public bool IsSendingHomeReport {
        get {
            return State == DeviceState.ReportStatistics;
        }
    }

    /// <summary>
    /// Both channel counts fall back to the same DeviceTypeUtility.GetChannelCount(Type) value, so
    /// they differ only once SetDeviceInfo supplies separate counts.
    /// </summary>
    public int EmgChannels {
        get {
            if (_emgChannels.HasValue)
                return _emgChannels.Value;

            return DeviceTypeUtility.GetChannelCount(Type);
        }
    }

    public int StimChannels {
        get {
            if (_stimChannels.HasValue)
                return _stimChannels.Value;

            return DeviceTypeUtility.GetChannelCount(Type);
        }
    }

    /// <summary>
    /// Based on EMG channels only. Example: EmgChannels 2 makes HasTwoChannels true and
    /// HasFourChannels false, and 4 makes both true.
    /// </summary>
    public bool HasTwoChannels {
        get {
            return EmgChannels >= 2;
        }
    }

    public bool HasFourChannels {
        get {
            return EmgChannels >= 4;
        }
    }

    public bool IsSimplex {
        get {
            return Type == DeviceType.Simplex || Type == DeviceType.SimplexOld;
        }
    }

    public bool IsSimplexPro {
        get {
            return Type == DeviceType.SimplexPro;
        }
    }

    public bool IsSimulator {
        get {
            return Type == DeviceType.Simulator;
        }
    }

    public bool IsConnected {
        get {
            // NotConnected and None both count as not connected; every other state, including
            // report and stim states, counts as connected.
            return State != DeviceState.NotConnected && State != DeviceState.None;
        }
    }

    public bool IsNotConnected {
        get {
            return !IsConnected;
        }
    }

    /// <summary>
    /// Looser than IsConnected: DeviceState.NotConnected still counts as connected here, so only
    /// None means no link at all.
    /// </summary>
    public bool IsUsbConnected {
        get {
            return State != DeviceState.None;
        }
    }

    public bool IsStarted {
        get {
            return _isStarted;
        }
        set {
            if (_isStarted != value) {
                _isStarted = value;
                NotifyChange("IsStarted");
            }
        }
    }

    public bool IsPaused {
        get {
            return _isPaused;
        }
        set {
            if (_isPaused != value) {
                _isPaused = value;
                NotifyChange(() => IsPaused);
            }
        }
    }

    public double Channel1 {
        get {
            return _channel1;
        }
        set {
            if (_channel1 != value) {
                _channel1 = value;
                NotifyChange("Channel1");
            }
        }
    }

    public double Channel2 {
        get {
            return _channel2;
        }
        set {
            if (_channel2 != value) {
                _channel2 = value;
                NotifyChange("Channel2");
            }
        }
    }

    public double Threshold1 {
        get { return _threshold1; }
        set {
            if (_threshold1 != value) {
                _threshold1 = value;
                NotifyChange(() => Threshold1);
            }
        }
    }
    public double Threshold2 {
        get { return _threshold2; }
        set {
            if (_threshold2 != value) {
                _threshold2 = value;
                NotifyChange(() => Threshold2);
            }
        }
    }

    public TimeSpan WorkTime {
        get { return _workTime; }
        set {
            if (_workTime != value) {
                _workTime = value;
                NotifyChange(() => WorkTime);
            }
        }
    }
    public TimeSpan RestTime {
        get { return _restTime; }
        set {
            if (_restTime != value) {
                _restTime = value;
                NotifyChange(() => RestTime);
            }
        }
    }
    public TimeSpan EtsStimTime {
        get { return _etsStimTime; }
        set {
            if (_etsStimTime != value) {
                _etsStimTime = value;
                NotifyChange(() => EtsStimTime);
            }
        }
    }
    public TimeSpan Time {
        get { return _time; }
        set {
            if (_time != value) {
                _time = value;
                NotifyChange(() => Time);
            }
        }
    }
    public int Trials {
        get { return _trials; }
        set {
            if (_trials != value) {
                _trials = value;
                NotifyChange(() => Trials);
            }
        }
    }
    public int SoundVolume {
        get { return _soundVolume; }
        set {
            if (_soundVolume != value) {
                _soundVolume = value;
                NotifyChange(() => SoundVolume);
                // Also notifies SoundVolumeText, whose percentage is derived from this value.
                NotifyChange(() => SoundVolumeText);
            }
        }
    }

    /// <summary>
    /// This is a vok volume string, and it's null if we are ont on a Stim Channel
    /// (because in that case the volume is the intensity, not the volume)
    /// </summary>
    public string SoundVolumeText {
        get {
            // Null while the phase is Stim; otherwise the volume is multiplied by ten and a
            // percent sign is added. Example: SoundVolume 7 gives "70%".
            return CurrentPhase == EmgEtsStim.Stim ? null : (SoundVolume * 10) + "%";
        }
    }

    public string FirmwareVersion {
        get {
            // A version from SetDeviceInfo wins over the value stored by the setter, so assigning
            // FirmwareVersion has no visible effect until Reset clears _version.
            return _version ?? _firmwareVersion;
        }
        set {
            if (_firmwareVersion != value) {
                _firmwareVersion = value;
                NotifyChange(() => FirmwareVersion);
                // Name appends this version, so it is refreshed too.
                NotifyChange(() => Name);
            }
        }
    }
    public byte SoundForStim {
        get { return _soundForStim; }
        set {
            if (_soundForStim != value) {
                _soundForStim = value;
                NotifyChange(() => SoundForStim);
            }
        }
    }
    public byte ElectrodeDischargeTime {
        get { return _electrodeDischargeTime; }
        set {
            if (_electrodeDischargeTime != value) {
                _electrodeDischargeTime = value;
                NotifyChange(() => ElectrodeDischargeTime);
            }
        }
    }
    public byte Program {
        get { return _program; }
        set {
            if (_program != value) {
                _program = value;
                NotifyChange(() => Program);
                NotifyChange(() => ModeName);
                NotifyChange(() => ShortModeName);
                NotifyChange(() => StimType);
                NotifyChange(() => IsCustomMode);
                NotifyChange(() => ModeOnly);
            }
        }
    }
    public double Battery {
        get { return _battery; }
        set {
            if (_battery != value) {
                _battery = value;
                NotifyChange(() => Battery);
                NotifyChange(() => BatteryStatus);
            }
        }
    }

    /// <summary>
    /// This derives just from the battery percentage
    /// </summary>
    public BatteryStatus BatteryStatus {
        get {
            // The checks run in ascending order against the thresholds 0.1 and 0.3. Example: 0.05
            // gives BatteryFlat and 0.2 gives BatteryLow, while exactly 0.3 falls through to
            // BatteryOK because both comparisons are strict.
            if (Battery < 0.1) return BatteryStatus.BatteryFlat;
            if (Battery < 0.3) return BatteryStatus.BatteryLow;
            return BatteryStatus.BatteryOK;
        }
    }

    public byte SegmentCountdown {
        get { return _segmentCountdown; }
        set {
            if (_segmentCountdown != value) {
                _segmentCountdown = value;
                NotifyChange(() => SegmentCountdown);
            }
        }
    }
    public byte TrialsCountdown {
        get { return _trialsCountdown; }
        set {
            if (_trialsCountdown != value) {
                _trialsCountdown = value;
                NotifyChange(() => TrialsCountdown);
            }
        }
    }

    public bool IsCustomMode {
        get {
            return DeviceHelper.IsCustomMode(ClinicalMode, Program);
        }
    }

    public bool IsLocked {
        get { return _isLocked; }
        set {
            if (_isLocked != value) {
                _isLocked = value;
                NotifyChange(() => IsLocked);
            }
        }
    }
    public bool IsLockedEmg {
        get { return _isLockedEmg; }
        set {
            if (_isLockedEmg != value) {
                _isLockedEmg = value;
                NotifyChange(() => IsLockedEmg);
            }
        }
    }
    public bool IsLockedStim {
        get { return _isLockedStim; }
        set {
            if (_isLockedStim != value) {
                _isLockedStim = value;
                NotifyChange(() => IsLockedStim);
            }
        }
    }
    public bool IsLockedStimProg {
        get { return _isLockedStimProg; }
        set {
            if (_isLockedStimProg != value) {
                _isLockedStimProg = value;
                NotifyChange(() => IsLockedStimProg);
            }
        }
    }
    public bool IsChannel2OnStim {
        get { return _isChannel2OnStim; }
        set {
            if (_isChannel2OnStim != value) {
                _isChannel2OnStim = value;
                NotifyChange(() => IsChannel2OnStim);
            }
        }
    }

    public AlternatingSynchronous AlternatingSynchronous {
        get {
            return _alternatingSynchronous;
        }
        set {
            if (_alternatingSynchronous != value) {
                _alternatingSynchronous = value;
                NotifyChange(() => AlternatingSynchronous);
            }
        }
    }


    public int PhaseCount {
        get { return _phaseCount; }
        set {
            if (_phaseCount != value) {
                _phaseCount = value;
                NotifyChange(() => PhaseCount);
            }
        }
    }
    public int CurrentPhaseNumber {
        get { return _currentPhaseNumber; }
        set {
            if (_currentPhaseNumber != value) {
                _currentPhaseNumber = value;
                NotifyChange("CurrentPhaseNumber");
                // StimType is notified here too, although StimType reads CurrentPhaseType rather
                // than this number.
                NotifyChange("StimType");
            }
        }
    }
    public CurrentPhaseType CurrentPhaseType {
        get {
            return _currentPhaseType;
        }
        set {
            if (_currentPhaseType != value) {
                _currentPhaseType = value;
                NotifyChange("CurrentPhaseType");
                NotifyChange("CurrentPhaseTypeNumber");
                NotifyChange("StimType");
                // Width and Rate are notified because both read StimType, which is derived from
                // this value.
                NotifyChange("Width");
                NotifyChange("Rate");

                // Derive the CurrentPhase and notify that, because we broke down what the different CurrentPhaseTypes are
                // and so when something calls Device.GetCurrentPhase() we want to break it down this way
                switch (value) {
                    // Each case assigns through the CurrentPhase setter, which raises its own
                    // notifications only when the broad phase actually changes.
                    case CurrentPhaseType.EmgWorkRest:
                    case CurrentPhaseType.OpenDisplay:
                    case CurrentPhaseType.Emg:
                        CurrentPhase = EmgEtsStim.Emg;
                        break;

                    case CurrentPhaseType.Ets:
                    case CurrentPhaseType.NEts:
                    case CurrentPhaseType.IEts:
                    case CurrentPhaseType.REts:
                    case CurrentPhaseType.FEts:
                    case CurrentPhaseType.UEts:
                    case CurrentPhaseType.Ets3:
                    case CurrentPhaseType.Ets2:
                        CurrentPhase = EmgEtsStim.Ets;
                        break;

                    // The remaining four are all Stim, for the height of the device
                    default:
                        // Any CurrentPhaseType value not listed in the cases above lands here and
                        // is treated as Stim, including a value added later.
                        CurrentPhase = EmgEtsStim.Stim;
                        break;
                }
            }
        }
    }

    public int CurrentPhaseTypeNumber {
        get {
            // Exposes the enum's underlying integer, so it changes whenever CurrentPhaseType does
            // and is notified by that setter.
            return (int)this.CurrentPhaseType;
        }
    }

    /// <summary>
    /// This is the current phase, EMG/STIM/ETS... derived from the current phase type
    /// </summary>
    public EmgEtsStim CurrentPhase {
        get {
            return _currentPhase;
        }
        set {
            if (_currentPhase != value) {
                _currentPhase = value;
                // Each text notified after CurrentPhase returns null during Stim, so they all must
                // refresh whenever the broad phase changes.
                NotifyChange("CurrentPhase");
                NotifyChange("RalveTroModeName");
                NotifyChange("SoundVolumeText");
                NotifyChange("FilterText");
                NotifyChange("ThresholdTypeText");
            }
        }
    }

    public StimType StimType {
        get {
            // Only the plain stim phase types map to a pulse pattern; the stim-with-ETS types, as
            // well as all EMG and ETS types, give StimType.None.
            switch (CurrentPhaseType) {
                case CurrentPhaseType.StimWorkRest:
                    return StimType.Alt;
                case CurrentPhaseType.StimSyn:
                    return StimType.Syn;
                case CurrentPhaseType.StimCon:
                case CurrentPhaseType.StimConWarmup:
                case CurrentPhaseType.StimCon2:
                    return StimType.Con;
                case CurrentPhaseType.StimMod:
                    return StimType.Mod;
                case CurrentPhaseType.StimBst:
                    return StimType.Bst;
                case CurrentPhaseType.StimHan:
                    return StimType.Han;

                case CurrentPhaseType.StimConEts:
                case CurrentPhaseType.StimConIEts:
                case CurrentPhaseType.StimConNEts:
                case CurrentPhaseType.StimConUEts:
                default:
                    return StimType.None;
            }
        }
    }
    public EmgStim Channel1Status {
        get {
            return _channel1Status;
        }
        set {
            if (_channel1Status != value) {
                _channel1Status = value;
                NotifyChange(() => Channel1Status);
                NotifyChange(() => ChannelStatus);
            }
        }
    }
    public EmgStim Channel2Status {
        get {
            return _channel2Status;
        }
        set {
            if (_channel2Status != value) {
                _channel2Status = value;
                NotifyChange(() => Channel2Status);
                NotifyChange(() => ChannelStatus);
            }
        }
    }
    public EmgStim Channel3Status {
        get {
            return _channel3Status;
        }
        set {
            if (_channel3Status != value) {
                _channel3Status = value;
                NotifyChange(() => Channel3Status);
                NotifyChange(() => ChannelStatus);
            }
        }
    }
    public EmgStim Channel4Status {
        get {
            return _channel4Status;
        }
        set {
            if (_channel4Status != value) {
                _channel4Status = value;
                NotifyChange(() => Channel4Status);
                NotifyChange(() => ChannelStatus);
            }
        }
    }

    public string ChannelStatus {
        get {
            // Joins the enum names of as many channel statuses as EmgChannels supports, with the
            // four-channel check first. Example: a two-channel unit gives "Channel1Status /
            // Channel2Status" filled with their names, and a single-channel unit gives only the
            // first name.
            if (HasFourChannels)
                return string.Format("{0} / {1} / {2} / {3}", Channel1Status, Channel2Status, Channel3Status, Channel4Status);

            if (HasTwoChannels)
                return string.Format("{0} / {1}", Channel1Status, Channel2Status);

            return Channel1Status.ToString();
        }
    }

    public SoundMode BiofeedbackSound {
        get {
            return _biofeedbackSound;
        }
        set {
            if (_biofeedbackSound != value) {
                _biofeedbackSound = value;
                NotifyChange(() => BiofeedbackSound);
            }
        }
    }

    public AutoManual ThresholdType {
        get {
            return _thresholdType;
        }
        set {
            if (_thresholdType != value) {
                _thresholdType = value;
                NotifyChange(() => ThresholdType);
                NotifyChange(() => ThresholdTypeText);
            }
        }
    }

    /// <summary>
    /// This returns the string in the case of the current phase NOT being "Stim"
    /// </summary>
    public string ThresholdTypeText {
        get {
            // Null during Stim; otherwise the enum name of ThresholdType.
            return CurrentPhase == EmgEtsStim.Stim ? null : ThresholdType.ToString();
        }
    }

    public WideNarrow Filter1 {
        get {
            return _filter1;
        }
        set {
            if (_filter1 != value) {
                _filter1 = value;
                NotifyChange(() => Filter1);
                NotifyChange(() => FilterText);
            }
        }
    }

    public string FilterText {
        get {
            // A nested conditional: null during Stim, otherwise "On" when Filter1 is Wide and
            // "Off" for any other value. Only Filter1 is read.
            return CurrentPhase == EmgEtsStim.Stim ? null : Filter1 == WideNarrow.Wide ? "On" : "Off";
        }
    }

    public WideNarrow Filter2 {
        get {
            return _filter2;
        }
        set {
            if (_filter2 != value) {
                _filter2 = value;
                NotifyChange(() => Filter2);
                // Emg2 reports this filter while channel two is on, so it is refreshed here and by
                // Channel2State.
                NotifyChange(() => Emg2);
            }
        }
    }

    public bool IsChannel2On {
        get {
            // Both conditions are required: a single-channel unit reports false even when
            // Channel2State is On.
            return HasTwoChannels && Channel2State == OnOff.On;
        }
    }

    public OnOff Channel2State {
        get {
            return _channel2State;
        }
        set {
            if (_channel2State != value) {
                _channel2State = value;
                NotifyChange(() => Channel2State);
                NotifyChange(() => IsChannel2On);
                NotifyChange(() => Emg2);
            }
        }
    }

    public OnOff FeedbackInhibit {
        get {
            return _feedbackInhibit;
        }
        set {
            if (_feedbackInhibit != value) {
                _feedbackInhibit = value;
                NotifyChange(() => FeedbackInhibit);
            }
        }
    }

    public DeviceLang Lang {
        get {
            return _lang;
        }
        set {
            if (_lang != value) {
                _lang = value;
                NotifyChange(() => Lang);
            }
        }
    }
    public ThresholdRatio ThresholdRatio {
        get {
            return _thresholdRatio;
        }
        set {
            if (_thresholdRatio != value) {
                _thresholdRatio = value;
                NotifyChange(() => ThresholdRatio);
            }
        }
    }
    public double RampUp {
        get {
            return _rampUp;
        }
        set {
            if (_rampUp != value) {
                _rampUp = value;
                NotifyChange(() => RampUp);
            }
        }
    }
    public double RampDown {
        get {
            return _rampDown;
        }
        set {
            if (_rampDown != value) {
                _rampDown = value;
                NotifyChange(() => RampDown);
            }
        }
    }

    /// <summary>
    /// The packet counters are only stored here; ErrorRate is a separate value and is not computed
    /// from them in this class.
    /// </summary>
    public int TotalPackets {
        get {
            return _totalPackets;
        }
        set {
            if (_totalPackets != value) {
                _totalPackets = value;
                NotifyChange("TotalPackets");
            }
        }
    }

    public int ErrorPackets {
        get {
            return _errorPackets;
        }
        set {
            if (_errorPackets != value) {
                _errorPackets = value;
                NotifyChange("ErrorPackets");
            }
        }
    }

    public double ErrorRate {
        get {
            return _errorRate;
        }
        set {
            if (_errorRate != value) {
                _errorRate = value;
                NotifyChange("ErrorRate");
            }
        }
    }

    public double Stim1 {
        get {
            return _stim1;
        }
        set {
            if (_stim1 != value) {
                _stim1 = value;
                NotifyChange(() => Stim1);
            }
        }
    }
    public double Stim2 {
        get {
            return _stim2;
        }
        set {
            if (_stim2 != value) {
                _stim2 = value;
                NotifyChange(() => Stim2);
            }
        }
    }
    public double Stim3 {
        get {
            return _stim3;
        }
        set {
            if (_stim3 != value) {
                _stim3 = value;
                NotifyChange(() => Stim3);
            }
        }
    }
    public double Stim4 {
        get {
            return _stim4;
        }
        set {
            if (_stim4 != value) {
                _stim4 = value;
                NotifyChange(() => Stim4);
            }
        }
    }

    public TimeSpan ProgramTime {
        get { return _programTime; }
        set {
            if (_programTime != value) {
                _programTime = value;
                NotifyChange(() => ProgramTime);
            }
        }
    }
    public TimeSpan PhaseTime {
        get { return _phaseTime; }
        set {
            if (_phaseTime != value) {
                _phaseTime = value;
                NotifyChange(() => PhaseTime);
            }
        }
    }
    public ushort TensTimeCounter {
        get {
            return _tensTimeCounter;
        }
        set {
            if (_tensTimeCounter != value) {
                _tensTimeCounter = value;
                NotifyChange(() => TensTimeCounter);
            }
        }
    }
    public byte PowerOffCounter {
        get {
            return _powerOffCounter;
        }
        set {
            if (_powerOffCounter != value) {
                _powerOffCounter = value;
                NotifyChange(() => PowerOffCounter);
            }
        }
    }
    public double Delay {
        get { return _delay; }
        set {
            if (_delay != value) {
                _delay = value;
                NotifyChange(() => Delay);
            }
        }
    }

    public ushort StimWidth {
        get {
            return _stimWidth;
        }
        set {
            if (_stimWidth != value) {
                _stimWidth = value;
                NotifyChange(() => StimWidth);
                // Width is the displayed text built from this value, so it is refreshed too.
                NotifyChange(() => Width);
            }
        }
    }
    public ushort StimWidthMin {
        get {
            return _stimWidthMin;
        }
        set {
            if (_stimWidthMin != value) {
                _stimWidthMin = value;
                NotifyChange(() => StimWidthMin);
                NotifyChange(() => Width);
            }
        }
    }
    public ushort StimWidthMax {
        get {
            return _stimWidthMax;
        }
        set {
            if (_stimWidthMax != value) {
                _stimWidthMax = value;
                NotifyChange(() => StimWidthMax);
                NotifyChange(() => Width);
            }
        }
    }
    public byte StimRate {
        get {
            return _stimRate;
        }
        set {
            if (_stimRate != value) {
                _stimRate = value;
                NotifyChange(() => StimRate);
                NotifyChange(() => Rate);
            }
        }
    }
    public byte StimRateMin {
        get {
            return _stimRateMin;
        }
        set {
            if (_stimRateMin != value) {
                _stimRateMin = value;
                NotifyChange(() => StimRateMin);
                NotifyChange(() => Rate);
            }
        }
    }
    public byte StimRateMax {
        get {
            return _stimRateMax;
        }
        set {
            if (_stimRateMax != value) {
                _stimRateMax = value;
                NotifyChange(() => StimRateMax);
                NotifyChange(() => Rate);
            }
        }
    }
    /// <summary>
    /// For StimType.Mod the range is printed maximum first. Example: StimRateMax 80 and StimRateMin
    /// 20 give "80 - 20", and any other type gives just StimRate, such as "35". The 0.# format
    /// prints these integer values unchanged.
    /// </summary>
    public string Rate {
        get {
            if (StimType == StimType.Mod)
                return string.Format("{0:0.#} - {1:0.#}", StimRateMax, StimRateMin);

            return StimRate.ToString();
        }
    }
    /// <summary>
    /// Same rule as Rate, applied to the pulse widths; it is notified by all three width setters
    /// and by CurrentPhaseType.
    /// </summary>
    public string Width {
        get {
            if (StimType == StimType.Mod)
                return string.Format("{0:0.#} - {1:0.#}", StimWidthMax, StimWidthMin);

            return StimWidth.ToString();
        }
    }
    public SettingsScreen SettingsScreen {
        get { return _settingsScreen; }
        set {
            if (_settingsScreen != value) {
                _settingsScreen = value;
                NotifyChange(() => SettingsScreen);
            }
        }
    }
    public SettingType Setting {
        get { return _setting; }
        set {
            if (_setting != value) {
                _setting = value;
                NotifyChange(() => Setting);
                // SettingValueString depends on both Setting and SettingValue, so each of their
                // setters notifies it.
                NotifyChange(() => SettingValueString);
            }
        }
    }
    public int SettingValue {
        get { return _settingValue; }
        set {
            if (_settingValue != value) {
                _settingValue = value;
                NotifyChange(() => SettingValue);
                NotifyChange(() => SettingValueString);
            }
        }
    }
    /// <summary>
    /// SettingsDateTime and SettingsDate are stored independently; neither setter updates the
    /// other.
    /// </summary>
    public DateTime SettingsDateTime {
        get { return _settingsDateTime; }
        set {
            if (_settingsDateTime != value) {
                _settingsDateTime = value;
                NotifyChange(() => SettingsDateTime);
            }
        }
    }
    public string SettingsDate {
        get { return _settingsDate; }
        set {
            if (_settingsDate != value) {
                _settingsDate = value;
                NotifyChange(() => SettingsDate);
            }
        }
    }
    public DatePart SettingsDatePart {
        get { return _settingsDatePart; }
        set {
            if (_settingsDatePart != value) {
                _settingsDatePart = value;
                NotifyChange(() => SettingsDatePart);
            }
        }
    }
    public int EtsStimCountdown {
        get {
            return _etsStimCountdown;
        }
        set {
            if (_etsStimCountdown != value) {
                _etsStimCountdown = value;
                NotifyChange(() => EtsStimCountdown);
            }
        }
    }
    public string SettingValueString {
        get {
            // DeviceHelper may translate the raw number for the current Setting. Example: with a
            // translation the text reads "translation ( 3 )" for value 3; without one it is plain
            // "3".
            object valueEnum = DeviceHelper.GetSettingValueToObject(Setting, this.SettingValue);
            if (valueEnum == null)
                return this.SettingValue.ToString();
            else
                return string.Format("{0} ( {1} )", valueEnum, this.SettingValue);
        }
    }
    public bool Arrow1Flashing {
        get {
            return _arrow1Flashing;
        }
        set {
            if (_arrow1Flashing != value) {
                _arrow1Flashing = value;
                NotifyChange(() => Arrow1Flashing);
            }
        }
    }
    public bool Arrow2Flashing {
        get {
            return _arrow2Flashing;
        }
        set {
            if (_arrow2Flashing != value) {
                _arrow2Flashing = value;
                NotifyChange(() => Arrow2Flashing);
            }
        }
    }
    public Warning Warning {
        get { return _warning; }
        set {
            if (_warning != value) {
                _warning = value;
                NotifyChange(() => Warning);
            }
        }
    }
    public int WarningDetails {
        get {
            return _warningDetails;
        }
        set {
            if (_warningDetails != value) {
                _warningDetails = value;
                NotifyChange(() => WarningDetails);
            }
        }
    }
    public int SettingNumber {
        get {
            return _settingNumber;
        }
        set {
            if (_settingNumber != value) {
                _settingNumber = value;
                NotifyChange(() => SettingNumber);
            }
        }
    }
    public PhaseType SettingsPhaseType {
        get { return _settingsPhaseType; }
        set {
            if (_settingsPhaseType != value) {
                _settingsPhaseType = value;
                NotifyChange(() => SettingsPhaseType);
            }
        }
    }

    /// <summary>
    /// Returns object because it yields two different enum types: OnOff.Off when channel two is
    /// off, otherwise the WideNarrow value of Filter2. Bindings must handle both.
    /// </summary>
    public object Emg2 {
        get {
            if (Channel2State == OnOff.Off)
                return OnOff.Off;
            return Filter2;
        }
    }

    public double StimLimit {
        get {
            return _stimLimit;
        }
        set {
            if (_stimLimit != value) {
                _stimLimit = value;
                NotifyChange(() => StimLimit);
            }
        }
    }


    public byte BargraphAveraging {
        get {
            return _bargraphAveraging;
        }
        set {
            if (_bargraphAveraging != value) {
                _bargraphAveraging = value;
                NotifyChange(() => BargraphAveraging);
            }
        }
    }

    public bool IsPressureModeOnChannelA {
        get {
            return _isPressureModeOnChannelA;
        }
        set {
            if (_isPressureModeOnChannelA != value) {
                _isPressureModeOnChannelA = value;
                // Both per-channel pressure properties read this flag, so they are refreshed with
                // it.
                NotifyChange(() => IsPressureModeOnChannelA);
                NotifyChange(() => IsPressureModeOfSimplexProOnChannelA);
                NotifyChange(() => IsPressureModeOfSimplexProOnChannelB);
            }
        }
    }

    public bool IsPumpActive {
        get {
            return _isPumpActive;
        }
        set {
            if (_isPumpActive != value) {
                _isPumpActive = value;
                NotifyChange(() => IsPumpActive);
            }
        }
    }

    /// <summary>
    /// Pressure mode belongs to one channel: true puts it on channel A, false puts it on channel B,
    /// but only on a unit with two channels. Both properties also require the unit-type check at
    /// the start.
    /// </summary>
    public bool IsPressureModeOfSimplexProOnChannelA {
        get { return IsSimplexPro && IsPressureModeOnChannelA; }
    }
    public bool IsPressureModeOfSimplexProOnChannelB {
        get { return IsSimplexPro && !IsPressureModeOnChannelA && HasTwoChannels; }
    }


    /// <summary>
    /// Each filter row is hidden while its channel is in pressure mode; the second row also
    /// requires a second channel.
    /// </summary>
    public bool ShowFilter1InChecklist { get => !IsPressureModeOfSimplexProOnChannelA; }
    public bool ShowFilter2InChecklist { get => HasTwoChannels && !IsPressureModeOfSimplexProOnChannelB; }

    public int EmgPerSecond {
        get {
            return _emgPerSecond;
        }
        set {
            if (_emgPerSecond != value) {
                _emgPerSecond = value;
                NotifyChange(() => EmgPerSecond);
            }
        }
    }

    public bool Channel1Active {
        get {
            return _channel1Active;
        }
        set {
            if (_channel1Active != value) {
                _channel1Active = value;
                NotifyChange(() => Channel1Active);
            }
        }
    }

    public bool Channel2Active {
        get {
            return _channel2Active;
        }
        set {
            if (_channel2Active != value) {
                _channel2Active = value;
                NotifyChange(() => Channel2Active);
            }
        }
    }

    public bool Channel3Active {
        get {
            return _channel3Active;
        }
        set {
            if (_channel3Active != value) {
                _channel3Active = value;
                NotifyChange(() => Channel3Active);
            }
        }
    }

    public bool Channel4Active {
        get {
            return _channel4Active;
        }
        set {
            if (_channel4Active != value) {
                _channel4Active = value;
                NotifyChange(() => Channel4Active);
            }
        }
    }

    /// <summary>
    /// Reset the device, in preparation for a report
    /// </summary>
    /// <param name="state"></param>
    public void Reset(DeviceState state, DeviceType type = DeviceType.None) {
        // Values are written through the property setters, so each changed value raises its
        // notifications; State comes first, so the connection flags update before anything else.
        // The battery averaging queues are not touched, so the averages still include earlier
        // samples.
        State = state;
        IsStarted = false;
        Channel2State = OnOff.On;
        Type = type;
        ClinicalMode = ClinicalMode.Unknown;
        // After the fields at the end are cleared, FirmwareVersion reads back this "1.0", because
        // _version no longer overrides it.
        FirmwareVersion = "1.0";
        Channel1 = 0;
        Channel2 = 0;
        Threshold1 = 0;
        Threshold2 = 0;
        Stim1 = 0;
        Stim2 = 0;
        Stim3 = 0;
        Stim4 = 0;
        Arrow1Flashing = false;
        Arrow2Flashing = false;
        TotalPackets = 0;
        ErrorPackets = 0;
        // DeviceTypeCounter and DeviceTypeFromPacket are auto-properties and raise no notification
        // when reset.
        DeviceTypeCounter = 10;
        DeviceTypeFromPacket = false;
        EmgPerSecond = 16;
        Channel1Active = false;
        Channel2Active = false;
        Channel3Active = false;
        Channel4Active = false;
        RemoteSwitch = RemoteSwitchStatus.Disconnected;
        CriticalError = CriticalError.None;
        StimFErrors = null;
        BargraphAveraging = 0;
        IsPressureModeOnChannelA = false;
        IsPumpActive = false;
        TypeId = null;

        // Assigned directly and without notifications, so from here on Name, the channel counts
        // and the capability flags fall back to Type.
        _name = null;
        _version = null;
        _emgChannels = null;
        _stimChannels = null;
        _supportsDeviceControlled = null;
        _supportsHomeReport = null;
    }

    /// <summary>
    /// Set the mode, and match it to a general state
    /// </summary>
    /// <param name="mode"></param>
    public void SetMode(DeviceMode mode) {
        // The mode is stored as given and then collapsed into one of three general states through
        // the State setter.
        Mode = mode;

        switch (mode) {
            case DeviceMode.Stim:
            case DeviceMode.StimProg:
            case DeviceMode.StimPhase:
                State = DeviceState.Stim;
                break;

            case DeviceMode.Ets:
            case DeviceMode.EtsPhase:
                State = DeviceState.Ets;
                break;

            // Every mode not listed in the cases above maps to Emg, including any mode added
            // later.
            default:
                State = DeviceState.Emg;
                break;
        }
    }

    public void SetDeviceInfo(DeviceType type, DeviceFlags flags, int emgChannels, int stimChannels, string name, string version) {
        // The overrides are written before Type, so the notifications raised by the Type setter
        // already read the new values.
        _name = name;
        _version = version;
        _emgChannels = emgChannels;
        _stimChannels = stimChannels;
        // Each capability is a bit test on the flags. Example: flags that contain
        // SupportsHomeReport but not SupportsDeviceControlled store true and false, replacing the
        // Type-based fallback.
        _supportsDeviceControlled = (flags & DeviceFlags.SupportsDeviceControlled) != 0;
        _supportsHomeReport = (flags & DeviceFlags.SupportsHomeReport) != 0;
        Type = type;
        DeviceTypeFromPacket = true;

        // Raised explicitly because the Type setter notifies nothing when the type is unchanged,
        // yet the name, counts and flags may still differ.
        NotifyChange(() => Name);
        NotifyChange(() => FirmwareVersion);
        NotifyChange(() => EmgChannels);
        NotifyChange(() => StimChannels);
        NotifyChange(() => HasTwoChannels);
        NotifyChange(() => HasFourChannels);
        NotifyChange(() => SupportsDeviceControlled);
        NotifyChange(() => SupportsHomeReport);
    }

    public Protocol Protocol { get; private set; }
    /// <summary>
    /// The only way to set Protocol; it raises the Protocol notification by string name.
    /// </summary>
    public void SwitchProtocol(Protocol protocol) {
        Protocol = protocol;
        NotifyChange("Protocol");
    }

    /// <summary>
    /// Connected passes this connection to the protocol, so it must be assigned before Connected is
    /// called.
    /// </summary>
    public IConnection Connection { get; set; }
    public DateTime LastSeen { get; set; }
    public DateTime LastConnected { get; set; }
    public Thread Thread { get; set; }

    // Cpnnection and display stuff
    public bool IsPrimary {
        get {
            return UsedAs == DeviceUsedAs.Primary;
        }
    }

    public bool IsSecondary {
        get {
            return UsedAs == DeviceUsedAs.Secondary;
        }
    }

    /// <summary>
    /// Only this class and derived classes can set these display and capability flags.
    /// </summary>
    public bool IsBluetooth { get; protected set; }

    public bool IsConnectable { get; protected set; }

    public bool ShouldDisconnect { get; set; } = false;

    public string Icon {
        get; protected set;
    }

    private bool _isComportInUse;
    public bool IsComportInUse {
        get {
            return _isComportInUse;
        }
        set {
            if (_isComportInUse != value) {
                _isComportInUse = value;
                NotifyChange(() => IsComportInUse);
            }
        }
    }

    private DeviceUsedAs _usedAs;
    public DeviceUsedAs UsedAs {
        get {
            return _usedAs;
        }
        set {
            if (_usedAs != value) {
                _usedAs = value;
                // IsPrimary and IsSecondary are computed from UsedAs, so both are notified on
                // every change.
                NotifyChange(() => UsedAs);
                NotifyChange(() => IsPrimary);
                NotifyChange(() => IsSecondary);
            }
        }
    }

    private string _id;
    public string Id {
        get {
            return _id;
        }
        set {
            if (_id != value) {
                _id = value;
                // The IdChanged hook runs before the Id notification, so a derived class can
                // update its own state before listeners see the new Id.
                IdChanged();
                NotifyChange(() => Id);
            }
        }
    }

    private string _pin;
    public string Pin {
        get {
            return _pin;
        }
        set {
            if (_pin != value) {
                _pin = value;
                NotifyChange(() => Pin);
            }
        }
    }

    private bool _isPinRequired;
    public bool IsPinRequired {
        get {
            return _isPinRequired;
        }
        set {
            if (_isPinRequired != value) {
                _isPinRequired = value;
                NotifyChange(() => IsPinRequired);
            }
        }
    }

    private string _pinPreview;
    public string PinPreview {
        get {
            return _pinPreview;
        }
        set {
            if (_pinPreview != value) {
                _pinPreview = value;
                NotifyChange(() => PinPreview);
            }
        }
    }

    private bool _isConnecting;
    public bool IsConnecting {
        get {
            return _isConnecting;
        }
        set {
            if (_isConnecting != value) {
                _isConnecting = value;
                NotifyChange(() => IsConnecting);
            }
        }
    }

    private string _connectionStatus;
    public string ConnectionStatus {
        get {
            return _connectionStatus;
        }
        set {
            if (_connectionStatus != value) {
                _connectionStatus = value;
                NotifyChange(() => ConnectionStatus);
            }
        }
    }

    public virtual string Description {
        // The base class returns null; derived classes may override it.
        get { return null; }
    }

    /// <summary>
    /// Opens the connection to the unit; the kinds of device override it.
    /// </summary>
    public virtual IConnection Connect() {
        throw new NotSupportedException();
    }

    public virtual void Connected() {
        // Records the time, installs a new ProtocolV4 through SwitchProtocol and initializes it
        // with this device and Connection. Calling it again replaces the previous protocol object.
        LastConnected = DateTime.Now;
        SwitchProtocol(new Protocols.ProtocolV4());
        Protocol.Initialize(this, Connection);
    }

    /// <summary>
    /// Empty in the base class; derived classes supply the behavior.
    /// </summary>
    public virtual void ResetConnection() {
    }
    /// <summary>
    /// Called from the Id setter after the new value is stored and before Id is notified.
    /// </summary>
    protected virtual void IdChanged() { }
}
