/*
 * Reads airport records from a BGL file in a seekable stream. Header builds a Section for each
 * 20-byte entry from 0x38, each Section follows its subsection pointers, and each SubSection walks
 * its records, handing types 0x003C and 0x0056 to AirportSubSection, but only in AIRPORT sections.
 * All of them share one BinaryReader, and each constructor starts reading wherever its caller left
 * the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValvaRio.Bgl
{
	public enum SECTION_TYPE : uint
	{
		AIRPORT = 0x0003
	}

	/// <summary>
	/// A BGL file's header with its section pointers; only airport records are decoded.
	/// </summary>
	public class Header
	{
		public List<Section> sections = new List<Section>();

		public Header(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			stream.Position = 0x14;
			uint count = reader.ReadUInt32();
			for (uint i = 0; i < count; i++)
			{
				stream.Position = 0x38 + i * 0x14;
				sections.Add(new Section(reader));
			}
		}
	}

	public class Section
	{
		public UInt32 type;
		public List<SubSection> subSections = new List<SubSection>();

		public Section(BinaryReader reader)
		{
			type = reader.ReadUInt32();
			// The entry size comes from one flag bit: with bit 0x10000 clear, 0x40000 >> 14 gives
			// 16 bytes; with it set, 0x50000 >> 14 gives 20.
			uint pointerSize = ((reader.ReadUInt32() & 0x10000) | 0x40000) >> 0x0E;
			uint count = reader.ReadUInt32();
			uint first = reader.ReadUInt32();
			for (uint i = 0; i < count; i++)
			{
				reader.BaseStream.Position = first + i * pointerSize;
				subSections.Add(new SubSection(reader, pointerSize, type == (uint)SECTION_TYPE.AIRPORT));
			}
		}
	}

	public class SubSection
	{
		public List<AirportSubSection> subSectionData = new List<AirportSubSection>();

		public SubSection(BinaryReader reader, uint pointerSize, bool airports)
		{
			// Moves to the entry's last 12 bytes (record count, data offset, data size), skipping
			// 4 bytes for 16-byte entries and 8 for 20-byte ones.
			reader.BaseStream.Position += pointerSize - 12;
			uint records = reader.ReadUInt32();
			uint offset = reader.ReadUInt32();
			uint end = offset + reader.ReadUInt32();
			// In other sections the loop never runs, so subSectionData stays empty.
			for (uint i = 0; airports && i < records && offset < end; i++)
			{
				reader.BaseStream.Position = offset;
				ushort recordType = reader.ReadUInt16();
				uint size = reader.ReadUInt32();
				if (recordType == 0x003C || recordType == 0x0056)
					subSectionData.Add(new AirportSubSection(reader, offset));
				offset += size;
			}
		}
	}

	/// <summary>
	/// One airport record: position in degrees, altitude in feet.
	/// </summary>
	public class AirportSubSection
	{
		public string icao = "";
		public int numRunways;
		public double latitude;
		public double longitude;
		public double altitude;

		public AirportSubSection(BinaryReader reader, long start)
		{
			reader.BaseStream.Position = start + 0x06;
			numRunways = reader.ReadByte();
			reader.BaseStream.Position = start + 0x0C;
			// Raw 0 gives -180 and 0x18000000 gives 0; for latitude, raw 0 gives 90 and 0x10000000
			// gives 0.
			longitude = reader.ReadUInt32() * 360.0 / (3 * 0x10000000) - 180;
			latitude = 90 - reader.ReadUInt32() * 180.0 / (2 * 0x10000000);
			altitude = reader.ReadInt32() / 1000.0 * Definitions.MetersInFeet;
			reader.BaseStream.Position = start + 0x28;
			// The ident is base 38, most significant digit first: 0 blank, 2 to 11 the digits,
			// 12 to 37 the letters.
			for (uint ident = reader.ReadUInt32() >> 5; ident > 0; ident /= 38)
			{
				// Trace for 469: 469 % 38 = 13 gives B, then 469 / 38 = 12 gives A, which is
				// prepended to make AB. Digits 0 and 1 add nothing.
				uint digit = ident % 38;
				if (digit >= 12)
					icao = (char)('A' + digit - 12) + icao;
				else if (digit >= 2)
					icao = (char)('0' + digit - 2) + icao;
			}
		}
	}
}
