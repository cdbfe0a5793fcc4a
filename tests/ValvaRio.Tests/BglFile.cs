/*
 * Builds the record bytes in memory first, one record of type 0x0003 and then one 44-byte record
 * per airport, so their total length is known. It then writes the header, two section entries, two
 * subsection entries, the records and four closing bytes, with every offset worked out from fixed
 * sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValvaRio.Tests
{
    /// <summary>
    /// Writes small BGL files: one airport section with one subsection of airport records, plus
    /// a section of another type and a record of another type that the reader must skip.
    /// </summary>
    public static class BglFile
    {
        public class Airport { public string Icao; public double Lat, Lon, AltMetres; public byte Runways; public ushort Type = 0x0056; }

        /// <summary>
        /// Reads the code as base 38, with digits giving 2 to 11 and capitals 12 to 37, then shifts
        /// left by 5: "Y9" gives (36 × 38 + 11) &lt;&lt; 5 = 44128.
        /// </summary>
        public static uint Ident(string icao)
        {
            uint value = 0;
            foreach (char c in icao)
                value = value * 38 + (uint)(char.IsDigit(c) ? c - '0' + 2 : c - 'A' + 12);
            return value << 5;
        }

        public static void Write(string file, params Airport[] airports)
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write((ushort)0x0003); w.Write(10u); w.Write(0u); // a record of another type
            foreach (Airport a in airports)
            {
                // The size 0x2C is 44, the number of bytes written here per airport; the 0x0003
                // record's size of 10 likewise counts its own type and size fields.
                w.Write(a.Type); w.Write(0x2Cu); w.Write(a.Runways); w.Write(new byte[5]);
                // Longitude maps −180..180 onto 0..3·2^28 and latitude 90..−90 onto 0..2·2^28;
                // −179.5° gives 0.5 × 3 × 2^28 / 360 ≈ 1118481.
                w.Write((uint)((a.Lon + 180) * 3 * 0x10000000 / 360));
                w.Write((uint)((90 - a.Lat) * 2 * 0x10000000 / 180));
                // Signed millimetres, so −3 m is written as −3000.
                w.Write((int)(a.AltMetres * 1000));
                w.Write(new byte[0x10]);
                w.Write(Ident(a.Icao));
            }
            byte[] records = data.ToArray();
            // The header takes 0x38 bytes and each section entry 20, so subsection entries start
            // at 96 and records at 96 + 16 + 20 = 132.
            uint pointers = 0x38 + 2 * 0x14, recordsAt = pointers + 16 + 20;
            var file_ = new BinaryWriter(File.Create(file));
            file_.Write(0x19920201u); file_.Write(0x38u); file_.Write(0L); file_.Write(0x08051803u); file_.Write(2u); file_.Write(new byte[32]);
            file_.Write(0x65u); file_.Write(0x10000u); file_.Write(1u); file_.Write(pointers + 16); file_.Write(20u);
            file_.Write(0x03u); file_.Write(0u); file_.Write(1u); file_.Write(pointers); file_.Write(16u);
            file_.Write(1u); file_.Write((uint)airports.Length + 1); file_.Write(recordsAt); file_.Write((uint)records.Length);
            file_.Write(1L); file_.Write(1u); file_.Write(recordsAt + (uint)records.Length); file_.Write(4u);
            file_.Write(records);
            file_.Write(0u);
            file_.Close();
        }
    }
}
