/*
 * Turns a raw source file into a LabSat scenario with a generated header, expanding each source
 * byte into a two-byte word that combines table-mapped signal bits with noise bits from GetNoise.
 * Convert streams the input one byte at a time, writing either a single .ls2 file for LabSat2 or a
 * folder of numbered .LS3 files for LabSat3, each started with the header from CreateHeader.
 * GetNoise advances the shared shift register and scrambleCount on every call, so each word's
 * noise depends on how many words came before it across all output files. Progress and
 * cancellation go through the optional BackgroundWorker.
 */
using System;
using System.ComponentModel;
using System.IO;
using Melmevo.LabSat;
using Melmevo.LabSat.Implementation;
using Melmevo.LabSatScenarioConverter.ViewModels;

namespace Melmevo.LabSatScenarioConverter.Models
{
    /// <summary>
    /// Converter to convert a .bin file to either an .ls2 or .ls3 directory of files, with scrambling if required.
    /// </summary>
    public class IfToIqConverter : ConverterBase
    {
        const ushort INoise = 0x0404;
        const ushort INoiseBits = 0x4444;
        const ushort LoBits = 0x1818;
        const ushort NoiseBits = 0x6666;
        const ushort QNoise = 0x2020;
        const ushort QNoiseBits = 0x2222;
        /// <summary>
        /// SigBits and NoiseBits are complementary masks: 0x9999 | 0x6666 = 0xFFFF and 0x9999 &amp;
        /// 0x6666 = 0, so signal and noise never overlap in an output word.
        /// </summary>
        const ushort SigBits = 0x9999;
        /// <summary>
        /// Size at which a LabSat3 output file is closed and the next numbered file is started; it
        /// equals 2^31 bytes, header included.
        /// </summary>
        const long TwoGigabytes = 2147483648L;

        /// <summary>
        /// Has 256 entries, indexed directly by a source byte value, giving one 16-bit word per
        /// byte.
        /// </summary>
        static readonly ushort[] BitReverseTable =
        {
            0x0000, 0xC000, 0x3000, 0xF000, 0x0C00, 0xCC00, 0x3C00, 0xFC00,
            0x0300, 0xC300, 0x3300, 0xF300, 0x0F00, 0xCF00, 0x3F00, 0xFF00,
            0x00C0, 0xC0C0, 0x30C0, 0xF0C0, 0x0CC0, 0xCCC0, 0x3CC0, 0xFCC0,
            0x03C0, 0xC3C0, 0x33C0, 0xF3C0, 0x0FC0, 0xCFC0, 0x3FC0, 0xFFC0,
            0x0030, 0xC030, 0x3030, 0xF030, 0x0C30, 0xCC30, 0x3C30, 0xFC30,
            0x0330, 0xC330, 0x3330, 0xF330, 0x0F30, 0xCF30, 0x3F30, 0xFF30,
            0x00F0, 0xC0F0, 0x30F0, 0xF0F0, 0x0CF0, 0xCCF0, 0x3CF0, 0xFCF0,
            0x03F0, 0xC3F0, 0x33F0, 0xF3F0, 0x0FF0, 0xCFF0, 0x3FF0, 0xFFF0,
            0x000C, 0xC00C, 0x300C, 0xF00C, 0x0C0C, 0xCC0C, 0x3C0C, 0xFC0C,
            0x030C, 0xC30C, 0x330C, 0xF30C, 0x0F0C, 0xCF0C, 0x3F0C, 0xFF0C,
            0x00CC, 0xC0CC, 0x30CC, 0xF0CC, 0x0CCC, 0xCCCC, 0x3CCC, 0xFCCC,
            0x03CC, 0xC3CC, 0x33CC, 0xF3CC, 0x0FCC, 0xCFCC, 0x3FCC, 0xFFCC,
            0x003C, 0xC03C, 0x303C, 0xF03C, 0x0C3C, 0xCC3C, 0x3C3C, 0xFC3C,
            0x033C, 0xC33C, 0x333C, 0xF33C, 0x0F3C, 0xCF3C, 0x3F3C, 0xFF3C,
            0x00FC, 0xC0FC, 0x30FC, 0xF0FC, 0x0CFC, 0xCCFC, 0x3CFC, 0xFCFC,
            0x03FC, 0xC3FC, 0x33FC, 0xF3FC, 0x0FFC, 0xCFFC, 0x3FFC, 0xFFFC,
            0x0003, 0xC003, 0x3003, 0xF003, 0x0C03, 0xCC03, 0x3C03, 0xFC03,
            0x0303, 0xC303, 0x3303, 0xF303, 0x0F03, 0xCF03, 0x3F03, 0xFF03,
            0x00C3, 0xC0C3, 0x30C3, 0xF0C3, 0x0CC3, 0xCCC3, 0x3CC3, 0xFCC3,
            0x03C3, 0xC3C3, 0x33C3, 0xF3C3, 0x0FC3, 0xCFC3, 0x3FC3, 0xFFC3,
            0x0033, 0xC033, 0x3033, 0xF033, 0x0C33, 0xCC33, 0x3C33, 0xFC33,
            0x0333, 0xC333, 0x3333, 0xF333, 0x0F33, 0xCF33, 0x3F33, 0xFF33,
            0x00F3, 0xC0F3, 0x30F3, 0xF0F3, 0x0CF3, 0xCCF3, 0x3CF3, 0xFCF3,
            0x03F3, 0xC3F3, 0x33F3, 0xF3F3, 0x0FF3, 0xCFF3, 0x3FF3, 0xFFF3,
            0x000F, 0xC00F, 0x300F, 0xF00F, 0x0C0F, 0xCC0F, 0x3C0F, 0xFC0F,
            0x030F, 0xC30F, 0x330F, 0xF30F, 0x0F0F, 0xCF0F, 0x3F0F, 0xFF0F,
            0x00CF, 0xC0CF, 0x30CF, 0xF0CF, 0x0CCF, 0xCCCF, 0x3CCF, 0xFCCF,
            0x03CF, 0xC3CF, 0x33CF, 0xF3CF, 0x0FCF, 0xCFCF, 0x3FCF, 0xFFCF,
            0x003F, 0xC03F, 0x303F, 0xF03F, 0x0C3F, 0xCC3F, 0x3C3F, 0xFC3F,
            0x033F, 0xC33F, 0x333F, 0xF33F, 0x0F3F, 0xCF3F, 0x3F3F, 0xFF3F,
            0x00FF, 0xC0FF, 0x30FF, 0xF0FF, 0x0CFF, 0xCCFF, 0x3CFF, 0xFCFF,
            0x03FF, 0xC3FF, 0x33FF, 0xF3FF, 0x0FFF, 0xCFFF, 0x3FFF, 0xFFFF
        };

        /// <summary>
        /// Set to 1 in the constructor and never changed, so GetNoise always takes its scrambling
        /// branch.
        /// </summary>
        readonly int scrambleFactor;
        readonly LinearShift shiftRegister;
        uint scrambleCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="IfToIqConverter"/> class.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="destinationType">The LabSat scenario destination type.</param>
        /// <param name="destinationPath">The destination path.</param>
        /// <param name="backgroundWorker">The background worker.</param>
        /// <param name="doWorkEventArgs">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
        public IfToIqConverter(string sourcePath, ScenarioType destinationType, string destinationPath, BackgroundWorker backgroundWorker, DoWorkEventArgs doWorkEventArgs)
            : base(sourcePath, destinationType, destinationPath, backgroundWorker, doWorkEventArgs)
        {
            scrambleCount = 0;
            scrambleFactor = 1;
            // The register is created once per converter, so its sequence continues across all
            // output files of one Convert call.
            shiftRegister = new LinearShift(0x481);
        }

        /// <summary>
        /// Converts the stored source to a LabSat scenario format.
        /// </summary>
        public override void Convert()
        {
            var fileInfo = new FileInfo(SourcePath);
            long totalLength = fileInfo.Length;
            int previousPercent = 0;

            using (var input = new FileStream(SourcePath, FileMode.Open, FileAccess.Read))
            {
                int fileCounter = 0;
                while (true)
                {
                    string destinationFile;
                    var sourceFilenameWithoutExtension = Path.GetFileNameWithoutExtension(SourcePath);

                    if (DestinationType == ScenarioType.LabSat2)
                        destinationFile = Path.Combine(DestinationPath, string.Format("{0}.ls2", sourceFilenameWithoutExtension));
                    else
                    {
                        // fileCounter is incremented after use, so files come out as
                        // name_0000.LS3, name_0001.LS3 and so on, inside a subfolder named after
                        // the source file.
                        destinationFile = Path.Combine(DestinationPath, sourceFilenameWithoutExtension ?? string.Empty, string.Format("{0}_{1:0000}.LS3", sourceFilenameWithoutExtension, fileCounter++));
                        if (!Directory.Exists(Path.Combine(DestinationPath, sourceFilenameWithoutExtension ?? string.Empty)))
                            Directory.CreateDirectory(Path.Combine(DestinationPath, sourceFilenameWithoutExtension ?? string.Empty));
                    }
                    byte[] header = CreateHeader();

                    using (var destination = new FileStream(destinationFile, FileMode.Create, FileAccess.Write))
                    {
                        destination.Write(header, 0, header.Length);

                        long bytesOut = header.Length;

                        do
                        {
                            int nextByte = input.ReadByte();
                            if (nextByte < 0)
                            {
                                // End of input returns from Convert directly; the using blocks
                                // close the current output and the source, so the last file is
                                // usually shorter than the split size.
                                return;
                            }
                            ushort data = BitReverseTable[nextByte & 0xFF];

                            // Example with table entry 0x0000: 0x0000 ^ 0x1818 = 0x1818, and
                            // 0x1818 & 0x9999 = 0x1818; the noise bits are then ORed into the free
                            // positions.
                            data = (ushort)(((data ^ LoBits) & SigBits) | GetNoise());
                            // The low byte is written first, so each word lands little-endian and
                            // bytesOut grows by two per source byte.
                            destination.WriteByte((byte)(data & 0xFF));
                            destination.WriteByte((byte)((data & 0xFF00) >> 8));

                            bytesOut += 2;

                            if (BackgroundWorker != null)
                            {
                                if (BackgroundWorker.CancellationPending)
                                {
                                    // Cancel is flagged on the worker's event args, and the partly
                                    // written file is left in place when the streams close.
                                    DoWorkEventArgs.Cancel = true;
                                    return;
                                }

                                // bytesOut counts output bytes, header included, against the
                                // source length. For example, a 1,000-byte source with a 100-byte
                                // header gives bytesOut 500 after 200 source bytes, and (int)(25.0
                                // - 1) = 24.
                                int percent = (int)(50.0 * bytesOut / totalLength - 1);//  progress to 50% while converting
                                // Reporting only when the integer percent rises limits
                                // ReportProgress to about one call per percent instead of one per
                                // byte.
                                if (percent > previousPercent)
                                {
                                    previousPercent = percent;
                                    BackgroundWorker.ReportProgress(percent);
                                }
                            }
                        } while (DestinationType != ScenarioType.LabSat3 || bytesOut < TwoGigabytes); // LS2 is a single file, LS3 files are split at 2Gb

                        input.Seek(header.Length / 2, SeekOrigin.Current);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the header.
        /// </summary>
        /// <returns>The header.</returns>
        byte[] CreateHeader()
        {
            var userConfiguration = new UserConfiguration
                                    {
                                        ChannelMode = ChannelMode.RfBoth, 
                                        ChannelABand = ChannelBand.Gps, 
                                        ChannelBBand = ChannelBand.Glonass, 
                                        ReferenceClockOutput = ReferenceClockOutput.One
                                    };
            // The CRC is recomputed after all fields are set and before Memory is copied into the
            // header section.
            userConfiguration.UpdateCrc();

            return new Header
                   {
                       Identifier = new[] { (byte)'L', (byte)'S', (byte)'2' },
                       Version = 1,
                       Sections = new[]
                                  {
                                      new HeaderSection
                                      {
                                          SectionId = 2,
                                          Length = userConfiguration.Memory.Length,
                                          Payload = userConfiguration.Memory
                                      }
                                  }
                   }.ToBytes();
        }

        /// <summary>
        /// Gets the noise.
        /// </summary>
        /// <returns>The noise.</returns>
        ushort GetNoise()
        {
            // The start value 0x2020 | 0x0404 = 0x2424 is returned unchanged only when
            // scrambleFactor is 0.
            ushort result = (QNoise | INoise);

            if (scrambleFactor != 0)
            {
                // With scrambleFactor 1, scrambleCount goes from 0 to 1, the test 1 <= 1 holds,
                // the register shifts twice and the count resets. So the low byte uses a state two
                // shifts newer than the previous word's high byte.
                ++scrambleCount;
                if (scrambleFactor <= scrambleCount)
                {
                    shiftRegister.Shift();
                    shiftRegister.Shift();
                    scrambleCount = 0;
                }

                uint state = shiftRegister.State();
                // State bit 1 flips 0x0044 and bit 0 flips 0x0022 in the low byte. For example,
                // state 3 turns 0x2424 into 0x2424 ^ 0x0044 ^ 0x0022 = 0x2442.
                if ((state & 0x02) > 0)
                {
                    result ^= 0x0044;
                }
                if ((state & 0x01) > 0)
                {
                    result ^= 0x0022;
                }
                
                // The second increment repeats the same test for the high byte; state is re-read
                // only when the register actually shifted.
                ++scrambleCount;
                if (scrambleFactor <= scrambleCount)
                {
                    shiftRegister.Shift();
                    shiftRegister.Shift();
                    scrambleCount = 0;
                    state = shiftRegister.State();
                }

                if ((state & 0x02) > 0)
                {
                    result ^= 0x4400;
                }
                if ((state & 0x01) > 0)
                {
                    result ^= 0x2200;
                }

                // Masking keeps only NoiseBits, so nothing reaches the signal positions; for
                // example, 0x2442 & 0x6666 = 0x2442 is kept whole.
                result &= NoiseBits;
            }
            return result;
        }
    }
}
