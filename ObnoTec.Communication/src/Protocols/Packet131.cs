/*
 * Maps one daily report packet field by field. Sequential layout with Pack = 1 keeps the declared
 * order with no padding, so every field's type and position must match the packet bytes exactly.
 * The two Channel blocks follow the totals directly.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoTec.Communication.Protocols
{
    /// <summary>
    /// Daily report packet: one day of statistics. Times are in seconds, averages in their units.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Packet131
    {
        public byte length;
        public byte type;
        public Status status;
        public ushort totaldays;
        public int date;
        public byte clin_mode;
        public byte program;
        public ushort session_count;
        public float ets_stim_avg1;
        public float ets_stim_avg2;
        public float ets_stim_avg3;
        public float ets_stim_avg4;
        public float stim_avg1;
        public float stim_avg2;
        public float stim_avg3;
        public float stim_avg4;
        public byte ets_score;
        public uint emg_time;
        public uint ets_time;
        public uint ets_stim_time;
        public uint stim_time;
        public uint total_time;
        public Channel channel1;
        public Channel channel2;

        /// <summary>
        /// The day of the report; date is a Unix time stamp.
        /// </summary>
        public DateTime Date
        {
            // The stamp is converted to UTC and the time of day is dropped. For example, 90000
            // seconds gives midnight UTC of the day after the epoch.
            get { return PacketsUtils.UnixTimeStampToDateTime(date).Date; }
        }

        /// <summary>
        /// The bits combine: 0x03 means both Locked and DailyReport.
        /// </summary>
        [Flags]
        public enum Status : byte
        {
            None = 0,
            Locked = 0x01,
            DailyReport = 0x02,
        }

        /// <summary>
        /// Packed as well, so each channel block adds no padding inside the outer packet.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Channel
        {
            public float onset_avg;
            public float release_avg;
            public ushort valid_onsets;
            public ushort valid_releases;
            public float emg_work_avg;
            public float emg_work_avg_dev;
            public float emg_rest_avg;
            public float emg_rest_avg_dev;
            public float emg_max;
            public float emg_min;
            public float ets_thrs_avg;
        }
    }
}
