using System;
using System.Collections.Generic;

namespace ObnoTec.Communication
{
    /// <summary>
    /// Collects the statistics packets of a report download into DailyEntry objects by date. The
    /// protocols use it under Protocol.dailyLocker. A device sends its stored days round and round,
    /// so the download is complete once a day comes back (GetOrAdd returns true and the protocol
    /// calls Complete). A report collector delivers all days at once; a session collector delivers
    /// each entry when the next one begins, and the last one on completion.
    /// </summary>
    public class StatisticsCollector
    {
        private readonly Action<Dictionary<DateTime, DailyEntry>> reportCallback;
        private readonly Action<int> progressCallback;
        private readonly Action<DailyEntry> sessionCallback;
        private readonly Dictionary<DateTime, DailyEntry> entries = new Dictionary<DateTime, DailyEntry>();
        private bool active;
        private int firstPacket = -1, firstType = -1;
        private DailyEntry pending;

        public DailyEntry CurrentEntry { get; private set; }

        private StatisticsCollector(bool active, Action<Dictionary<DateTime, DailyEntry>> reportCallback,
            Action<int> progressCallback, Action<DailyEntry> sessionCallback)
        {
            this.active = active;
            this.reportCallback = reportCallback;
            this.progressCallback = progressCallback;
            this.sessionCallback = sessionCallback;
        }

        public static StatisticsCollector ForReport(Action<Dictionary<DateTime, DailyEntry>> callback, Action<int> progressCallback)
        {
            return new StatisticsCollector(true, callback, progressCallback, null);
        }

        public static StatisticsCollector ForSession(Action<DailyEntry> callback)
        {
            return new StatisticsCollector(true, null, null, callback);
        }

        /// <summary>
        /// A collector that takes nothing: the state after a cancelled or finished download.
        /// </summary>
        public static StatisticsCollector Inactive
        {
            get { return new StatisticsCollector(false, null, null, null); }
        }

        /// <summary>
        /// Whether a statistics packet is to be collected: a report takes every one, so that a
        /// device with no data completes with an empty report; a session collector only packets
        /// that carry statistics.
        /// </summary>
        public bool IsValid(bool hasStatistics)
        {
            return active && (sessionCallback == null || hasStatistics);
        }

        public bool GetOrAdd(DateTime date, int packet)
        {
            return GetOrAdd(date, packet, 0, false);
        }

        public bool GetOrAdd(DateTime date, int packet, int type)
        {
            return GetOrAdd(date, packet, type, false);
        }

        /// <summary>
        /// Makes the entry of the date current, creating it when the date is new. Returns true when
        /// the entry was there already, that is when the device has come round to it again.
        /// </summary>
        public bool GetOrAdd(DateTime date, int packet, int type, bool pool)
        {
            if (entries.TryGetValue(date, out var entry))
            {
                CurrentEntry = entry;
                return true;
            }

            if (firstPacket < 0)
            {
                firstPacket = packet;
                firstType = type;
            }
            Deliver();
            pending = CurrentEntry = new DailyEntry { Date = date, InitialPacket = packet };
            entries.Add(date, CurrentEntry);
            return false;
        }

        /// <summary>
        /// Whether the packet and statistics type are the ones the download started with.
        /// </summary>
        public bool IsCurrent(int packet, int type)
        {
            return packet == firstPacket && type == firstType;
        }

        public void Complete()
        {
            if (!active) return;
            active = false;
            if (reportCallback != null)
                reportCallback(new Dictionary<DateTime, DailyEntry>(entries));
            Deliver();
        }

        /// <summary>
        /// Reports the number of days collected so far.
        /// </summary>
        public void Progress()
        {
            if (active && progressCallback != null)
                progressCallback(entries.Count);
        }

        /// <summary>
        /// Drops what was collected, so that the next statistics packets start the download again.
        /// </summary>
        public void Clear()
        {
            entries.Clear();
            CurrentEntry = pending = null;
            firstPacket = firstType = -1;
        }

        // A session collector hands on each entry once the next has begun, and the last on completion
        private void Deliver()
        {
            var entry = pending;
            pending = null;
            if (entry != null && sessionCallback != null)
                Execute.OnUIThread(() => sessionCallback(entry));
        }
    }
}
