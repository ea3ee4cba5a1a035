/*
 * Reduces a LabSat2 or LabSat3 recording to a .bin file holding one byte per 16-bit sample word,
 * reading the channel setup from the first file to find which channel has the GPS band. GetPaths
 * picks either the single .ls2 file or every .ls3 file beside the source, GetTotalLength sums
 * their sizes for progress, and Convert reads them in order into one output stream. Each word is
 * built from two or four source bytes depending on the channel mode. Eight fixed bits of each word
 * become the output byte: the same positions IfToIqConverter keeps with SigBits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Melmevo.LabSat;
using Melmevo.LabSat.Implementation;
using Melmevo.LabSatScenarioConverter.ViewModels;

namespace Melmevo.LabSatScenarioConverter.Models
{
    /// <summary>
    /// Converter to convert an LS2/LS3 scenario to a binary file.
    /// </summary>
    public class IqToIfConverter : ConverterBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IqToIfConverter"/> class.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="destinationType">The LabSat scenario destination type.</param>
        /// <param name="destinationPath">The destination path.</param>
        /// <param name="backgroundWorker">The background worker.</param>
        /// <param name="doWorkEventArgs">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
        public IqToIfConverter(string sourcePath, ScenarioType destinationType, string destinationPath, BackgroundWorker backgroundWorker, DoWorkEventArgs doWorkEventArgs) 
            : base(sourcePath, destinationType, destinationPath, backgroundWorker, doWorkEventArgs)
        {
        }

        /// <summary>
        /// Converts the stored source to a LabSat format.
        /// </summary>
        public override void Convert()
        {
            var paths = GetPaths();
            long totalLength = GetTotalLength(paths);
            long bytesOut = 0;
            int previousPercent = 0;

            // The scenario is opened only to read its configuration and is closed before the raw
            // byte reads start.
            var scenario = new LabSat2Scenario(null, paths.First());
            var channelMode = scenario.ChannelMode;
            var channelABand = scenario.RecorderUserConfiguration.ChannelABand;
            var channelBBand = scenario.RecorderUserConfiguration.ChannelBBand;
            char gpsChannelID = '\0';

            // Channel A wins when both bands are GPS.
            if (channelABand == ChannelBand.Gps)
            {
                gpsChannelID = 'A';
            }
            else if (channelBBand == ChannelBand.Gps)
            {
                gpsChannelID = 'B';
            }

            if (gpsChannelID == '\0')
            {
                throw new InvalidOperationException("Cannot convert scenario not containing a GPS channel");
            }

            // Both mode checks run before the output file is created, so a rejected scenario
            // leaves no .bin behind.
            if (gpsChannelID == 'A')
            {
                if (channelMode == ChannelMode.RfIBuffer || channelMode == ChannelMode.RfIQBuffer)
                    throw new InvalidOperationException("Cannot convert scenario not containing a GPS channel");
            }

            if (gpsChannelID == 'B')
            {
                if (channelMode == ChannelMode.RfBoth
                    || channelMode == ChannelMode.RfQBuffer
                    || channelMode == ChannelMode.RfBalanced)
                    throw new InvalidOperationException("Cannot convert scenario not containing a GPS channel");
            }

            scenario.Close();

            var sourceFilenameWithoutExtension = Path.GetFileNameWithoutExtension(SourcePath);
            var destinationFile = Path.Combine(DestinationPath, string.Format("{0}.bin", sourceFilenameWithoutExtension));
            // One output stream spans all source files, so LS3 pieces are joined in the order
            // GetPaths returns.
            using (var destination = new FileStream(destinationFile, FileMode.Create, FileAccess.Write))
            {
                foreach (string sourceFile in paths)
                {
                    bool lastRead = false;
                    using (var source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
                    {
                        do
                        {
                            ushort sampleValue = 0;
                            switch (channelMode)
                            {
                                case ChannelMode.RfBoth:
                                case ChannelMode.RfIBuffer:
                                    {
                                        // In two-byte modes the first byte is the low half of the
                                        // word and the second the high half; for example, bytes
                                        // 0x12 then 0x34 give 0x3412.
                                        int ib = source.ReadByte();
                                        int qb = source.ReadByte();
                                        // A short read at the end drops the incomplete pair. The
                                        // flag is needed because the break here only leaves the
                                        // switch, not the do loop.
                                        if (ib < 0 || qb < 0)
                                        {
                                            lastRead = true;
                                            break;
                                        }

                                        sampleValue = (ushort)(ib & 0xFF);
                                        sampleValue |= (ushort)(qb << 8);
                                        bytesOut += 2;
                                        break;
                                    }
                                case ChannelMode.RfRaw:
                                case ChannelMode.RfQBuffer:
                                case ChannelMode.RfIQBuffer:
                                case ChannelMode.RfBalanced:
                                    {
                                        // Four-byte modes fill the word from eight two-bit fields,
                                        // laid out high to low as qb0, ib0, qb1, ib1, two fields
                                        // per byte.
                                        int ib0 = source.ReadByte();
                                        int qb0 = source.ReadByte();
                                        int ib1 = source.ReadByte();
                                        int qb1 = source.ReadByte();
                                        if (ib0 < 0 || qb0 < 0 || ib1 < 0 || qb1 < 0)
                                        {
                                            lastRead = true;
                                            break;
                                        }
                                        bytesOut += 4;

                                        // RfRaw with GPS on channel B takes the 0x30 and 0x03
                                        // fields of each byte; every other four-byte case takes
                                        // 0xC0 and 0x0C. For example, qb0 = 0xC0 gives 0xC000 in
                                        // the else branch.
                                        if (channelMode == ChannelMode.RfRaw && gpsChannelID == 'B')
                                        {
                                            // samples in order 1,0,3,2
                                            sampleValue = (ushort)
                                                          (((qb0 & 0x30) << 10)
                                                           | ((qb0 & 0x03) << 12)
                                                           | ((ib0 & 0x30) << 6)
                                                           | ((ib0 & 0x03) << 8)
                                                           | ((qb1 & 0x30) << 2)
                                                           | ((qb1 & 0x03) << 4)
                                                           | ((ib1 & 0x30) >> 2)
                                                           | ((ib1 & 0x03) >> 0));
                                        }
                                        else
                                        {
                                            //Reorder the sampleValue bits so data is in correct order.
                                            sampleValue = (ushort)
                                                          (((qb0 & 0xC0) << 8)
                                                           | ((qb0 & 0x0C) << 10)
                                                           | ((ib0 & 0xC0) << 4)
                                                           | ((ib0 & 0x0C) << 6)
                                                           | ((qb1 & 0xC0))
                                                           | ((qb1 & 0x0C) << 2)
                                                           | ((ib1 & 0xC0) >> 4)
                                                           | ((ib1 & 0x0C) >> 2));
                                        }
                                        break;
                                    }
                                default:
                                    // Unsupported modes throw on the first sample, after the .bin
                                    // file has already been opened.
                                    throw new InvalidOperationException(string.Format("{0} is not suitable for conversion to LabSat scenario", channelMode));
                            }

                            // Leaves the do loop and moves on to the next source file; bytesOut
                            // was never advanced for the dropped partial sample.
                            if (lastRead) break;

                            if (BackgroundWorker != null)
                            {
                                if (BackgroundWorker.CancellationPending)
                                {
                                    DoWorkEventArgs.Cancel = true;
                                    return;
                                }

                                // bytesOut counts source bytes consumed and is compared with the
                                // summed size of all input files. For example, 5,000 of 10,000
                                // bytes gives (int)(50.0 - 1) = 49.
                                int percent = (int)(100.0 * bytesOut / totalLength - 1);
                                if (percent > previousPercent)
                                {
                                    previousPercent = percent;
                                    BackgroundWorker.ReportProgress(percent);
                                }
                            }

                            sampleValue ^= 0x1818; // invert I & Q sign
                            // Bits 0, 3, 4, 7, 8, 11, 12 and 15 move to output bits 7 down to 0,
                            // and the other eight are discarded. The XOR above flips only bits 3,
                            // 4, 11 and 12, all of which are kept.
                            byte outputByte = (byte)(
                                ((sampleValue & 0x0001) << 7)
                                | ((sampleValue & 0x0008) << 3)
                                | ((sampleValue & 0x0010) << 1)
                                | ((sampleValue & 0x0080) >> 3)
                                | ((sampleValue & 0x0100) >> 5)
                                | ((sampleValue & 0x0800) >> 9)
                                | ((sampleValue & 0x1000) >> 11)
                                | ((sampleValue & 0x8000) >> 15));
                            destination.WriteByte(outputByte);
                        } while (true);
                    }
                }
            }
        }

        string[] GetPaths()
        {
            // A .ls2 source is a single file; anything else is treated as one part of a LabSat3
            // folder.
            if (SourcePath.EndsWith(".ls2", StringComparison.OrdinalIgnoreCase))
            {
                return new[]{SourcePath};
            }

            var directory = Path.GetDirectoryName(SourcePath);
            if (directory == null)
            {
                // A root path has no directory to scan, so the source alone is used.
                return new[] { SourcePath };
            }

            // Every .ls3 file in the folder is taken, sorted by name so that zero-padded counters
            // such as _0000 and _0001 come out in order; the chosen source file is only one of
            // them.
            return Directory.EnumerateFiles(directory, "*.ls3").OrderBy(n => n).ToArray();
        }

        long GetTotalLength(IEnumerable<string> paths)
        {
            // Opens no streams; the sizes come from file metadata.
            return paths.Select(p => new FileInfo(p).Length).Sum();
        }
    }
}
