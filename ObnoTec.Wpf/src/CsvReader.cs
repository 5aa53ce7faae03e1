using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ObnoTec
{
	public class CsvReader : IDisposable
	{
		private System.IO.TextReader reader;

		private static readonly Regex commaSplitter = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
		private static readonly Regex semicolonSplitter = new Regex(";(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");

		private static bool continueLine(string line)
		{
			// Step 1, remove all double-double quotes.
			line = line.Replace("\"\"", "");
			// Step2, if it contains an even number of quotes, then treat it as a complete line.
			//   Otherwise, we assume the quote is open and wait for the next line.
			int quotes = 0;
			for (int i = 0; i < line.Length; i++)
				if (line[i] == '"')
					quotes++;
			return quotes % 2 == 1;
		}

		public CsvReader(Stream stream)
		{
			reader = new StreamReader(stream);
		}

		public CsvReader(string fileName)
			: this(new FileStream(fileName, FileMode.Open, FileAccess.Read))
		{
		}

		public IEnumerable<string[]> RowEnumerator
		{
			get
			{
				Regex splitter = null;
				string wholeLine;
				String[] result;

				// Each = read a row.
				while (null != (wholeLine = reader.ReadLine()))
				{
					// If the row has incomplete embedded quotes, then keep reading lines until we have a complete row.
					string thisLine;
					while (continueLine(wholeLine) && (null != (thisLine = reader.ReadLine())))
						wholeLine += "\n" + thisLine;

					if (splitter == null)
					{
						bool inQuotes = false;
						for (int i = 0; i < wholeLine.Length; i++)
						{
							if (!inQuotes && (wholeLine[i] == ';' || wholeLine[i] == ','))
							{
								splitter = wholeLine[i] == ';' ? semicolonSplitter : commaSplitter;
								break;
							}
							if (wholeLine[i] == '"')
							{
								if (wholeLine.Length > i + 1 && wholeLine[i + 1] == '"')
									i++;
								else
									inQuotes = !inQuotes;
							}
						}
						if (splitter == null) splitter = commaSplitter;
					}

					// Even if the row was empty it still generates one empty column.
					result = splitter.Split(wholeLine);
					for (int i = 0; i < result.Length; i++)
						result[i] = Csv.Unescape(result[i]);

					yield return result;
				}
				reader.Close();
			}
		}

		public void Dispose()
		{
			if (reader != null)
				reader.Dispose();
		}
	}
}
