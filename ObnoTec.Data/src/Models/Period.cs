/*
 * A named, dated recording of samples by an author, with Save and Load storing it as a binary
 * file. Load reads the fields in the exact order Save writes them: Id, AuthorId, Name, Date ticks,
 * then the sample block. The two methods must therefore change together.
 */
using ObnoTec.Data;

using System;
using System.IO;

namespace ObnoTec.Models
{
	public class Period : IPacketable
	{
		public long Id { get; set; }

		public long AuthorId { get; set; }

		public string Name { get; set; }

		public DateTime Date { get; set; }

		public Sample[] Samples { get; set; }

		#region Calculated Properties

		[Ignore]
		public User Author { get; set; }

		[Ignore]
		public double ScaleX => Samples.GetMaxTime();

		[Ignore]
		public double ScaleY => Samples.GetMaxValue();

		#endregion Calculated Properties

		#region Serialization

		public static void Save(string fileName, Period period)
		{
			using (BinaryWriter stream = new BinaryWriter(File.Create(fileName)))
			{
				stream.Write(period.Id);
				stream.Write(period.AuthorId);
				stream.Write(period.Name);

				// Only the ticks are stored, so the DateTime Kind is lost and comes back as
				// Unspecified after Load.
				stream.Write(period.Date.Ticks);
				Database.WriteSamples(stream, period.Samples);
			}
		}

		public static Period Load(string fileName)
		{
			using (BinaryReader stream = new BinaryReader(File.OpenRead(fileName)))
			{
				return new Period()
				{
					Id = stream.ReadInt64(),
					AuthorId = stream.ReadInt64(),
					Name = stream.ReadString(),
					Date = new DateTime(stream.ReadInt64()),
					Samples = Database.ReadSamples(stream)
				};
			}
		}

		#endregion Serialization
	}
}
