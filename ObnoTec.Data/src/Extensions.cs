using ObnoTec.Models;
using ObnoTec.Models.Channels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec
{
    /// <summary>
    /// This class implements extension methods on object
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Sets all the properties of the object from the matching properties from the src object
        /// </summary>
        /// <param name="obj">Object to set the values on</param>
        /// <param name="src">Object to copy values from</param>
        public static void SetPropertiesFrom(this object obj, object src, params string[] except)
        {
            if (src != null && obj != null)
            {
                var objPropertiesInfo = obj.GetType().GetProperties();
                var srcProperties = src.GetType().GetProperties().ToDictionary(p => p.Name);
                foreach (var objPropInfo in objPropertiesInfo)
                    if (objPropInfo.CanWrite && !except.Contains(objPropInfo.Name) &&
                        srcProperties.TryGetValue(objPropInfo.Name, out System.Reflection.PropertyInfo prop) && prop.CanRead)
                        objPropInfo.SetValue(obj, prop.GetValue(src, null), null);
            }
        }

        /// <summary>
        /// Checks whether any of the matching properties of the src object differ from those of the object
        /// </summary>
        /// <param name="obj">Object the values would be set on</param>
        /// <param name="src">Object the values would be copied from</param>
        public static bool CanSetPropertiesFrom(this object obj, object src, params string[] except)
        {
            if (src != null && obj != null)
            {
                var objPropertiesInfo = obj.GetType().GetProperties();
                var srcProperties = src.GetType().GetProperties().ToDictionary(p => p.Name);
                foreach (var objPropInfo in objPropertiesInfo)
                    if (objPropInfo.CanWrite && !except.Contains(objPropInfo.Name) &&
                        srcProperties.TryGetValue(objPropInfo.Name, out System.Reflection.PropertyInfo prop) && prop.CanRead)
                    {
                        var newVal = prop.GetValue(src, null);
                        var oldVal = objPropInfo.GetValue(obj, null);
                        if (!object.Equals(newVal, oldVal)) return true;
                    }
            }

            return false;
        }

        /// <summary>
        /// Calculates the average of the device channels
        /// </summary>
        /// <param name="list">List to average over</param>
        /// <returns> Average work rest channel</returns>
        public static WorkRestChannel Average(this IEnumerable<WorkRestChannel> list)
        {
            return new WorkRestChannel
            {
                WorkAverage = list.Average(x => x.WorkAverage),
                RestAverage = list.Average(x => x.RestAverage),
                WorkAverageDeviation = list.Average(x => x.WorkAverageDeviation),
                RestAverageDeviation = list.Average(x => x.RestAverageDeviation),
                AverageOnset = list.Average(x => x.AverageOnset),
                AverageRelease = list.Average(x => x.AverageRelease),
                Peak = list.Average(x => x.Peak),
                Minimum = list.Average(x => x.Minimum),
                ValidOnsets = list.Average(x => x.ValidOnsets),
                ValidReleases = list.Average(x => x.ValidReleases)
            };
        }

        /// <summary>
        /// Calculates the average of the device channels
        /// </summary>
        /// <param name="list">List to average over</param>
        /// <returns> Average work rest channel</returns>
        public static WorkRestChannel Average(this IEnumerable<DeviceChannel> list)
        {
            return new WorkRestChannel
            {
                WorkAverage = list.Average(x => x.WorkAverage),
                RestAverage = list.Average(x => x.RestAverage),
                WorkAverageDeviation = list.Average(x => x.WorkAverageDeviation),
                RestAverageDeviation = list.Average(x => x.RestAverageDeviation),
                AverageOnset = list.Average(x => x.AverageOnset),
                AverageRelease = list.Average(x => x.AverageRelease),
                Peak = list.Average(x => x.Peak),
                Minimum = list.Average(x => x.Minimum),
                ValidOnsets = list.Average(x => x.ValidOnsets),
                ValidReleases = list.Average(x => x.ValidReleases)
            };
        }


        /// <summary>
        /// Converts a device channel into a work rest channel
        /// </summary>
        /// <param name="c">Channel to convert</param>
        /// <returns> Work rest channel</returns>
        public static WorkRestChannel ToWorkRest(this DeviceChannel c)
        {
            return new WorkRestChannel
            {
                WorkAverage = c.WorkAverage,
                RestAverage = c.RestAverage,
                WorkAverageDeviation = c.WorkAverageDeviation,
                RestAverageDeviation = c.RestAverageDeviation,
                AverageOnset = c.AverageOnset,
                AverageRelease = c.AverageRelease,
                Peak = c.Peak,
                Minimum = c.Minimum,
                ValidOnsets = c.ValidOnsets,
                ValidReleases = c.ValidReleases
            };
        }

        /// <summary>
        /// Calculates the average of the report entries
        /// </summary>
        /// <param name="list">List to average over</param>
        /// <returns> Average HomeReportEntry</returns>
        public static HomeReportEntry Average(this IEnumerable<HomeReportEntry> list)
        {
            return new HomeReportEntry()
            {
                Channel1 = list.Select(e => e.Channel1).Average(),
                Channel2 = list.Select(e => e.Channel2).Average(),
                AverageThreshold = list.Average(e => e.AverageThreshold),
                AverageScore = list.Average(e => e.AverageScore),
                AveragemA1 = list.Average(e => e.AveragemA1),
                AveragemA2 = list.Average(e => e.AveragemA2),
                AveragemA3 = list.Average(e => e.AveragemA3),
                AveragemA4 = list.Average(e => e.AveragemA4),
                EmgTime = list.Select(e => e.EmgTime).Average(),
                EtsTime = list.Select(e => e.EtsTime).Average(),
                StimTime = list.Select(e => e.StimTime).Average(),
                EtsStimTime = list.Select(e => e.EtsStimTime).Average(),
                SessionTime = list.Select(e => e.SessionTime).Average(),
                Stim1 = list.Average(e => e.Stim1),
                Stim2 = list.Average(e => e.Stim2),
                Stim3 = list.Average(e => e.Stim3),
                Stim4 = list.Average(e => e.Stim4),
            };
        }

        /// <summary>
        /// Calculates the average of the report timespans
        /// </summary>
        /// <param name="list">List to average over</param>
        /// <returns> Average timespan</returns>
        public static TimeSpan Average(this IEnumerable<TimeSpan> list)
        {
            return TimeSpan.FromMilliseconds(list.Average(x => x.TotalMilliseconds));
        }
        
        /// <summary>
        /// Extension method to get or return a default value
        /// </summary>
        public static TValue GetOrDefault<TKey, TValue>(
            this IDictionary<TKey, TValue> dict, TKey key)
        {
            return dict.TryGetValue(key, out var value) ? value : default(TValue);
        }
    }
}
