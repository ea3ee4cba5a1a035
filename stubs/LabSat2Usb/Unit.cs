// Stand-in for one LabSat 2 unit on USB: see Usb.cs.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace LabSat2Usb
{
    public class Unit
    {
        readonly object sync = new object();
        readonly Random samples = new Random();
        readonly Stopwatch clock = new Stopwatch();
        byte[] configuration = { 1, 1, 0, 1, 0, 0, 0, 0 };
        int bytesPerSecond;
        long held;
        long moved;
        bool recording;

        public Unit()
        {
            Plugged = true;
            Powered = true;
        }

        public bool Plugged { get; set; }

        public bool Powered { get; set; }

        public float Attenuation { get; set; }

        public decimal ChannelAAttenuation { get; set; }

        public decimal ChannelBAttenuation { get; set; }

        public decimal DigitalNoise { get; set; }

        public bool ChannelAEnabled { get; set; }

        public bool ChannelBEnabled { get; set; }

        /// <summary>Set by the unit's pause input: no samples move while it is set.</summary>
        public bool Paused { get; set; }

        public byte[] Firmware { get; private set; }

        public long BytesReplayed { get; private set; }

        public int PeakBufferLevel { get; private set; }

        /// <summary>Bytes the unit's sample buffer holds: 2 s at the current rate.</summary>
        int Capacity
        {
            get { return Math.Max(bytesPerSecond * 2, 1); }
        }

        /// <summary>How full the unit's sample buffer is, in percent.</summary>
        public int BufferLevel
        {
            get { return (int)Math.Min(100, Held * 100 / Capacity); }
        }

        long Held
        {
            get
            {
                lock (sync)
                {
                    Advance();
                    return held;
                }
            }
        }

        public byte[] ReadConfiguration()
        {
            CheckReachable();
            return (byte[])configuration.Clone();
        }

        public void WriteConfiguration(byte[] memory)
        {
            CheckReachable();
            configuration = (byte[])memory.Clone();
        }

        public void Upgrade(byte[] image)
        {
            CheckReachable();
            if (image == null || image.Length == 0)
            {
                throw new InvalidDataException("The firmware image is empty");
            }

            Firmware = image;
        }

        /// <summary>Starts taking (replay) or giving (record) samples at the given byte rate.</summary>
        public void Begin(bool record, int rate)
        {
            CheckReachable();
            lock (sync)
            {
                recording = record;
                bytesPerSecond = rate;
                held = 0;
                moved = 0;
                PeakBufferLevel = 0;
                clock.Restart();
            }
        }

        /// <summary>Hands replayed samples to the unit, waiting while its buffer is full.</summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            while (true)
            {
                CheckReachable();
                lock (sync)
                {
                    Advance();
                    if (held == 0 || held + count <= Capacity)
                    {
                        held += count;
                        BytesReplayed += count;
                        Peak();
                        return;
                    }
                }

                Thread.Sleep(1);
            }
        }

        /// <summary>Waits until the unit has played out every sample it holds.</summary>
        public void Drain()
        {
            while (Held > 0)
            {
                CheckReachable();
                Thread.Sleep(1);
            }
        }

        /// <summary>Takes the samples the unit has recorded so far, waiting for at least one.</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            while (true)
            {
                CheckReachable();
                lock (sync)
                {
                    Advance();
                    if (held > 0)
                    {
                        var n = (int)Math.Min(count, held);
                        var data = new byte[n];
                        // Recorded samples are random bytes here, where a LabSat would give the
                        // signal it captured.
                        samples.NextBytes(data);
                        Array.Copy(data, 0, buffer, offset, n);
                        held -= n;
                        return n;
                    }
                }

                Thread.Sleep(1);
            }
        }

        /// <summary>Moves the samples that the elapsed time accounts for.</summary>
        void Advance()
        {
            var due = (long)(clock.Elapsed.TotalSeconds * bytesPerSecond);
            var step = due - moved;
            moved = due;
            if (Paused)
            {
                return;
            }

            held = recording ? Math.Min(Capacity, held + step) : Math.Max(0, held - step);
            Peak();
        }

        void Peak()
        {
            PeakBufferLevel = (int)Math.Max(PeakBufferLevel, Math.Min(100, held * 100 / Capacity));
        }

        void CheckReachable()
        {
            if (!Plugged || !Powered)
            {
                throw new IOException("The LabSat cannot be reached");
            }
        }
    }
}
