using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melmevo.LabSat.Implementation
{
    /// <summary>
    /// The header of a LabSat scenario file: 8 zero bytes, the identifier ("LS2" or "LS3"),
    /// the version, the total header length, then the sections (id, length, payload), little-endian.
    /// </summary>
    public class Header
    {
        const int FixedLength = 16;

        public byte[] Identifier { get; set; }

        public byte Version { get; set; }

        public HeaderSection[] Sections { get; set; }

        public int TotalLength
        {
            get { return FixedLength + Sections.Sum(section => 8 + section.Payload.Length); }
        }

        public byte[] ToBytes()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(new byte[8]);
                writer.Write(Identifier, 0, 3);
                writer.Write(Version);
                writer.Write(TotalLength);
                foreach (var section in Sections)
                {
                    writer.Write(section.SectionId);
                    writer.Write(section.Length);
                    writer.Write(section.Payload);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads a header from the start of the stream, leaving the stream after it.
        /// </summary>
        public static Header Read(Stream stream)
        {
            var reader = new BinaryReader(stream);
            var start = reader.ReadBytes(FixedLength);
            var header = new Header { Identifier = start.Skip(8).Take(3).ToArray(), Version = start[11] };
            var totalLength = System.BitConverter.ToInt32(start, 12);
            var sections = new List<HeaderSection>();
            var position = FixedLength;
            while (position + 8 <= totalLength)
            {
                var section = new HeaderSection { SectionId = reader.ReadInt32(), Length = reader.ReadInt32() };
                position += 8;
                section.Payload = reader.ReadBytes(section.Length);
                position += section.Length;
                sections.Add(section);
            }

            header.Sections = sections.ToArray();
            stream.Seek(totalLength, SeekOrigin.Begin);
            return header;
        }
    }
}
