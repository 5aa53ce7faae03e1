/*
 * Reads named columns from an OleDbDataReader without failing on missing data. GetValue maps an
 * unknown column or DBNull to null, and the numeric getters build on it, scrubbing text into a
 * number and returning 0 when that fails. GetDateTime instead throws, combining a separate date
 * column and time column into one value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data.OleDb;


namespace ObnoTec
{
    internal static class ReaderExtensions
    {
        /// <summary>
        /// An unknown column name makes the indexer throw IndexOutOfRangeException, which becomes
        /// null just like DBNull.
        /// </summary>
        private static object GetValue(this OleDbDataReader reader, string name)
        {
            try
            {
                var value = reader[name];
                if (value == null || value is DBNull)
                    return null;

                return value;
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
        }

        public static string GetString(this OleDbDataReader reader, string name)
        {
            var value = reader.GetValue( name);
            return value == null ? null : value.ToString();
        }

        private static readonly Regex doubleFilter = new Regex(@"[^0-9.-]");

        /// <summary>
        /// Any value that cannot be parsed, including null, gives 0.
        /// </summary>
        public static double GetDouble(this OleDbDataReader reader, string name)
        {
            try
            {
                var value = reader.GetValue( name);
                var str = value.ToString();
                if (value == null || String.IsNullOrWhiteSpace(str))
                    return 0;

                str = str.Replace(',', '.');

                // Commas become dots, then everything but digits, dots and minus signs is
                // stripped. Trailing characters are then dropped until only one dot remains:
                // '1.234,56' becomes '1.234.56', then '1.234'.
                str = doubleFilter.Replace(str, "");
                while (str.Count(c => c == '.') > 1)
                {
                    str = str.Substring(0, str.Length - 1);
                }
                return double.Parse(str, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        private static readonly Regex intFilter = new Regex(@"[^0-9-]");

        public static int GetInt(this OleDbDataReader reader, string name)
        {
            try
            {
                var value = reader.GetValue( name);
                if (value == null || String.IsNullOrWhiteSpace(value.ToString()))
                    return 0;

                // Dots are stripped too, so '3.7' reads as 37. Text with no digits leaves an empty
                // string, which Convert rejects, giving 0.
                var str = intFilter.Replace(value.ToString(), "");
                return Convert.ToInt32(str);
            }
            catch
            {
                return 0;
            }
        }

        public static DateTime GetDateTime(this OleDbDataReader reader, string dateName, string timeName)
        {
            var date = "";
            var time = (string)reader.GetValue( timeName);

            try
            {
                DateTime value = DateTime.MinValue;

                try
                {
                    // The date column is first unboxed as a DateTime. If that fails, it is parsed
                    // as text with '-', '.' or '/' separators, and the first separator whose three
                    // leading numbers form a real date wins.
                    value = (DateTime)reader.GetValue( dateName);
                }
                catch
                {
                    var success = false;

                    date = (string)reader.GetValue( dateName);
                    foreach (char sep in new char[] { '-', '.', '/' })
                    {
                        try
                        {
                            var split = date.Split(sep);

                            int n0 = int.Parse(split[0]);
                            int n1 = int.Parse(split[1]);
                            int n2 = int.Parse(split[2]);
                            // A middle number above 12 can only be a day, so the order is taken as
                            // month-day-year; otherwise it is day-month-year. Parts 5, 20, year
                            // give month 5, day 20; parts 5, 6, year give day 5, month 6.
                            value = n1 > 12 ? new DateTime(n2, n0, n1) : new DateTime(n2, n1, n0);
                            success = true;
                            break;
                        }
                        catch
                        {
                            // retry next divider
                        }
                    }
                    if (!success)
                        throw new Exception("invalid date");
                }

                // Hour and minute are required, while seconds are matched but dropped. With AM/PM,
                // 12 AM becomes 0 and 3 PM becomes 15. If nothing matches, int.Parse throws and
                // the whole call fails.
                var match = Regex.Match(time, @"(\d+):(\d+)(:(\d+))?( (AM|PM))?", RegexOptions.IgnoreCase);
                var pm = match.Groups[6].Success && match.Groups[6].Value.ToLower() == "pm";
                var hour = int.Parse(match.Groups[1].Value);
                var minute = int.Parse(match.Groups[2].Value);

                if (pm && hour != 12)
                    hour += 12;
                else if (!pm && hour == 12 && match.Groups[6].Success)
                    hour = 0;

                // Only the year, month and day of the date column are kept.
                return new DateTime(value.Year, value.Month, value.Day, hour, minute, 0);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to decode DateTime (DATE:'" + date + "' TIME:'" + time + "')", ex);
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive name match and returns 0 when no column matches.
        /// </summary>
        public static int GetFieldIndex(this OleDbDataReader reader, string fieldName)
        {
            for (int n = 0; n < reader.FieldCount; n++)
            {
                if (reader.GetName(n) == fieldName) 
                    return n;
            }
            return 0;
        }
    }
}
