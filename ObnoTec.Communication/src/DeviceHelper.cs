/*
 * Turns device clinical modes and program numbers into display names, decides whether a program is
 * EMG, ETS or stimulation, and decodes raw device values. Most modes go through clinicalModes to a
 * shared CommonMode, whose full and short names come from two parallel tables. The four Bravo
 * modes skip that step: their names come from jagged arrays, picked first by the mode's offset
 * from SineBravo and then by program number. GetProgramName builds on GetModeName and uses the
 * same program cut-offs (3 for SineBravo, 4 for the Duo modes) as IsCustomMode. Failed lookups
 * give placeholder strings in the name methods but throw in GetTypeOfMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Communication.Programs;

namespace ObnoTec.Communication {

    /// <summary>
    /// Stateless helpers: every table is static readonly and is filled once by its initializer, so
    /// the methods only read shared data.
    /// </summary>
    public static class DeviceHelper {
        /// <summary>
        /// Device-neutral mode family that links many ClinicalMode values to one pair of display
        /// names.
        /// </summary>
        private enum CommonMode : int {
            Unknown = 0,
            Continence = 1,
            Sports = 2,
            Rehab = 3,
            Fitness = 4,
            Aethetics = 5,
            EmgCustom = 6,
            StimCustom = 7,
            EtsCustom = 8,
            PAndACustom = 9,
            Tens = 10,
        }

        /// <summary>
        /// Full display names per family; Unknown also shows as "EMG Custom", so every mode mapped
        /// to Unknown in clinicalModes is labelled that way.
        /// </summary>
        private static readonly Dictionary<CommonMode, string> modeNames = new Dictionary<CommonMode, string>() {
            { CommonMode.Unknown, "EMG Custom"},
            { CommonMode.Continence, "Urology"},
            { CommonMode.Sports, "Sports"},
            { CommonMode.Rehab, "Rehab"},
            { CommonMode.Fitness, "Fitness"},
            { CommonMode.Aethetics, "Aesthetics"},
            { CommonMode.EmgCustom, "EMG Custom"},
            { CommonMode.StimCustom, "STIM Custom"},
            { CommonMode.EtsCustom, "ETS Custom"},
            { CommonMode.PAndACustom, "P&A Custom"},
            { CommonMode.Tens, "Tens"},
        };
        /// <summary>
        /// Short labels, keyed the same way as modeNames; the two tables must keep the same keys or
        /// one name method falls into its catch.
        /// </summary>
        private static readonly Dictionary<CommonMode, string> shortModeNames = new Dictionary<CommonMode, string>() {
            { CommonMode.Unknown, "EMG"},
            { CommonMode.Continence, "UROL"},
            { CommonMode.Sports, "SPOR"},
            { CommonMode.Rehab, "REHA"},
            { CommonMode.Fitness, "FIT"},
            { CommonMode.Aethetics, "AETH"},
            { CommonMode.EmgCustom, "EMG"},
            { CommonMode.StimCustom, "STIM"},
            { CommonMode.EtsCustom, "ETS"},
            { CommonMode.PAndACustom, "P+A"},
            { CommonMode.Tens, "TENS"},
        };
        /// <summary>
        /// Every non-Bravo mode that should get a name must appear here; a missing key makes the
        /// name methods return their placeholders and makes GetTypeOfMode throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<ClinicalMode, CommonMode> clinicalModes = new Dictionary<ClinicalMode, CommonMode>() {
            { ClinicalMode.Unknown, CommonMode.Unknown},
            { ClinicalMode.MyoPlusContinence, CommonMode.Continence},
            { ClinicalMode.MyoPlusSports, CommonMode.Sports},
            { ClinicalMode.MyoPlusRehab, CommonMode.Rehab},
            { ClinicalMode.MyoPlusFitness, CommonMode.Fitness},
            { ClinicalMode.MyoPlusAethetics, CommonMode.Aethetics},
            { ClinicalMode.MyoPlusEMGCustom, CommonMode.EmgCustom},
            { ClinicalMode.MyoPlusSTIMCustom, CommonMode.StimCustom},
            { ClinicalMode.MyoPlusETSCustom, CommonMode.EtsCustom},
            { ClinicalMode.MyoPlusPAndACustom, CommonMode.PAndACustom},
            { ClinicalMode.BmrNT1PatientMode, CommonMode.Unknown},
            { ClinicalMode.BmrNT2PatientMode, CommonMode.Unknown},
            { ClinicalMode.BmrNT3PatientMode, CommonMode.Unknown},
            { ClinicalMode.BmrNT1TherapistMode, CommonMode.Unknown},
            { ClinicalMode.BmrNT2TherapistMode, CommonMode.Unknown},
            { ClinicalMode.BmrNT3TherapistMode, CommonMode.Unknown},

            { ClinicalMode.MyoPlus2Continence, CommonMode.Continence},
            { ClinicalMode.MyoPlus2Sports, CommonMode.Sports},
            { ClinicalMode.MyoPlus2Rehab, CommonMode.Rehab},
            { ClinicalMode.MyoPlus2Fitness, CommonMode.Fitness},
            { ClinicalMode.MyoPlus2Aethetics, CommonMode.Aethetics},
            { ClinicalMode.MyoPlus2EMGCustom, CommonMode.EmgCustom},
            { ClinicalMode.MyoPlus2STIMCustom, CommonMode.StimCustom},
            { ClinicalMode.MyoPlus2ETSCustom, CommonMode.EtsCustom},
            { ClinicalMode.MyoPlus2PAndACustom, CommonMode.PAndACustom},
            { ClinicalMode.MyoPlus2Tens, CommonMode.Tens},

            { ClinicalMode.MyoPlus4Continence, CommonMode.Continence},
            { ClinicalMode.MyoPlus4Sports, CommonMode.Sports},
            { ClinicalMode.MyoPlus4Rehab, CommonMode.Rehab},
            { ClinicalMode.MyoPlus4Fitness, CommonMode.Fitness},
            { ClinicalMode.MyoPlus4Aethetics, CommonMode.Aethetics},
            { ClinicalMode.MyoPlus4EMGCustom, CommonMode.EmgCustom},
            { ClinicalMode.MyoPlus4STIMCustom, CommonMode.StimCustom},
            { ClinicalMode.MyoPlus4ETSCustom, CommonMode.EtsCustom},
            { ClinicalMode.MyoPlus4PAndACustom, CommonMode.PAndACustom},
            { ClinicalMode.MyoPlus4Tens, CommonMode.Tens},
            { ClinicalMode.MyoPlus4SBody, CommonMode.Unknown},
            { ClinicalMode.MyoPlus4SBack, CommonMode.Unknown},
            { ClinicalMode.MyoPlus4SShoulder, CommonMode.Unknown},
            { ClinicalMode.MyoPlus4SUpperArm, CommonMode.Unknown},
            { ClinicalMode.MyoPlus4SLowerArm, CommonMode.Unknown},
            { ClinicalMode.MyoPlus4SUpperLeg, CommonMode.Unknown},
            { ClinicalMode.MyoPlus4SLowerLeg, CommonMode.Unknown},
            { ClinicalMode.MyoPlus4SSTIMCustom, CommonMode.StimCustom},
            { ClinicalMode.SineBravo, CommonMode.Unknown},
            { ClinicalMode.DuoBravoU, CommonMode.Unknown},
            { ClinicalMode.DuoBravoN, CommonMode.Unknown},
            { ClinicalMode.DuoBravoNU, CommonMode.Unknown},

            { ClinicalMode.OtherEMGCustom, CommonMode.EmgCustom},
            { ClinicalMode.OtherSTIMCustom, CommonMode.StimCustom},
            { ClinicalMode.OtherETSCustom, CommonMode.EtsCustom},
        };
        /// <summary>
        /// One row per Bravo mode, indexed by program number; slot 0 is null so program numbers
        /// index from 1.
        /// </summary>
        private static readonly string[][] bravoModeNames = new string[][] {
            new string[] { null, "EMG Custom", "EMG Custom", "EMG Custom", "EMG-U", "EMG-N" },
            new string[] { null, "STIM Custom", "EMG Custom", "ETS Custom", "STIM-EMG-ETS Custom", "EMG", "ETS", "Stress 1", "Stress 2", "Stress 3", "Stress 4", "Mixed incontinence", "Urge incontinence", "Stress- and Faecal-incontinence", "Mixed incontinence", "Pain 1", "Pain 2" },
            new string[] { null, "STIM Custom", "EMG Custom", "ETS Custom", "STIM-EMG-ETS Custom", "EMG", "ETS", "Force 1", "Force 2", "Force 3", "Force 4", "Relaxation", "Rehabilitation 1", "Rehabilitation 2", "Partial peripheral paralysis", "Pain 1", "Pain 2"},
            new string[] { null, "STIM Custom", "EMG Custom", "ETS Custom", "STIM-EMG-ETS Custom", "EMG - Urology", "EMG - Neurology", "ETS - Urology", "ETS - Neurology", "Stress 1", "Stress 2", "Stress 3", "Stress 4", "Mixed incontinence", "Force 1", "Force 2", "Force 3", "Force 4", "Relaxation", "Urge incontinence", "Stress- and Faecal-incontinence", "Mixed incontinence", "Rehabilitation 1", "Rehabilitation 2", "Partial peripheral paralysis", "Pain 1", "Pain 2"},
        };
        /// <summary>
        /// Parallel to bravoModeNames: each row has the same length as its full-name row (6, 17, 17
        /// and 27), so any program that has a full name also has a short one.
        /// </summary>
        private static readonly string[][] shortBravoModeNames = new string[][] {
            new string[] { null, "EMG", "EMG", "EMG", "EMG-U", "EMG-N" },
            new string[] { null, "STIM", "EMG", "ETS", "P+A", "EMG", "ETS", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM" },
            new string[] { null, "STIM", "EMG", "ETS", "P+A", "EMG", "ETS", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM" },
            new string[] { null, "STIM", "EMG", "ETS", "ETS", "EMG-U", "EMG-N", "ETS-U", "ETS-N", "STIM", "STIM", "STIM", "STIM", "EMG", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM" },
        };

        /// <summary>
        /// False for the preset families, true for the custom, Other, BmrNT and Unknown modes
        /// through the default branch; for Bravo modes only the low program numbers count as
        /// custom.
        /// </summary>
        public static bool IsCustomMode(ClinicalMode mode, int prog) {
            switch (mode) {
                case ClinicalMode.MyoPlusContinence:
                case ClinicalMode.MyoPlusSports:
                case ClinicalMode.MyoPlusRehab:
                case ClinicalMode.MyoPlusFitness:
                case ClinicalMode.MyoPlusAethetics:
                case ClinicalMode.MyoPlus2Continence:
                case ClinicalMode.MyoPlus2Sports:
                case ClinicalMode.MyoPlus2Rehab:
                case ClinicalMode.MyoPlus2Fitness:
                case ClinicalMode.MyoPlus2Aethetics:
                case ClinicalMode.MyoPlus2Tens:
                case ClinicalMode.MyoPlus4Continence:
                case ClinicalMode.MyoPlus4Sports:
                case ClinicalMode.MyoPlus4Rehab:
                case ClinicalMode.MyoPlus4Fitness:
                case ClinicalMode.MyoPlus4Aethetics:
                case ClinicalMode.MyoPlus4Tens:
                case ClinicalMode.MyoPlus4SBody:
                case ClinicalMode.MyoPlus4SBack:
                case ClinicalMode.MyoPlus4SShoulder:
                case ClinicalMode.MyoPlus4SUpperArm:
                case ClinicalMode.MyoPlus4SLowerArm:
                case ClinicalMode.MyoPlus4SUpperLeg:
                case ClinicalMode.MyoPlus4SLowerLeg:
                    return false;
                case ClinicalMode.SineBravo:
                    // SineBravo programs 1 to 3 are custom, matching the "PC" cut-off in
                    // GetProgramName.
                    return prog <= 3;
                case ClinicalMode.DuoBravoU:
                case ClinicalMode.DuoBravoN:
                case ClinicalMode.DuoBravoNU:
                    // The Duo modes put the custom limit at 4.
                    return prog <= 4;
                default:
                    return true;
            }
        }
        /// <summary>
        /// A program number past the end of a Bravo row throws IndexOutOfRangeException, and a mode
        /// missing from clinicalModes throws KeyNotFoundException; the catch turns both into
        /// "Unknown".
        /// </summary>
        public static string GetModeName(ClinicalMode mode, int prog) {
            try {
                // Relies on the Bravo modes forming one contiguous range of ClinicalMode values,
                // so that subtracting SineBravo gives row indexes 0 to 3.
                if (mode >= ClinicalMode.SineBravo && mode <= ClinicalMode.DuoBravoNU) {
                    // For non-Bravo modes the program number plays no part in the name.
                    return bravoModeNames[mode - ClinicalMode.SineBravo][prog];
                } else {
                    return modeNames[clinicalModes[mode]];
                }
            } catch {
                return "Unknown";
            }
        }
        /// <summary>
        /// Same lookup path as GetModeName, but from the short tables, with "???" as the fallback.
        /// </summary>
        public static string GetShortModeName(ClinicalMode mode, int prog) {
            try {
                if (mode >= ClinicalMode.SineBravo && mode <= ClinicalMode.DuoBravoNU) {
                    return shortBravoModeNames[mode - ClinicalMode.SineBravo][prog];
                } else {
                    return shortModeNames[clinicalModes[mode]];
                }
            } catch {
                return "???";
            }
        }
        /// <summary>
        /// Adds the program number to the mode name, for example MyoPlusSports program 3 gives
        /// "Sports - P3" and program 0 gives just "Sports".
        /// </summary>
        public static string GetProgramName(ClinicalMode mode, int prog) {
            string modeName = GetModeName(mode, prog);
            if (mode >= ClinicalMode.SineBravo && mode <= ClinicalMode.DuoBravoNU) {
                // Custom Bravo programs keep their raw number with a "PC" prefix: SineBravo
                // program 2 gives "EMG Custom - PC2".
                if (prog <= (mode == ClinicalMode.SineBravo ? 3 : 4)) {
                    return String.Format("{0} - PC{1}", modeName, prog);
                } else {
                    // Preset Bravo programs are renumbered from the cut-off with two digits:
                    // SineBravo program 5 looks up "EMG-N" and gives "EMG-N - P02".
                    return String.Format("{0} - P{1:00}", modeName, (prog - (mode == ClinicalMode.SineBravo ? 3 : 4)));
                }
            } else {
                // Program 0 and the Unknown mode use the bare name; the format string simply
                // ignores the unused argument.
                return String.Format((prog == 0 || mode == ClinicalMode.Unknown) ? "{0}" : "{0} - P{1}", modeName, prog);
            }
        }
        /// <summary>
        /// Custom families give their kind directly; for other modes the kind comes from the
        /// program's phases.
        /// </summary>
        public static EmgEtsStim GetTypeOfMode(ClinicalMode mode, int program) {
            // Not guarded, so a mode missing from clinicalModes throws here instead of falling
            // back.
            CommonMode cMode = clinicalModes[mode];
            if (cMode == CommonMode.EmgCustom) {
                return EmgEtsStim.Emg;
            } else if (cMode == CommonMode.EtsCustom) {
                return EmgEtsStim.Ets;
            } else if (cMode == CommonMode.StimCustom) {
                return EmgEtsStim.Stim;
            }
            // When no program is found the result is Emg, the same as for a program made only of
            // EMG phases.
            Program prg = Program.GetProgram(mode, program);
            if (prg == null) {
                return EmgEtsStim.Emg;
            } else {
                // ETS is tested first, so a program that mixes ETS and stimulation phases counts
                // as Ets; otherwise any phase that is not EMG makes it Stim.
                if (prg.Phases.Any(p => p.Type == PhaseType.Ets)) {
                    return EmgEtsStim.Ets;
                } else if (prg.Phases.Any(p => p.Type != PhaseType.Emg)) {
                    return EmgEtsStim.Stim;
                } else {
                    return EmgEtsStim.Emg;
                }
            }
        }

        /// <summary>
        /// Sorts the phase types the device reports into three kinds: the listed stimulation
        /// variants give Stim and the three ETS variants give Ets.
        /// </summary>
        public static DeviceMode PhaseTypeToMode(CurrentPhaseType phaseType) {
            switch (phaseType) {
                case CurrentPhaseType.StimWorkModFreqRest:
                case CurrentPhaseType.StimWorkModPhaseRest:
                case CurrentPhaseType.StimWorkRest:
                case CurrentPhaseType.StimBurst:
                case CurrentPhaseType.StimModFreq:
                case CurrentPhaseType.StimModmA:
                case CurrentPhaseType.StimModPhase:
                case CurrentPhaseType.StimModFreqModPhase:
                case CurrentPhaseType.PAMode:
                case CurrentPhaseType.StimCon:
                case CurrentPhaseType.StimBst:
                case CurrentPhaseType.StimHan:
                case CurrentPhaseType.StimConWarmup:
                case CurrentPhaseType.StimSyn:
                case CurrentPhaseType.StimMod:
                case CurrentPhaseType.StimCon2:
                    return DeviceMode.Stim;
                case CurrentPhaseType.Ets:
                case CurrentPhaseType.Ets2:
                case CurrentPhaseType.Ets3:
                    return DeviceMode.Ets;
                // Any phase type not listed above, including new ones, falls back to Emg.
                default:
                    return DeviceMode.Emg;
            }
        }

        /// <summary>
        /// Returns a boxed value whose runtime type depends on the setting, so callers must test
        /// the type before using it; null means this method does no conversion for that setting.
        /// </summary>
        public static object GetSettingValueToObject(SettingType setting, int value) {
            switch (setting) {
                case SettingType.PhaseType:
                    return (PhaseType)value;
                case SettingType.Threshold:
                    // Only raw value 2 means Auto; every other value, including 0 and 1, reads as
                    // Manual.
                    return (value == 2) ? AutoManual.Auto : AutoManual.Manual;
                case SettingType.SoundMode:
                    switch (value) {
                        case 1:
                            return SoundMode.Above;
                        case 2:
                            return SoundMode.Below;
                        case 3:
                            return SoundMode.Continuous;
                        // Raw value 4 and any value outside 1 to 3 both read as Off.
                        case 4:
                        default:
                            return SoundMode.Off;
                    }
                case SettingType.Emg2:
                    // Raw value 3 returns an OnOff value rather than a WideNarrow, so Emg2 can
                    // return either type; 1 gives Wide and anything else gives Narrow.
                    if (value == 3) return OnOff.Off;
                    return (value == 1) ? WideNarrow.Wide : WideNarrow.Narrow;
                case SettingType.Emg1:
                    return (value == 1) ? WideNarrow.Wide : WideNarrow.Narrow;
                case SettingType.Delay:
                case SettingType.RampUp:
                case SettingType.RampDown:
                    // These settings are stored in tenths and come back as a double, for example
                    // raw 25 becomes 2.5.
                    return value * 0.1;
                case SettingType.Frequency:
                case SettingType.Pulse:
                case SettingType.SoundVolume:
                case SettingType.Trials:
                // These settings, and any SettingType not listed, are not converted and return
                // null.
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null array throws NullReferenceException on the Length check; a 0 is returned for
        /// arrays that are too short to hold an identifier.
        /// </summary>
        public static byte GetPacketId(byte[] data) {
            if (data.Length >= 2) {
                // A leading zero byte puts the identifier at index 1, for example {0, 7} gives 7.
                if (data[0] == 0) {
                    return data[1];
                } else if (data.Length >= 3) {
                    return data[2];
                }
            }
            return 0;
        }
    }

}
