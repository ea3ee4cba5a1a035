/*
 * Runs the Melmevo.LabSat library against the in-memory units of LabSat2Usb: recording, replay
 * with mute, seek, pause and takeover, loss of a unit, plug and power changes, firmware upgrade
 * and enum descriptions. Each test reaches a unit through
 * LabSatFactory.Instance.GetConnectedLabSats, which lists the entries of Usb.Units. Each test then
 * reads the unit's own state to see what the library sent it. Usb.Units starts with one unit that
 * every test shares, so tests that add a unit remove it in finally, and BytesReplayed is read as a
 * difference. Each test instance gets its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LabSat2Usb;
using Melmevo.LabSat;
using Melmevo.LabSat.Implementation;
using Xunit;

namespace LabSat.Tests
{
    /// <summary>
    /// The LabSat library against the stand-in unit; one class, so the tests share the USB units one at a time.
    /// </summary>
    public class LabSatTests : IDisposable
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Casts to ILabSat2 because scenarios, UserConfiguration and ChannelMode are used through
        /// that interface. The first entry is the shared default unit.
        /// </summary>
        static ILabSat2 FirstLabSat()
        {
            return (ILabSat2)LabSatFactory.Instance.GetConnectedLabSats().First();
        }

        /// <summary>
        /// Builds an LS2 file: a header with identifier LS2, version 2 and one section with id 2
        /// holding the 8 configuration bytes (RfBoth, Glonass on A, Gps on B), followed by
        /// dataBytes zero bytes of samples.
        /// </summary>
        string WriteLs2(int dataBytes)
        {
            var configuration = new UserConfiguration { ChannelMode = ChannelMode.RfBoth, ChannelABand = ChannelBand.Glonass, ChannelBBand = ChannelBand.Gps };
            var header = new Header { Identifier = new[] { (byte)'L', (byte)'S', (byte)'2' }, Version = 2, Sections = new[] { new HeaderSection { SectionId = 2, Length = 8, Payload = configuration.Memory } } };
            var path = Path.Combine(folder, "replay.ls2");
            File.WriteAllBytes(path, header.ToBytes().Concat(new byte[dataBytes]).ToArray());
            return path;
        }

        [Fact]
        public void RecordedFileReadsBackWithConfigurationDescriptionAndLength()
        {
            var labSat = FirstLabSat();
            var path = Path.Combine(folder, "recorded.ls2");
            var scenario = (ILabSat2Scenario)labSat.GetScenario(path);
            // The description is set before recording starts. Once the file is written, the
            // read-back scenario refuses a new one with InvalidOperationException.
            scenario.Description = "Test drive";
            var recorder = labSat.GetRecorder(scenario);
            var completed = new ManualResetEvent(false);
            recorder.Completed += (sender, e) => completed.Set();

            recorder.Start();
            // Records for roughly 1.5 s. Length is then expected to be 1, so a Length that rounded
            // up would fail this test.
            Thread.Sleep(1500);
            recorder.Stop();

            Assert.True(completed.WaitOne(5000));
            Assert.False(recorder.Error);
            var readBack = (ILabSat2Scenario)labSat.GetScenario(path);
            // Only the first four configuration bytes are compared between the unit and the file.
            Assert.Equal(labSat.UserConfiguration.Memory.Take(4), readBack.RecorderUserConfiguration.Memory.Take(4));
            Assert.Equal(labSat.ChannelMode, readBack.ChannelMode);
            Assert.Equal("Test drive", readBack.Description);
            Assert.Equal(new FileInfo(path).Length, readBack.Size);
            Assert.Equal(1, readBack.Length);
            Assert.Throws<InvalidOperationException>(() => readBack.Description = "Too late");
        }

        [Fact]
        public void ReplayWritesItsConfigurationFollowsMuteAndPositionAndHasEndedWhenCompleted()
        {
            var labSat = FirstLabSat();
            var unit = Usb.Units[0];
            // A baseline is taken because the unit is shared and its counter keeps bytes from
            // earlier tests.
            var replayed = unit.BytesReplayed;
            var scenario = (ILabSat2Scenario)labSat.GetScenario(WriteLs2(8184000 * 6));
            // The LabSat is set to RfRaw and the replayer to the scenario's mode. The
            // configuration read from the unit below therefore shows that replay sends the
            // scenario's RfBoth, Glonass and Gps.
            labSat.ChannelMode = ChannelMode.RfRaw;
            labSat.UserConfiguration.ChannelABand = scenario.RecorderUserConfiguration.ChannelABand;
            labSat.UserConfiguration.ChannelBBand = scenario.RecorderUserConfiguration.ChannelBBand;
            var replayer = labSat.GetReplayer(scenario);
            replayer.ChannelMode = scenario.ChannelMode;
            var completed = new ManualResetEvent(false);
            var count = 0;
            var aliveWhenCompleted = true;
            replayer.Completed += (sender, e) =>
            {
                // Read inside the handler to show that the replayer is no longer alive by the time
                // Completed fires.
                aliveWhenCompleted = replayer.IsAlive;
                Interlocked.Increment(ref count);
                completed.Set();
            };

            replayer.Start();
            Thread.Sleep(200);
            // Muting channel A must reach the unit within the 100 ms that follow.
            replayer.ChannelAEnabled = false;
            Thread.Sleep(100);
            Assert.False(unit.ChannelAEnabled);
            // Seeking to the end is what ends this replay; Stop is never called.
            scenario.CurrentSeconds = scenario.Length;

            var onUnit = new UserConfiguration(unit.ReadConfiguration());
            Assert.Equal(ChannelMode.RfBoth, onUnit.ChannelMode);
            Assert.Equal(ChannelBand.Glonass, onUnit.ChannelABand);
            Assert.Equal(ChannelBand.Gps, onUnit.ChannelBBand);
            Assert.True(completed.WaitOne(5000));
            // The extra wait gives a second Completed time to arrive before count is checked for
            // exactly one.
            Thread.Sleep(100);
            Assert.Equal(1, count);
            Assert.False(aliveWhenCompleted);
            // At least one byte reached the unit, but fewer than 8184000 * 4 of the 8184000 * 6
            // written, since the seek cut the replay short.
            Assert.InRange(unit.BytesReplayed - replayed, 1, 8184000 * 4);
        }

        [Fact]
        public void PauseHoldsAReplayPauseAgainResumesItANewReplayEndsItAndStopEndsThat()
        {
            var labSat = FirstLabSat();
            var scenario = labSat.GetScenario(WriteLs2(8184000 * 6));
            var paused = labSat.GetReplayer(scenario);
            var pausedCompleted = false;
            paused.Completed += (sender, e) => pausedCompleted = true;
            paused.Start();
            Thread.Sleep(300);

            // Pause toggles: this call holds the replay and the second Pause below resumes it.
            // CurrentBytes must not move while the replay is held.
            paused.Pause();
            Thread.Sleep(100);
            var position = scenario.CurrentBytes;
            Thread.Sleep(200);
            Assert.True(paused.IsAlive);
            Assert.True(paused.Paused);
            Assert.Equal(position, scenario.CurrentBytes);

            paused.Pause();
            Thread.Sleep(200);
            Assert.False(paused.Paused);
            Assert.True(scenario.CurrentBytes > position);
            position = scenario.CurrentBytes;

            // A second replayer on the same scenario takes over. The first is no longer alive as
            // soon as Start returns, its Completed never fires, and CurrentBytes keeps rising from
            // where the first replayer left it.
            var resumed = labSat.GetReplayer(scenario);
            var completed = new ManualResetEvent(false);
            resumed.Completed += (sender, e) => completed.Set();
            resumed.Start();
            Assert.False(paused.IsAlive);
            Thread.Sleep(200);
            Assert.True(scenario.CurrentBytes > position);

            resumed.Stop();
            Assert.True(completed.WaitOne(5000));
            Assert.False(pausedCompleted);
            // Stop ends the replay early, so CurrentSeconds stays under 6 for this file.
            Assert.True(scenario.CurrentSeconds < 6);
        }

        [Fact]
        public void UnitLostDuringReplaySetsErrorAndCompletes()
        {
            // A second unit is added so that losing it mid-replay leaves the shared first unit
            // alone. Last picks this unit from the connected list.
            var unit = new Unit();
            Usb.Units.Add(unit);
            try
            {
                var labSat = (ILabSat2)LabSatFactory.Instance.GetConnectedLabSats().Last();
                var replayer = labSat.GetReplayer(labSat.GetScenario(WriteLs2(8184000 * 2)));
                var completed = new ManualResetEvent(false);
                replayer.Completed += (sender, e) => completed.Set();
                replayer.Start();
                Thread.Sleep(100);

                // Unplugging during replay must end it through Completed, with Error set and a
                // non-empty ErrorMessage.
                unit.Plugged = false;

                Assert.True(completed.WaitOne(5000));
                Assert.True(replayer.Error);
                Assert.False(string.IsNullOrEmpty(replayer.ErrorMessage));
            }
            finally
            {
                Usb.Units.Remove(unit);
            }
        }

        [Fact]
        public void ConnectedLabSatsFollowPlugAndPower()
        {
            // Although added unpowered, the unit is still listed with Powered false, so the
            // connected list follows plug state rather than power.
            var unit = new Unit { Powered = false };
            Usb.Units.Add(unit);
            try
            {
                var labSats = LabSatFactory.Instance.GetConnectedLabSats().ToList();
                Assert.Equal(2, labSats.Count);
                var added = labSats[1];
                Assert.False(added.Powered);

                unit.Powered = true;
                // ReInit is called before Powered is read again after the unit is powered up.
                added.ReInit();
                Assert.True(added.Powered);

                // Once unplugged, the unit leaves the connected list, and ReInit on the object
                // already held throws HardwareException.
                unit.Plugged = false;
                Assert.Single(LabSatFactory.Instance.GetConnectedLabSats());
                Assert.Throws<HardwareException>(() => added.ReInit());
            }
            finally
            {
                Usb.Units.Remove(unit);
            }
        }

        [Fact]
        public void UpgradeHandsTheFileToTheUnitAndRefusesAnEmptyOne()
        {
            var labSat = FirstLabSat();
            var firmware = Path.Combine(folder, "firmware.bin");
            File.WriteAllBytes(firmware, new byte[] { 1, 2, 3 });
            var empty = Path.Combine(folder, "empty.bin");
            File.WriteAllBytes(empty, new byte[0]);

            // The file's bytes must arrive unchanged in the unit's Firmware. The empty file is
            // refused with an exception whose type the test does not fix.
            labSat.Upgrade(firmware);
            Assert.Equal(new byte[] { 1, 2, 3 }, Usb.Units[0].Firmware);
            Assert.ThrowsAny<Exception>(() => labSat.Upgrade(empty));
        }

        [Fact]
        public void DescriptionComesFromWhicheverNameCarriesTheValue()
        {
            // RfBoth and Glonass return their descriptions, while ThirtyNine comes back as its own
            // name.
            Assert.Equal("Channel A 2 bit", ChannelMode.RfBoth.GetDescription());
            Assert.Equal("GLONASS", ChannelBand.Glonass.GetDescription());
            Assert.Equal("ThirtyNine", ChannelMode.ThirtyNine.GetDescription());
        }
    }
}
