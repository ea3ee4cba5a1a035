using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Melmevo.LabSat.Implementation
{
    /// <summary>
    /// A LabSat 2 scenario file: an existing one to replay, or a new one to record into.
    /// </summary>
    public class LabSat2Scenario : ILabSat2Scenario
    {
        internal const int UserConfigurationSection = 2;
        internal const int DescriptionSection = 3;
        readonly ILabSat2 labSat;
        readonly string path;
        string description;
        int headerLength;
        long size;
        long currentBytes;
        FileStream stream;

        public LabSat2Scenario(ILabSat2 labSat, string path)
        {
            this.labSat = labSat;
            this.path = path;
            Refresh();
        }

        public UserConfiguration RecorderUserConfiguration { get; private set; }

        public ChannelMode ChannelMode
        {
            get { return RecorderUserConfiguration.ChannelMode; }
        }

        public ChannelMode[] ChannelModeOptions
        {
            get { return new[] { ChannelMode }; }
        }

        public string Description
        {
            get
            {
                return description;
            }

            set
            {
                if (size > headerLength)
                {
                    throw new InvalidOperationException("The scenario already holds data");
                }

                description = value;
            }
        }

        public long Length
        {
            get { return (size - headerLength) / BytesPerSecond(ChannelMode); }
        }

        public long Size
        {
            get { return size; }
        }

        public long CurrentBytes
        {
            get { return Interlocked.Read(ref currentBytes); }
            internal set { Interlocked.Exchange(ref currentBytes, value); }
        }

        public long CurrentSeconds
        {
            get { return CurrentBytes / BytesPerSecond(ChannelMode); }
            set { CurrentBytes = value * BytesPerSecond(ChannelMode); }
        }

        /// <summary>
        /// Bytes of sample data a second: 16.368 MHz sampling, two samples a byte for the modes stored
        /// 2 bytes at a time, one for the others.
        /// </summary>
        internal static int BytesPerSecond(ChannelMode channelMode)
        {
            return channelMode == ChannelMode.RfBoth || channelMode == ChannelMode.RfIBuffer ? 8184000 : 16368000;
        }

        public void Close()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }

        /// <summary>
        /// Reads the header and size of the file again; a file that does not exist yet takes the LabSat's configuration.
        /// </summary>
        public void Refresh()
        {
            if (!File.Exists(path))
            {
                RecorderUserConfiguration = labSat == null || labSat.UserConfiguration == null
                    ? new UserConfiguration()
                    : new UserConfiguration((byte[])labSat.UserConfiguration.Memory.Clone());
                headerLength = 0;
                size = 0;
                return;
            }

            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var header = Header.Read(file);
                RecorderUserConfiguration = new UserConfiguration(header.Sections.First(s => s.SectionId == UserConfigurationSection).Payload);
                var text = header.Sections.FirstOrDefault(s => s.SectionId == DescriptionSection);
                description = text == null ? null : Encoding.UTF8.GetString(text.Payload).TrimEnd('\0');
                headerLength = header.TotalLength;
                size = file.Length;
            }
        }

        /// <summary>
        /// Opens the file for replay, at the current position.
        /// </summary>
        internal Stream OpenForReplay()
        {
            Close();
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            stream.Seek(headerLength + CurrentBytes, SeekOrigin.Begin);
            return stream;
        }

        /// <summary>
        /// Creates the file for recording and writes its header: the unit's configuration and the description.
        /// </summary>
        internal Stream OpenForRecord(UserConfiguration configuration)
        {
            Close();
            RecorderUserConfiguration = new UserConfiguration((byte[])configuration.Memory.Clone());
            var sections = new[]
            {
                new HeaderSection { SectionId = UserConfigurationSection, Length = configuration.Memory.Length, Payload = RecorderUserConfiguration.Memory }
            };
            if (!string.IsNullOrEmpty(description))
            {
                var text = Encoding.UTF8.GetBytes(description);
                Array.Resize(ref text, (text.Length + 3) / 4 * 4);
                sections = sections.Concat(new[] { new HeaderSection { SectionId = DescriptionSection, Length = text.Length, Payload = text } }).ToArray();
            }

            var header = new Header { Identifier = new[] { (byte)'L', (byte)'S', (byte)'2' }, Version = 2, Sections = sections }.ToBytes();
            stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            stream.Write(header, 0, header.Length);
            headerLength = header.Length;
            size = headerLength;
            CurrentBytes = 0;
            return stream;
        }

        /// <summary>
        /// Moves the position on by the bytes replayed from it, unless it has been moved elsewhere meanwhile.
        /// </summary>
        internal bool Advance(long from, int count)
        {
            return Interlocked.CompareExchange(ref currentBytes, from + count, from) == from;
        }

        /// <summary>
        /// Counts sample data written by the recorder.
        /// </summary>
        internal void Recorded(int count)
        {
            CurrentBytes += count;
            size += count;
        }
    }
}
