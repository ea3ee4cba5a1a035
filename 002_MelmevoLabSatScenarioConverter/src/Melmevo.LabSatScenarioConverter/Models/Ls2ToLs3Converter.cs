/*
 * Moves a LabSat scenario between the single-file .ls2 layout and the split .LS3 layout, choosing
 * the direction from DestinationType. Convert2To3 copies the LS2 header into the start of each new
 * LS3 file after rewriting some of its bytes. Convert3To2 concatenates every .ls3 file beside the
 * source into one .ls2, rewriting the leading bytes of each file it reads. Both stream through one
 * 100 MB buffer, and Convert2To3 uses ReportProgress both to report percent and to notice
 * cancellation.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Melmevo.LabSatScenarioConverter.ViewModels;

namespace Melmevo.LabSatScenarioConverter.Models
{
    /// <summary>
    /// Converter for LS2 and LS3 files.
    /// </summary>
    public class Ls2ToLs3Converter : ConverterBase
    {
        /// <summary>
        /// OneHundredMegabytes is 100 × 1,048,576 bytes and TwentyFourMegabytes is 24 × 1,048,576.
        /// Twenty full buffers plus one 24 MB read make at most 2,122,317,824 bytes per LS3 file,
        /// just under 2^31.
        /// </summary>
        private const int OneHundredMegabytes = 104857600; // 100Mb
        private const int TwentyFourMegabytes = 25165824; // 24Mb

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="destinationType">The LabSat scenario destination type.</param>
        /// <param name="destinationPath">The destination path.</param>
        /// <param name="backgroundWorker">The background worker.</param>
        /// <param name="doWorkEventArgs">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
        public Ls2ToLs3Converter(string sourcePath, ScenarioType destinationType, string destinationPath, BackgroundWorker backgroundWorker, DoWorkEventArgs doWorkEventArgs) 
            : base(sourcePath, destinationType, destinationPath, backgroundWorker, doWorkEventArgs)
        {
        }

        /// <summary>
        /// Converts the stored source to a LabSat format
        /// </summary>
        public override void Convert()
        {
            // Any other DestinationType does nothing.
            if (DestinationType == ScenarioType.LabSat2)
                Convert3To2();
            else if (DestinationType == ScenarioType.LabSat3)
                Convert2To3();
        }

        /// <summary>
        /// Converts a LS2 file into LS3 files
        /// </summary>
        public void Convert2To3()
        {
            var fileInfo = new FileInfo(SourcePath);
            long totalLength = fileInfo.Length;
            long soFar = 0;
            int previousPercent = 0;

            string sourceFilenameWithoutExtension = Path.GetFileNameWithoutExtension(SourcePath);

            using (var ls2File = new FileStream(SourcePath, FileMode.Open, FileAccess.Read))
            {
                ls2File.Seek(12, SeekOrigin.Begin);
                // The header length is a little-endian 32-bit value at offset 12; for example,
                // bytes 00 02 00 00 give 512.
                int headerLength = ls2File.ReadByte() | (ls2File.ReadByte() << 8) | (ls2File.ReadByte() << 16) | (ls2File.ReadByte() << 24);
                byte[] headerBlock = new byte[headerLength];
                ls2File.Seek(0, SeekOrigin.Begin);
                ls2File.Read(headerBlock, 0, headerLength);

                var data = new byte[OneHundredMegabytes];
                //embed header into first block of file, when writing the LS3 file
                ls2File.Seek(0, SeekOrigin.Begin);
                // Only a non-blank DestinationPath is created here; the per-scenario subfolder
                // below is created in either case.
                if (!string.IsNullOrWhiteSpace(DestinationPath) &&
                    !Directory.Exists(DestinationPath))
                {
                    Directory.CreateDirectory(DestinationPath);
                }
                if (!Directory.Exists(Path.Combine(DestinationPath, sourceFilenameWithoutExtension)))
                    Directory.CreateDirectory(Path.Combine(DestinationPath, sourceFilenameWithoutExtension));
                int fileCounter = 0;
                while (true)
                {
                    var destination = Path.Combine(DestinationPath, sourceFilenameWithoutExtension,
                                                   string.Format("{0}_{1:0000}.LS3", sourceFilenameWithoutExtension, fileCounter++));
                    using (var ls3File = new FileStream(destination, FileMode.Create, FileAccess.Write))
                    {
                        // The header is copied from headerBlock on every pass because data reads
                        // overwrite the buffer, so every LS3 file starts with the patched header.
                        Array.Copy(headerBlock, 0, data, 0, headerLength);
                        ConvertHeaderFromLs2ToLs3(data);
                        ls2File.Seek(headerLength, SeekOrigin.Current);

                        // The first read fills the rest of the buffer after the header, so the
                        // returned count includes headerLength.
                        int bytesRead = ls2File.Read(data, headerLength, OneHundredMegabytes - headerLength) + headerLength;
                        if (bytesRead == 0) return;
                        ls3File.Write(data, 0, bytesRead);
                        soFar += bytesRead;
                        previousPercent = ReportProgress(soFar, totalLength, previousPercent);
                        // ReportProgress sets Cancel when the worker requests cancellation, so
                        // this check ends the conversion after the current block is written.
                        if (DoWorkEventArgs != null && DoWorkEventArgs.Cancel) return;
                        if (bytesRead < OneHundredMegabytes - headerLength)
                        {
                            return; //last read
                        }
                        // Nineteen more full buffers follow, giving 20 buffers' worth in total
                        // before the final 24 MB read.
                        for (int i = 0; i < 19; i++)
                        {
                            bytesRead = ls2File.Read(data, 0, OneHundredMegabytes);
                            if (bytesRead == 0) return;
                            ls3File.Write(data, 0, bytesRead);
                            soFar += bytesRead;
                            previousPercent = ReportProgress(soFar, totalLength, previousPercent);
                            if (DoWorkEventArgs != null && DoWorkEventArgs.Cancel) return;
                            if (bytesRead < OneHundredMegabytes)
                            {
                                return; //last read
                            }
                        }
                        // After this read the using block closes the file, and the outer loop
                        // opens the next numbered one.
                        bytesRead = ls2File.Read(data, 0, TwentyFourMegabytes);
                        if (bytesRead == 0) return;
                        ls3File.Write(data, 0, bytesRead);
                        soFar += bytesRead;
                        previousPercent = ReportProgress(soFar, totalLength, previousPercent);
                        if (DoWorkEventArgs != null && DoWorkEventArgs.Cancel) return;
                        if (bytesRead < TwentyFourMegabytes)
                        {
                            return; //last read
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts LS3 files into a single LS2 file
        /// </summary>
        public void Convert3To2()
        {
            var data = new byte[OneHundredMegabytes];
            using (var destFile = new FileStream(
                Path.Combine(DestinationPath, string.Format("{0}.ls2", Path.GetFileNameWithoutExtension(SourcePath))),
                FileMode.Create,
                FileAccess.Write))
            {
                // All .ls3 files in the source's folder are joined in name order; totalLength sums
                // their sizes for the percentage.
                var paths = Directory.EnumerateFiles(Path.GetDirectoryName(SourcePath), "*.ls3").OrderBy(s => s);
                long totalLength = paths.Select(p => new FileInfo(p).Length).Sum();
                long length = 0;
                int previousPercent = 0;
                foreach (string path in paths)
                {
                    using (var sourceFile = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        int bytesRead;
                        bool firstRead = true;
                        while ((bytesRead = sourceFile.Read(data, 0, OneHundredMegabytes)) > 0)
                        {
                            // Only the first buffer read from each file is patched, since every
                            // LS3 file written by Convert2To3 begins with its header.
                            if (firstRead)
                            {
                                ConvertHeaderFromLs3ToLs2(data);
                                firstRead = false;
                            }
                            destFile.Write(data, 0, bytesRead);
                            length += bytesRead;
                            if (BackgroundWorker != null)
                            {
                                if (BackgroundWorker.CancellationPending)
                                {
                                    DoWorkEventArgs.Cancel = true;
                                    return;
                                }

                                // For example, 1,000,000 of 4,000,000 bytes gives (int)(25.0 - 1)
                                // = 24.
                                int percent = (int)(100.0 * length / totalLength - 1);
                                if (percent > previousPercent)
                                {
                                    previousPercent = percent;
                                    BackgroundWorker.ReportProgress(percent);
                                }
                            }
                        }
                    }
                }
            }
        }

        void ConvertHeaderFromLs2ToLs3(byte[] header)
        {
            // Example: an LS2 header with byte 24 = 4 and byte 27 = 5 becomes byte 24 = 3, byte 26
            // = 5, byte 27 = 0xFF. Any other byte 24 value leaves bytes 24 to 27 as they are.
            header[10] = 51; //literal '3'
            header[11] = 1;
            if (header[24] == 2 || header[24] == 4)
            {
                if (header[24] == 2) header[24] = 1;
                else header[24] = 3;
                
                header[26] = header[27]; //allow scrambling
                header[27] = 0xFF;
            }
        }

        void ConvertHeaderFromLs3ToLs2(byte[] header)
        {
            header[10] = 50; //literal '2'
            header[11] = 2;
            if (header[24] == 1 || header[24] == 3)
            {
                // The switch back happens only when byte 26 is non-zero. The example above returns
                // to byte 24 = 4, byte 27 = 5, byte 26 = 0, while a header with byte 26 = 0 keeps
                // its byte 24 value.
                if (header[26] > 0)
                {
                    if (header[24] == 1) header[24] = 2;
                    else header[24] = 4;

                    header[27] = header[26]; //allow scrambling
                    header[26] = 0;
                }
            }
        }

        /// <summary>
        /// Reports the progress to the UI thread
        /// </summary>
        /// <param name="progress">The amount of conversion complete.</param>
        /// <param name="totalLength">The amount of data to convert.</param>
        /// <param name="percentage">The previously reported percentage.</param>
        /// <returns>The current percentage complete, or 0 if there is no worker or the conversion was cancelled.</returns>
        int ReportProgress(long progress, long totalLength, int percentage)
        {
            if (BackgroundWorker != null)
            {
                if (BackgroundWorker.CancellationPending)
                {
                    DoWorkEventArgs.Cancel = true;
                    return 0;
                }

                // The computed percent is returned even when it was not reported, so callers store
                // it as the new previous value.
                int percent = (int)(100.0 * progress / totalLength - 1);
                if (percent > percentage)
                {
                    BackgroundWorker.ReportProgress(percent);
                }
                return percent;
            }
            return 0;
        }
    }
}
