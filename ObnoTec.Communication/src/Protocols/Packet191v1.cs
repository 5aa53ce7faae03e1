/*
 * Lays out a binary packet as managed structs for marshalling: a 7-byte header, then patient data,
 * then session statistics, 193 bytes in all with the default ANSI charset. Pack = 1 removes
 * padding, so each field follows the previous one in declaration order. The interleaved properties
 * take no space. The properties hand back raw fields, and only the timestamp and the two channel
 * flags convert on the way out. Changing the order, type or count of any field shifts every later
 * offset.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoTec.Communication.Protocols
{
    /// <summary>
    /// Without Pack = 1, the ushort index would be padded to offset 4 instead of 3, and every later
    /// field would move.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Packet191v1
    {
        public byte length;
        public byte type;
        public byte version;
        /// <summary>
        /// Header offsets are length 0, type 1, version 2, index 3 and total 5, with two bytes each
        /// for index and total.
        /// </summary>
        public ushort index;
        public ushort total;

        /// <summary>
        /// Starts at offset 7, right after the header.
        /// </summary>
        public PatientData patient;
        /// <summary>
        /// Starts at offset 34: 7 header bytes plus 27 patient bytes.
        /// </summary>
        public SessionStatistics session;

        /// <summary>
        /// Takes 27 bytes: a version byte, 24 name bytes and a 2-byte session count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PatientData
        {
            public byte version;

            /// <summary>
            /// A fixed 24-character inline buffer. On read, the string stops at the first NUL.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
            public string name;

            public ushort sessionCount;

            /// <summary>
            /// Returns the marshalled string as is, which is null in a default-constructed struct.
            /// </summary>
            public string Name 
            {
                get 
                {
                    return name;
                }
            }
        }

        /// <summary>
        /// Takes 159 bytes. The offsets below are from the start of this struct; add 34 for the
        /// packet offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SessionStatistics
        {
            /// <summary>
            /// Raw 4-byte value at offset 0. Use SessionTimestamp for a DateTime.
            /// </summary>
            public int sessionTimestamp;

            /// <summary>
            /// #1: Channel 1 is blocked<br />
            /// #2: Channel 2 is blocked<br />
            /// #3: Channel 3 is blocked<br />
            /// #4: Channel 4 is blocked
            /// </summary>
            public byte channel0Blocked;
            /// <summary>
            /// Converts on every read through PacketsUtils.UnixTimeStampToDateTime, so a change
            /// there changes this result.
            /// </summary>
            public DateTime SessionTimestamp
            {
                get
                {
                    return PacketsUtils.UnixTimeStampToDateTime(sessionTimestamp);
                }
            }

            /// <summary>
            /// Any nonzero byte counts as true, so 2 reads as blocked just as 1 does.
            /// channel0Blocked is at offset 4 and channel1Blocked at offset 5.
            /// </summary>
            public bool Channel0Blocked
            {
                get
                {
                    return channel0Blocked != 0;
                }
            }

            /// <summary>
            /// #1: Channel 1 is blocked<br />
            /// #2: Channel 2 is blocked<br />
            /// #3: Channel 3 is blocked<br />
            /// #4: Channel 4 is blocked
            /// </summary>
            public byte channel1Blocked;
            public bool Channel1Blocked
            {
                get
                {
                    return channel1Blocked != 0;
                }
            }


            /// <summary>
            /// EMG(0), ETS(1), SYN(2), ALT (3), MOD(4)
            /// </summary>
            public byte statsType;
            /// <summary>
            /// Returns the raw byte at offset 6 without mapping it to the codes listed above.
            /// Unlisted values pass through unchanged.
            /// </summary>
            public byte StatsType
            {
                get
                {
                    return statsType;
                }
            }

            /// <summary>
            /// #1: Channel 1 is Sync<br />
            /// #2: Channel 2 is Sync<br />
            /// #3: Channel 3 is Sync<br />
            /// #4: Channel 4 is Sync
            /// </summary>
            public byte stim_channels;
            /// <summary>
            /// Raw byte at offset 7, not split into channels here.
            /// </summary>
            public byte StimChannels
            {
                get
                {
                    return stim_channels;
                }
            }

            /// <summary>
            /// EMG stats + ETS stats
            /// </summary>

            public uint work_avg1;
            public uint WorkAvg1
            {
                get { return work_avg1; }
            }

            /// <summary>
            /// The uint block starts at offset 8 with work_avg1, so this field is at 12. Fifteen
            /// uints run to offset 68.
            /// </summary>
            public uint work_avg2;
            public uint WorkAvg2
            {
                get { return work_avg2; }
            }

            public uint rest_avg1;
            public uint RestAvg1
            {
                get { return rest_avg1; }
            }

            public uint rest_avg2;
            public uint RestAvg2
            {
                get { return rest_avg2; }
            }

            public uint work_avg_dev1;
            public uint WorkAvgDev1
            {
                get { return work_avg_dev1; }
            }

            public uint work_avg_dev2;
            public uint WorkAvgDev2
            {
                get { return work_avg_dev2; }
            }

            public uint rest_avg_dev1;
            public uint RestAvgDev1
            {
                get { return rest_avg_dev1; }
            }

            public uint rest_avg_dev2;
            public uint RestAvgDev2
            {
                get { return rest_avg_dev2; }
            }

            public uint peak_value1;
            public uint PeakValue1
            {
                get { return peak_value1; }
            }

            public uint peak_value2;
            public uint PeakValue2
            {
                get { return peak_value2; }
            }

            public uint stim_avg1;
            public uint StimAvg1
            {
                get { return stim_avg1; }
            }

            public uint stim_avg2;
            public uint StimAvg2
            {
                get { return stim_avg2; }
            }

            public uint stim_avg3;
            public uint StimAvg3
            {
                get { return stim_avg3; }
            }

            public uint stim_avg4;
            public uint StimAvg4
            {
                get { return stim_avg4; }
            }

            public uint stim_total;
            public uint StimTotal
            {
                get { return stim_total; }
            }

            /// <summary>
            /// A single byte at offset 68 that leaves every following field at an odd offset. This
            /// only lines up because Pack = 1 forbids padding.
            /// </summary>
            public byte ets_score;
            public byte EtsScore
            {
                get { return ets_score; }
            }

            /// <summary>
            /// Offset 69. The four ets_stim fields fill 69 to 84.
            /// </summary>
            public uint ets_stim1;
            public uint EtsStim1
            {
                get { return ets_stim1; }
            }

            public uint ets_stim2;
            public uint EtsStim2
            {
                get { return ets_stim2; }
            }

            public uint ets_stim3;
            public uint EtsStim3
            {
                get { return ets_stim3; }
            }

            public uint ets_stim4;
            public uint EtsStim4
            {
                get { return ets_stim4; }
            }

            /// <summary>
            /// Offset 85. ets_thrs2 is at 87, and both are 2-byte values.
            /// </summary>
            public ushort ets_thrs1;
            public ushort EtsThrs1
            {
                get { return ets_thrs1; }
            }

            public ushort ets_thrs2;
            public ushort EtsThrs2
            {
                get { return ets_thrs2; }
            }

            public uint ets_stim_total;
            public uint EtsStimTotal
            {
                get { return ets_stim_total; }
            }

            public uint ets_total;
            public uint EtsTotal
            {
                get { return ets_total; }
            }

            /// <summary>
            /// Offset 97, and exposed only as a field, with no property.
            /// </summary>
            public uint emg_total;

            /// <summary>
            /// EMG Ets stats
            /// </summary>
            public uint onset_avg1;
            public uint OnsetAvg1
            {
                get { return onset_avg1; }
            }

            public uint onset_avg2;
            public uint OnsetAvg2
            {
                get { return onset_avg2; }
            }

            public uint release_avg1;
            public uint ReleaseAvg1
            {
                get { return release_avg1; }
            }

            public uint release_avg2;
            public uint ReleaseAvg2
            {
                get { return release_avg2; }
            }

            public uint valid_onset1;
            public uint ValidOnset1
            {
                get { return valid_onset1; }
            }

            public uint valid_onset2;
            public uint ValidOnset2
            {
                get { return valid_onset2; }
            }

            public uint valid_release1;
            public uint ValidRelease1
            {
                get { return valid_release1; }
            }

            public uint valid_release2;
            public uint ValidRelease2
            {
                get { return valid_release2; }
            }

            /// <summary>
            /// The seven 2-byte open_display fields start here at offset 133 and end at 146.
            /// </summary>
            public ushort open_display_work_above1;
            public ushort OpenDisplayWorkAbove1
            {
                get { return open_display_work_above1; }
            }

            public ushort open_display_rest_below1;
            public ushort OpenDisplayRestBelow1
            {
                get { return open_display_rest_below1; }
            }

            public ushort open_display_peak1;
            public ushort OpenDisplayPeak1
            {
                get { return open_display_peak1; }
            }

            public ushort open_display_work_above2;
            public ushort OpenDisplayWorkAbove2
            {
                get { return open_display_work_above2; }
            }

            public ushort open_display_rest_below2;
            public ushort OpenDisplayRestBelow2
            {
                get { return open_display_rest_below2; }
            }

            public ushort open_display_peak2;
            public ushort OpenDisplayPeak2
            {
                get { return open_display_peak2; }
            }

            public ushort open_display_time;
            public ushort OpenDisplayTime
            {
                get { return open_display_time; }
            }

            /// <summary>
            /// The three 4-byte template fields start here at offset 147.
            /// </summary>
            public int templateTrials;
            public int TemplateTrials
            {
                get { return templateTrials; }
            }

            public int templateScore;
            public int TemplateScore
            {
                get { return templateScore; }
            }

            /// <summary>
            /// Offset 155. Its last byte, 158, ends the struct at 159 bytes.
            /// </summary>
            public int templateTime;
            public int TemplateTime
            {
                get { return templateTime; }
            }
        }
    }
}
