/*
 * Holds a table of string cells built from lists, from objects through CsvColumn definitions, or
 * from a file via CsvReader, and writes it with a culture-dependent separator; Escape and Unescape
 * form the quoting round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ObnoTec
{
	/// <summary>
	/// All rows must have the same number of columns.
	/// </summary>
	public class Csv
	{
		public List<List<string>> Cells { get; private set; }

		public Csv()
		{
			Cells = new List<List<string>>();
		}

		public Csv(IEnumerable<IEnumerable<string>> cells)
		{
			Cells = cells.Select(c => c.ToList()).ToList();
		}

		/// <summary>
		/// Row 0 holds translated column names, and each item adds one row, with null where a
		/// column's value could not be read.
		/// </summary>
		public Csv(IEnumerable<object> items, params CsvColumn[] columns)
		{
			var cells = new List<List<string>>();
			cells.Add(columns.Select(c => c.GetName()).ToList());

			foreach (var item in items)
			{
				cells.Add(columns.Select(c => c.TryGetText(item)).ToList());
			}

			Cells = cells;
			CleanupEmptyColumns();
		}

		/// <summary>
		/// Builds a two-row table of names and values, keeping only columns whose property path
		/// resolves on the item's runtime type.
		/// </summary>
		public Csv(object item, params CsvColumn[] columns)
		{
			var names = new List<string>();
			var values = new List<string>();

			var cells = new List<List<string>>()
			{
				names,
				values
			};

			var type = item.GetType();
			foreach (var column in columns)
			{
				if (column.HasProperty(type))
				{
					names.Add(column.GetName());
					values.Add(column.TryGetText(item));
				}
			}

			Cells = cells;
			CleanupEmptyColumns();
		}

		/// <summary>
		/// Walks columns from last to first so RemoveAt does not shift indexes still to be checked;
		/// the header row is skipped when testing for blanks.
		/// </summary>
		private void CleanupEmptyColumns()
		{
			int maxColumns = Cells.Max(c => c.Count);

			for (int column = maxColumns - 1; column >= 0; column--)
			{
				if (Cells.Skip(1).All(c => c.Count <= column || string.IsNullOrWhiteSpace(c[column])))
				{
					Cells.ForEach(c => c.RemoveAt(column));
				}
			}
		}

		/// <summary>
		/// Grows the table as needed, adding empty rows and padding the target row with empty
		/// strings.
		/// </summary>
		public void Set(int row, int column, string value)
		{
			while (row >= Cells.Count) Cells.Add(new List<string>());
			var r = Cells[row];
			while (column >= r.Count) r.Add(string.Empty);
			r[column] = value;
		}

		public void Save(string path)
		{
			var separator = GetSeparator().ToString();
			var lines = Cells.Select(c => string.Join(separator, c.Select(Escape)));
			File.WriteAllLines(path, lines, new UTF8Encoding(true));
		}

		public static Csv FromFile(string fileName)
		{
			using (var reader = new CsvReader(fileName))
			{
				return new Csv(reader.RowEnumerator);
			}
		}

		public static char GetSeparator()
		{
			// Uses ';' when the current culture writes decimals with a comma, as in "1,5", so
			// numbers are not split.
			return 1.5.ToString().Contains(',') ? ';' : ',';
		}

		private static readonly char[] charactersToEncode = new char[] { ';', ',', '"', '\n' };

		/// <summary>
		/// Doubles embedded quotes, then wraps the text in quotes if it holds a separator, quote or
		/// newline: a"b becomes "a""b".
		/// </summary>
		public static string Escape(string s)
		{
			if (s == null) s = "";
			if (s.Contains("\"")) s = s.Replace("\"", "\"\"");
			if (s.IndexOfAny(charactersToEncode) > -1) s = "\"" + s + "\"";
			return s;
		}

		public static string Unescape(string s)
		{
			if (s.StartsWith("\"") && s.EndsWith("\""))
			{
				s = s.Substring(1, s.Length - 2);
				if (s.Contains("\"\"")) s = s.Replace("\"\"", "\"");
			}
			return s;
		}

	}
}
