/*
 * Packs one signal sample into six bytes of data plus a type: time as a uint of 1e-4 s units, and
 * value as a ushort whose top bit chooses between two fixed-point scales. The constructor and
 * ConvertValue encode from doubles, while Time and Value decode. Equality and hashing use the raw
 * fields plus Type, so two doubles that encode alike produce equal samples.
 */
using System;

namespace ObnoTec.Models
{
    public struct Sample : ICommonPacketable, IEquatable<Sample>
    {
        public uint time;
        public ushort value;
        public SampleType Type;

        public double Time => time * 1e-4;

        /// <summary>
        /// Round trips: 5.25 encodes as 525 | 0x8000 and decodes to 5.25, and 123.5 encodes as 1235
        /// and decodes to 123.5.
        /// </summary>
        public double Value => ((value & 0x8000) == 0x8000)
            ? (value & 0x7FFF) * 0.01
            : value * 0.1;

        public Sample(double time, double value, SampleType type=SampleType.None)
        {
            // Casts truncate toward zero: 1.23456 s becomes 12345 units. The time field spans
            // about 429496 s, and the tenths range for values tops out at 3276.7, where larger
            // values saturate.
            this.time = (uint)(time * 10000);
            this.value = (ushort)((value < 20)
                ? (ushort)(value * 100) | 0x8000
                : (ushort)Math.Min(value * 10, 0x7FFF)
            );
            this.Type = type;
        }

        public Sample(Sample sample)
        {
            time = sample.time;
            value = sample.value;
            Type = sample.Type;
        }

        public override string ToString()
        {
            return $"({Time:0.#}s; {Value:0.#}uV; {Type})";
        }

        public override int GetHashCode()
        {
            // XOR of the three fields, so equal samples always hash alike, as Dictionary and
            // HashSet require.
            return time.GetHashCode() ^ value.GetHashCode() ^ Type.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Sample)) return false;
            return Equals((Sample)obj);
        }

        public bool Equals(Sample other)
        {
            return time == other.time && value == other.value && Type == other.Type;
        }

        public static bool operator ==(Sample a, Sample b)
        {
            return a.time == b.time && a.value == b.value && a.Type == b.Type;
        }

        public static bool operator !=(Sample a, Sample b)
        {
            // Written out field by field, this is exactly the negation of ==.
            return !(a.time == b.time && a.value == b.value) || !(a.Type == b.Type);
        }

        /**
         * Create a sample from raw data.
         *
         * @param time   Time value as uint that represents the time in tenths of a ms.
         * @param value  Value as ushort. Use MSB as an indicator for hundredths or tenths of uV.
         * @param type   Type of a sample.
         */
        public static Sample Create(uint time, ushort value, SampleType type)
        {
            // The struct is not initialised through a constructor, so every field must be assigned
            // before ret can be returned.
            Sample ret;
            ret.time = time;
            ret.value = value;
            ret.Type = type;
            return ret;
        }

        /**
         * Convert time in seconds to 1e-4s units.
         *
         * @param time   Time in seconds.
         * @return       Time in 1e-4s units.
         */
        public static int ConvertTime(double time) => (int)(time * 10000);

        /**
         * Convert value to unit format.
         * Values of 20uV and above are stored in tenths of a uV.
         * Values below 20uV have the highest bit set and are stored in hundredths of a uV.
         * Values from 3276.7uV up saturate there, as the highest bit is taken.
         *
         * @param value  Value in uV.
         * @return       Value in unit format.
         */
        public static ushort ConvertValue(double value) => (ushort)((value < 20)
                ? (ushort)(value * 100) | 0x8000
                : (ushort)Math.Min(value * 10, 0x7FFF));
    }
}
