/*
 * Small numeric helpers: comparer-based clamping, unclamped linear interpolation, choosing a round
 * 1-2-5 step, and integer weight conversion.
 */
using System;

namespace ObnoTec {

    public static class MathHelper {

        private static readonly int[] steps = new int[] { 1, 2, 5 };

        public static T Clamp<T>(T val, T min, T max)
            where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            if (val.CompareTo(max) > 0) return max;
            return val;
        }

        public static double Lerp(double a, double b, double c)
        {
            return a + (b - a) * c;
        }

        /// <summary>
        /// Tries 1, 2, 5, 10, 20, 50 and so on up to 5000, and returns the first step whose step *
        /// scale reaches minimum and which divides evenly by small. For example, scale 3 and
        /// minimum 25 give 10, because 3, 6 and 15 fall short and 30 passes. If no step qualifies,
        /// 5000 is returned.
        /// </summary>
        public static int FindStep(double scale, double minimum, int small=1)
        {
            int valueStep = 1;
            for (int multiplier = 1; multiplier <= 1000; multiplier *= 10) {
                foreach (var step in steps) {
                    valueStep = multiplier * step;
                    if (valueStep * scale >= minimum && valueStep % small == 0)
                        return valueStep;
                }
            }
            return valueStep;
        }

        /// <summary>
        /// Integer division truncates: 10 kg gives 1000 / 45 = 22 lbs, and 22 lbs gives 990 / 100 =
        /// 9 kg.
        /// </summary>
        public static int KgToLbs(int kg) {
            return kg * 100 / 45;
        }

        public static int LbsToKg(int lbs) {
            return lbs * 45 / 100;
        }
    }
}
