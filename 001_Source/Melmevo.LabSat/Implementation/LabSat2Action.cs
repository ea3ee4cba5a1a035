/*
 * Runs one replay or recording on a background thread, moving 64 KiB chunks between a
 * LabSat2Scenario file and the USB unit. The control methods only flip volatile flags that the
 * loop polls: Stop ends the loop, and Pause toggles a 10 ms idle sleep. Start first stops and
 * joins any action already registered as the LabSat's CurrentAction, so actions started this way
 * do not drive the unit at the same time. When the loop ends, the file is closed, IsAlive turns
 * false, and Completed is raised on the worker thread unless a newer action superseded this one.
 */
using System;
using System.IO;
using System.Threading;
using LabSat2Usb;

namespace Melmevo.LabSat.Implementation
{
    /// <summary>
    /// A replay to, or a recording from, a LabSat 2 unit, run on a thread of its own.
    /// </summary>
    public class LabSat2Action : ILabSatAction
    {
        const int ChunkSize = 65536;
        readonly LabSat2 labSat;
        readonly Unit unit;
        readonly LabSat2Scenario scenario;
        Thread thread;
        volatile bool stopping;
        /// <summary>
        /// Set only by a newer action's Start. It suppresses Completed, so listeners hear only from
        /// the action that replaced this one.
        /// </summary>
        volatile bool superseded;
        volatile bool paused;
        volatile bool alive;

        public LabSat2Action(LabSat2 labSat, Unit unit, LabSat2Scenario scenario, LabSatMode mode)
        {
            this.labSat = labSat;
            this.unit = unit;
            this.scenario = scenario;
            Mode = mode;
            ChannelMode = scenario.ChannelMode;
            ChannelAEnabled = true;
            ChannelBEnabled = true;
        }

        public event EventHandler Completed;

        public bool IsAlive
        {
            get { return alive; }
        }

        public bool Paused
        {
            get { return paused; }
        }

        public LabSatMode Mode { get; private set; }

        public Exception Exception { get; private set; }

        public bool Error { get; private set; }

        public string ErrorMessage { get; private set; }

        public ChannelMode ChannelMode { get; set; }

        public bool ChannelAEnabled { get; set; }

        public bool ChannelBEnabled { get; set; }

        /// <summary>
        /// Starts the action; one already running on the same LabSat ends without raising Completed.
        /// </summary>
        public void Start()
        {
            var previous = labSat.CurrentAction;
            labSat.CurrentAction = this;
            // The previous action is stopped and joined before this thread starts. Join blocks the
            // caller until the old loop notices its stopping flag and finishes closing its file.
            if (previous != null && previous != this)
            {
                previous.superseded = true;
                previous.stopping = true;
                if (previous.thread != null)
                {
                    previous.thread.Join();
                }
            }

            stopping = false;
            paused = false;
            alive = true;
            thread = new Thread(Run) { IsBackground = true, Name = "LabSat " + Mode };
            thread.Start();
        }

        public void Stop()
        {
            stopping = true;
        }

        /// <summary>
        /// Pauses the action, or resumes it when it is paused.
        /// </summary>
        public void Pause()
        {
            // Each call toggles the flag, so a second call resumes. While it is set, the loop
            // sleeps 10 ms per pass instead of moving data.
            paused = !paused;
        }

        void Run()
        {
            try
            {
                if (Mode == LabSatMode.Replay)
                {
                    Replay();
                }
                else
                {
                    Record();
                }
            }
            catch (IOException ex)
            {
                // IO failures become Error and ErrorMessage, and any other exception is kept whole
                // in Exception. Neither is rethrown, so the worker thread ends quietly and
                // Completed still fires.
                Error = true;
                ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            finally
            {
                scenario.Close();
            }

            alive = false;
            var completed = Completed;
            if (!superseded && completed != null)
            {
                completed(this, EventArgs.Empty);
            }
        }

        void Replay()
        {
            var position = scenario.CurrentBytes;
            var stream = scenario.OpenForReplay();
            var buffer = new byte[ChunkSize];
            // The action's mode is written into the shared configuration and saved to the unit
            // with a fresh CRC before Begin. Begin's rate follows the same mode: RfBoth gives
            // 8,184,000 bytes a second and RfRaw gives 16,368,000.
            labSat.ChannelMode = ChannelMode;
            labSat.UserConfiguration.Save();
            unit.Begin(false, LabSat2Scenario.BytesPerSecond(ChannelMode));
            while (!stopping)
            {
                unit.ChannelAEnabled = ChannelAEnabled;
                unit.ChannelBEnabled = ChannelBEnabled;
                if (paused)
                {
                    Thread.Sleep(10);
                    continue;
                }

                if (scenario.CurrentBytes != position)
                {
                    // the position was moved: go on from there
                    position = scenario.CurrentBytes;
                    stream = scenario.OpenForReplay();
                }

                var count = stream.Read(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    unit.Drain();
                    return;
                }

                unit.Write(buffer, 0, count);
                // Advance moves the shared position only if no seek replaced it meanwhile. For
                // example, with position 0 and a full chunk, Advance(0, 65536) sets CurrentBytes
                // to 65536. If the position was moved first, position stays behind and the check
                // above reopens the file at the new offset.
                if (scenario.Advance(position, count))
                {
                    position += count;
                }
            }
        }

        void Record()
        {
            var stream = scenario.OpenForRecord(labSat.UserConfiguration);
            var buffer = new byte[ChunkSize];
            unit.Begin(true, LabSat2Scenario.BytesPerSecond(labSat.ChannelMode));
            while (!stopping)
            {
                if (paused)
                {
                    Thread.Sleep(10);
                    continue;
                }

                var count = unit.Read(buffer, 0, buffer.Length);
                stream.Write(buffer, 0, count);
                scenario.Recorded(count);
            }
        }
    }
}
