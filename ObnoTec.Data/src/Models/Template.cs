/*
 * Stores a template of two sample channels with their names, scales, line width and trial count,
 * saved to and loaded from a binary file. Save writes -1 in place of the Id, and Load reads the
 * fields in the order Save writes them, so the two methods must change together. Load rescales
 * LineWidth when the stored Id is anything other than -1.
 */
using ObnoTec.Data;

using System;
using System.IO;

namespace ObnoTec.Models
{
	public class Template : IPacketable
	{
		public long Id { get; set; }

		public long AuthorId { get; set; }

		public string Name { get; set; }

		public DateTime Date { get; set; }

		public double LineWidth { get; set; }

		public int Trials { get; set; }

		public double ScaleX { get; set; }

		public double ScaleY { get; set; }

		public double ScaleY2 { get; set; }

		public string Channel1Name { get; set; }

		public string Channel2Name { get; set; }

		public Sample[] Channel1 { get; set; }

		public Sample[] Channel2 { get; set; }

		#region Calculated Properties

		[Ignore]
		public User Author { get; set; }

		#endregion Calculated Properties

		#region Serialization

		/// <summary>
		/// Save template to the file
		/// </summary>
		/// <param name="fileName">Path to file</param>
		/// <param name="template">Template which should be saved</param>
		public static void Save(string fileName, Template template)
		{
			using (BinaryWriter stream = new BinaryWriter(File.Create(fileName)))
			{
				// Because -1 is written instead of template.Id, a template loaded from this file
				// gets Id -1 and skips Load's LineWidth rescaling.
				stream.Write(-1L);
				stream.Write(template.AuthorId);
				stream.Write(template.Name);

				stream.Write(template.Date.Ticks);
				stream.Write(template.LineWidth);
				stream.Write(template.Trials);

				stream.Write(template.ScaleX);
				stream.Write(template.ScaleY);
				stream.Write(template.ScaleY2);

				stream.Write(template.Channel1Name);
				stream.Write(template.Channel2Name);

				Database.WriteSamples(stream, template.Channel1);
				Database.WriteSamples(stream, template.Channel2);
			}
		}

		/// <summary>
		/// Load template from the file
		/// </summary>
		/// <param name="fileName">Path to file</param>
		/// <returns>Loaded template</returns>
		public static Template Load(string fileName)
		{
			using (BinaryReader stream = new BinaryReader(File.OpenRead(fileName)))
			{
				// A file written by Save yields Id -1, so the loaded template does not carry its
				// original id.
				Template template = new Template()
				{
					Id = stream.ReadInt64(),
					AuthorId = stream.ReadInt64(),
					Name = stream.ReadString(),

					Date = new DateTime(stream.ReadInt64()),
					LineWidth = stream.ReadDouble(),
					Trials = stream.ReadInt32(),

					ScaleX = stream.ReadDouble(),
					ScaleY = stream.ReadDouble(),
					ScaleY2 = stream.ReadDouble(),

					Channel1Name = stream.ReadString(),
					Channel2Name = stream.ReadString(),

					Channel1 = Database.ReadSamples(stream),
					Channel2 = Database.ReadSamples(stream)
				};

				if (template.Id != (-1))
				{
					// Converts the stored width using 800 and ScaleY; e.g. a stored 40 with ScaleY
					// 200 becomes 10.
					template.LineWidth = template.LineWidth / 800 * template.ScaleY;
				}

				return template;
			}
		}

		#endregion Serialization
	}
}
