/*
 * Declares the enums and one small struct that the communication code uses to name device modes,
 * settings, states and statuses. DeviceHelper reads ClinicalMode, SettingType, CurrentPhaseType
 * and several of the setting enums to build display names and decode raw values. Several enums
 * give two names to one number, so a switch can list only one of them and a cast value keeps no
 * record of which name was meant.
 */
using System;

namespace ObnoTec.Communication
{
    public enum DeviceLang
    {
        None,
        English,
        French,
        German,
        Spanish,
        Italian,
        Polish,
        Norwegian,
        ChineseMandarin,
        ChineseCantonese
    }

    public enum DeviceUsedAs
    {
        None,

        Primary,

        Secondary
    }

    /// <summary>
    /// Enum defining what mode the device is connected in.
    /// </summary>
    public enum DeviceMode
    {
        Emg,

        Stim,

        Ets,

        StimProg,

        EmgWRPhase = 10,

        EmgTemplatePhase = 11,

        StimPhase = 50,

        EtsPhase = 100,
    }

    /// <summary>
    /// Work is 1 and Rest is 0, as in the other two-member switches below, so a 0 or 1 value casts
    /// straight to a member.
    /// </summary>
    public enum WorkRest
    {
        Work = 1,
        Rest = 0
    }

    public enum AutoManual
    {
        Auto = 1,
        Manual = 0
    }

    /// <summary>
    /// The MyoPlus2 and MyoPlus4 families repeat the MyoPlus values 1 to 9 plus 40 and plus 70, and
    /// each adds Tens at 50 and 80. The Bravo values 201 to 204 must stay contiguous, because
    /// DeviceHelper subtracts SineBravo to index its Bravo name tables.
    /// </summary>
    public enum ClinicalMode {
        Unknown = 0,
        MyoPlusContinence = 1,
        MyoPlusSports = 2,
        MyoPlusRehab = 3,
        MyoPlusFitness = 4,
        MyoPlusAethetics = 5,
        MyoPlusEMGCustom = 6,
        MyoPlusSTIMCustom = 7,
        MyoPlusETSCustom = 8,
        MyoPlusPAndACustom = 9,
        BmrNT1PatientMode = 21,
        BmrNT2PatientMode = 22,
        BmrNT3PatientMode = 23,
        BmrNT1TherapistMode = 31,
        BmrNT2TherapistMode = 32,
        BmrNT3TherapistMode = 33,

        MyoPlus2Continence = 41,
        MyoPlus2Sports = 42,
        MyoPlus2Rehab = 43,
        MyoPlus2Fitness = 44,
        MyoPlus2Aethetics = 45,
        MyoPlus2EMGCustom = 46,
        MyoPlus2STIMCustom = 47,
        MyoPlus2ETSCustom = 48,
        MyoPlus2PAndACustom = 49,
        MyoPlus2Tens = 50,

        MyoPlus4Continence = 71,
        MyoPlus4Sports = 72,
        MyoPlus4Rehab = 73,
        MyoPlus4Fitness = 74,
        MyoPlus4Aethetics = 75,
        MyoPlus4EMGCustom = 76,
        MyoPlus4STIMCustom = 77,
        MyoPlus4ETSCustom = 78,
        MyoPlus4PAndACustom = 79,
        MyoPlus4Tens = 80,

        MyoPlus4SBody = 101,
        MyoPlus4SBack = 102,
        MyoPlus4SShoulder = 103,
        MyoPlus4SUpperArm = 104,
        MyoPlus4SLowerArm = 105,
        MyoPlus4SUpperLeg = 106,
        MyoPlus4SLowerLeg = 107,
        MyoPlus4SSTIMCustom = 108,

        SineBravo = 201,
        DuoBravoU = 202,
        DuoBravoN = 203,
        DuoBravoNU = 204,

        OtherEMGCustom = 1001,
        OtherETSCustom = 1002,
        OtherSTIMCustom = 1003
        }

    /// <summary>
    /// These numbers are not the raw device codes: GetSettingValueToObject turns raw 1 into Above
    /// (2) and raw 2 into Below (0), so raw values must be decoded through it rather than cast.
    /// </summary>
    public enum SoundMode
    {
        Below = 0,
        Continuous=1,
        Above=2,
        Off=3

    }

    public enum OnOff
    {
        On = 1,
        Off =0
    }

    /// <summary>
    /// One and Two are aliases for Ratio (0) and Threshold (1), so a switch can name only one of
    /// each pair.
    /// </summary>
    public enum ThresholdRatio
    {
        Threshold = 1,
        Ratio = 0,
        One = Ratio,
        Two = Threshold,
    }

    public enum WideNarrow
    {
        Wide = 1,
        Narrow = 0
    }

    public enum EmgStim
    {
        Emg = 1,
        Stim = 0,
    }

    public enum AlternatingSynchronous
    {
        Alternating = 1,
        Synchronous = 0
    }

    public enum BatteryStatus
    {
        BatteryOK = 0,
        BatteryLow = 1,
        BatteryFlat = 2
    }

    public enum RemoteSwitchStatus
    {
        Disabled = 0,
        Disconnected = 1,
        Connected = 2,
        Pressed = 3
    }

    public enum Warning
    {
        NeverOccurs = 0,
        NoWarning = 1,
        StimF = 2,
        Output = 3        
    }

    /// <summary>
    /// Counting starts at Hour = 1, so Minute to Year are 2 to 5 and the default value 0 names no
    /// member.
    /// </summary>
    public enum DatePart
    {
        Hour = 1,
        Minute,
        Day,
        Month,
        Year,
    }
    /// <summary>
    /// Members count up from PhaseType = 0, so inserting one renumbers every later setting.
    /// </summary>
    public enum SettingType {
        PhaseType = 0,
		FrequencyHI,
		FrequencyLO,
		PulseLO,
		PulseHI,
		PhaseTime,
		WorkTime,
		RestTime,
		Delay,
		RampUp,
		RampDown,
		Frequency,
		Pulse,
		SoundVolume,
		Trials,
		Threshold,
		SoundMode,
		Emg1,
		Emg2,
		StimTime,
		StimLimit,
        BargraphAveraging,
		Unused,
        }

    public enum EmgEtsStim
    {
        Emg = 0,
        Ets = 1,
        Stim = 2,
    }

    public enum StimType {
        None = 0,
	    Con,
	    Syn,
	    Alt,
	    Mod,
	    Bst,
	    Han,
    }

    /// <summary>
    /// Empty starts at 1, so default(PhaseType) is 0 and names no member; GetSettingValueToObject
    /// casts raw values straight to this type.
    /// </summary>
    public enum PhaseType {
        Empty = 1,
        Emg,
        Ets,
        StimCon,
        StimSyn,
        StimAlt,
        StimMod,
        StimBst,
        StimHan,
        StimConWarmup,
    }

    public enum StimFError {
        Ok = 0,
	    Open,
	    Short,
    }

    /// <summary>
    /// The last five members are aliases: None shares NoUsbStick's value, HasUsbStick and Off share
    /// NotConnected's, and DailyStatistics and DailyReport share ReportStatistics'.
    /// </summary>
    public enum DeviceState
    {
        NoUsbStick,
        NotConnected,
        Stim,
        Ets,
        Emg,
        Settings,
        SessionStatistics,
        ReportStatistics,
        NoData,
        Sessions,

        None = NoUsbStick,
        HasUsbStick = NotConnected,
        Off = NotConnected,
        DailyStatistics = ReportStatistics,
        DailyReport = ReportStatistics,
    }

    /// <summary>
    /// Values run 0 to 12, then StimBst = 20 restarts the count, so StimHan is 21 and StimConUEts
    /// is 33; the last six are set by hand between 240 and 252. PhaseTypeToMode maps unlisted
    /// members such as NEts to Emg.
    /// </summary>
    public enum CurrentPhaseType {
        Unknown = 0,
        StimWorkModFreqRest,
        StimWorkModPhaseRest,
        StimWorkRest,
        StimBurst,
        StimModFreq,
        StimModmA,
        StimModPhase,
        StimModFreqModPhase,
        PAMode,
        StimCon,
        Ets,
        EmgWorkRest,
        StimBst = 20,
        StimHan,                                          
        StimConWarmup,
        NEts,
        IEts,
        REts,
        StimSynRemote,
        StimCns,
        OpenDisplay,
        FEts,
        UEts,
        StimConEts,
        StimConIEts,
        StimConNEts,
        StimConUEts,
        StimCon2 = 250,
        Ets2 = 251,
        Emg = 252,
        Ets3 = 240,
        StimSyn = 243,
        StimMod = 249
    }

    /// <summary>
    /// Members are bits that combine with |; the ushort base caps the set at 16 flags.
    /// </summary>
    [Flags]
    public enum DeviceFlags : ushort {
        None = 0,
        SupportsDeviceControlled = 1,
        SupportsHomeReport = 2
    }


    /// <summary>
    /// In a new struct the string fields stay null until each is set.
    /// </summary>
    public struct BluetoothDeviceIdNameType
    {
        public String VmlId;
        public String Name;
        public String Version;
        public DeviceType DeviceType;
    }

    public enum BluetoothLEScanStatus
    {
        Inactive = 0,
        Active,
    }

    public enum CriticalError {
        None = 0,
        BatteryLow,
        StimF
    }

    public enum SettingsScreen {
        Settings,
        RTC,
        Language
    }
}
