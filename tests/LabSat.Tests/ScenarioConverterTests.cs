/*
 * Checks conversion between raw .bin samples, LabSat 2 .ls2 files and LabSat 3 .ls3 files by
 * running it end to end and reading the output bytes. Convert drives ShellViewModel quietly into a
 * fresh destination folder on each call, so each conversion's output can be examined on its own.
 * WriteBin and WriteLs2 write the inputs, and Samples gives the same bytes on every run from a
 * fixed Random seed. The tests cover the header fields written, round trips that must give the
 * samples back, cancellation, and inputs that must produce no output.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Melmevo.LabSat;
using Melmevo.LabSat.Implementation;
using Melmevo.LabSatScenarioConverter.Models;
using Melmevo.LabSatScenarioConverter.ViewModels;
using Xunit;

namespace LabSat.Tests
{
    public class ScenarioConverterTests : IDisposable
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// With no destination given, a new uniquely named subfolder is made, so files from earlier
        /// conversions in the same test are never counted.
        /// </summary>
        string Convert(string source, ScenarioType destinationType, string destination = null)
        {
            destination = destination ?? Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString("N"))).FullName;
            new ShellViewModel { Quiet = true, SourcePath = source, DestinationPath = destination, DestinationType = destinationType }.Convert(true);
            return destination;
        }

        string WriteBin(byte[] samples)
        {
            var path = Path.Combine(folder, "scenario.bin");
            File.WriteAllBytes(path, samples);
            return path;
        }

        string WriteLs2(ChannelMode mode, ChannelBand bandA, ChannelBand bandB, byte[] samples)
        {
            var configuration = new UserConfiguration { ChannelMode = mode, ChannelABand = bandA, ChannelBBand = bandB, ReferenceClockOutput = ReferenceClockOutput.One };
            // UpdateCrc follows the last field change, so the CRC covers the final settings before
            // Memory is copied into the header section.
            configuration.UpdateCrc();
            var header = new Header
            {
                Identifier = new[] { (byte)'L', (byte)'S', (byte)'2' },
                Version = 2,
                Sections = new[] { new HeaderSection { SectionId = 2, Length = configuration.Memory.Length, Payload = configuration.Memory } }
            }.ToBytes();
            var path = Path.Combine(folder, "recorded.ls2");
            File.WriteAllBytes(path, header.Concat(samples).ToArray());
            return path;
        }

        static byte[] Samples(int count)
        {
            var samples = new byte[count];
            new Random(7).NextBytes(samples);
            return samples;
        }

        /// <summary>
        /// The LS3 case writes into a subfolder named after the source, with a _0000 file. Each
        /// case then renames the output to the other letter case, so the conversion back must match
        /// the extension regardless of case.
        /// </summary>
        [Theory]
        [InlineData(ScenarioType.LabSat2, "scenario.ls2", "scenario.ls2")]
        [InlineData(ScenarioType.LabSat2, "scenario.ls2", "scenario.LS2")]
        [InlineData(ScenarioType.LabSat3, "scenario/scenario_0000.LS3", "scenario/scenario_0000.ls3")]
        public void BinToIqAndBackGivesTheSamplesBack(ScenarioType type, string file, string sourceFile)
        {
            var samples = Samples(4096);
            var destination = Convert(WriteBin(samples), type);
            var iq = Path.Combine(destination, file);
            var output = File.ReadAllBytes(iq);
            // The header carries LS2 at offset 8, the Int32 32 at offset 12, and from offset 24
            // the mode, reference clock and bands (Gps on A, Glonass on B for raw input). The same
            // holds for both destination types.
            Assert.Equal("LS2", new string(output.Skip(8).Take(3).Select(b => (char)b).ToArray()));
            Assert.Equal(32, BitConverter.ToInt32(output, 12));
            Assert.Equal(new byte[] { (byte)ChannelMode.RfBoth, (byte)ReferenceClockOutput.One, (byte)ChannelBand.Gps, (byte)ChannelBand.Glonass }, output.Skip(24).Take(4));
            var source = Path.Combine(destination, sourceFile);
            File.Move(iq, source);

            var bin = File.ReadAllBytes(Path.Combine(Convert(source, ScenarioType.LabSat1), Path.GetFileNameWithoutExtension(source) + ".bin"));

            // The 32-byte header is read as 16 samples ahead of the data.
            Assert.Equal(16 + samples.Length, bin.Length);
            Assert.Equal(samples, bin.Skip(16));
        }

        [Fact]
        public void CancelledLs2ToLs3StopsAfterTheBlockInHand()
        {
            // Cancellation is requested before Convert starts. The output still holds 104857600
            // bytes, as many as the input samples, so the block already in hand is written out
            // before e.Cancel is set.
            var ls2 = WriteLs2(ChannelMode.RfBoth, ChannelBand.Gps, ChannelBand.Glonass, new byte[104857600]);
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            worker.CancelAsync();
            var e = new DoWorkEventArgs(null);

            new Ls2ToLs3Converter(ls2, ScenarioType.LabSat3, folder, worker, e).Convert();

            Assert.True(e.Cancel);
            Assert.Equal(104857600, new FileInfo(Path.Combine(folder, "recorded", "recorded_0000.LS3")).Length);
        }

        /// <summary>
        /// Each case is expected to leave the destination without files. Going by the RfIBuffer
        /// case of Ls2ToLs3AndBackKeepsTheSamples, RfIBuffer carries channel B's band, so Gps on
        /// channel A does not help there.
        /// </summary>
        [Theory]
        [InlineData(ChannelMode.RfBoth, ChannelBand.Glonass, ChannelBand.Glonass)]
        [InlineData(ChannelMode.RfIBuffer, ChannelBand.Gps, ChannelBand.Glonass)]
        [InlineData(ChannelMode.RfBalanced, ChannelBand.Glonass, ChannelBand.Gps)]
        public void ScenarioWithNoGpsChannelIsNotConverted(ChannelMode mode, ChannelBand bandA, ChannelBand bandB)
        {
            var destination = Convert(WriteLs2(mode, bandA, bandB, Samples(64)), ScenarioType.LabSat1);

            Assert.Empty(Directory.GetFiles(destination));
        }

        [Fact]
        public void PairWithNoConverterWritesNothing()
        {
            // Bin to LabSat1 has no converter, so nothing may appear in the destination, not even
            // a folder.
            var destination = Convert(WriteBin(Samples(16)), ScenarioType.LabSat1);

            Assert.Empty(Directory.EnumerateFileSystemEntries(destination));
        }

        /// <summary>
        /// In the second case, RfIBuffer with Gps on A and Glonass on B becomes RfBoth with Glonass
        /// on A and NotValid on B in LS3. The trip back still restores the original four
        /// configuration bytes.
        /// </summary>
        [Theory]
        [InlineData(ChannelMode.RfBoth, ChannelBand.Gps, ChannelBand.Glonass, ChannelMode.RfBoth, ChannelBand.Gps, ChannelBand.Glonass)]
        [InlineData(ChannelMode.RfIBuffer, ChannelBand.Gps, ChannelBand.Glonass, ChannelMode.RfBoth, ChannelBand.Glonass, ChannelBand.NotValid)]
        public void Ls2ToLs3AndBackKeepsTheSamples(ChannelMode mode, ChannelBand bandA, ChannelBand bandB, ChannelMode ls3Mode, ChannelBand ls3BandA, ChannelBand ls3BandB)
        {
            var samples = Samples(1000);
            var ls2 = WriteLs2(mode, bandA, bandB, samples);

            var ls3Folder = Path.Combine(Convert(ls2, ScenarioType.LabSat3), "recorded");
            var ls3 = Path.Combine(ls3Folder, "recorded_0000.ls3");
            File.Move(Path.Combine(ls3Folder, "recorded_0000.LS3"), ls3);
            var ls3Bytes = File.ReadAllBytes(ls3);
            // Byte 10 holds the format digit: '3' here and '2' after the trip back. Byte 25, the
            // reference clock, is left unchecked in the LS3 header.
            Assert.Equal((byte)'3', ls3Bytes[10]);
            Assert.Equal(new[] { (byte)ls3Mode, (byte)ls3BandA, (byte)ls3BandB }, new[] { ls3Bytes[24], ls3Bytes[26], ls3Bytes[27] });

            var back = File.ReadAllBytes(Path.Combine(Convert(ls3, ScenarioType.LabSat2), "recorded_0000.ls2"));

            var original = File.ReadAllBytes(ls2);
            Assert.Equal((byte)'2', back[10]);
            Assert.Equal(original.Skip(24).Take(4), back.Skip(24).Take(4));
            // The samples must follow the 32-byte LS2 header unchanged.
            Assert.Equal(samples, back.Skip(32));
        }
    }
}
