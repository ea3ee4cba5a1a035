/*
 * Adapts one USB Unit to the ILabSat2 contract. Most properties pass straight through to the unit,
 * while the user configuration is a copy that ReInit reads from the unit, and the channel mode
 * lives in that copy. Scenarios and actions are created here from this object and the unit.
 * Actions register themselves in CurrentAction, so a newly started action can stop the one before
 * it. The constructor calls ReInit, so constructing against an unplugged or failing unit throws
 * HardwareException.
 */
using System.IO;
using LabSat2Usb;

namespace Melmevo.LabSat.Implementation
{
    /// <summary>
    /// A LabSat 2 unit on USB.
    /// </summary>
    public class LabSat2 : ILabSat2
    {
        /// <summary>
        /// One extension serves replay, recording and the default, so all four of those properties
        /// return these same arrays.
        /// </summary>
        static readonly string[] FileExtensions = { ".ls2" };
        static readonly string[] FileTypeDescriptions = { "LabSat 2 scenario" };
        readonly Unit unit;

        public LabSat2(Unit unit)
        {
            this.unit = unit;
            ReInit();
        }

        public bool Powered { get; private set; }

        public bool Replay
        {
            get { return true; }
        }

        public bool Record
        {
            get { return true; }
        }

        public int Version
        {
            get { return 2; }
        }

        public string[] AcceptedFileExtensions
        {
            get { return FileExtensions; }
        }

        public string[] AcceptedFileTypeDescriptions
        {
            get { return FileTypeDescriptions; }
        }

        public string[] AcceptedRecordFileExtensions
        {
            get { return FileExtensions; }
        }

        public string[] AcceptedRecordFileTypeDescriptions
        {
            get { return FileTypeDescriptions; }
        }

        public string DefaultFileExtension
        {
            get { return FileExtensions[0]; }
        }

        public float Attenuation
        {
            get { return unit.Attenuation; }
            set { unit.Attenuation = value; }
        }

        public decimal ChannelAAttenuation
        {
            get { return unit.ChannelAAttenuation; }
            set { unit.ChannelAAttenuation = value; }
        }

        public decimal ChannelBAttenuation
        {
            get { return unit.ChannelBAttenuation; }
            set { unit.ChannelBAttenuation = value; }
        }

        public decimal DigitalNoise
        {
            get { return unit.DigitalNoise; }
            set { unit.DigitalNoise = value; }
        }

        public int BufferLevel
        {
            get { return unit.BufferLevel; }
        }

        public int PeakBufferLevel
        {
            get { return unit.PeakBufferLevel; }
        }

        public bool HardwarePaused
        {
            get { return unit.Paused; }
        }

        public LabSatMode Mode { get; set; }

        public UserConfiguration UserConfiguration { get; private set; }

        public ChannelMode ChannelMode
        {
            // UserConfiguration stays null until a ReInit finds the unit powered, so both
            // accessors need that first. Setting the mode changes only the in-memory copy;
            // LabSat2Action.Replay writes it to the unit through Save.
            get { return UserConfiguration.ChannelMode; }
            set { UserConfiguration.ChannelMode = value; }
        }

        public ChannelMode[] ChannelModeOptions
        {
            get
            {
                // A fresh array on each call, holding only the six modes that have a stored form.
                // The aliases share these numbers, and the values from 16 up are not offered.
                return new[] { ChannelMode.RfRaw, ChannelMode.RfBoth, ChannelMode.RfIBuffer, ChannelMode.RfQBuffer, ChannelMode.RfIQBuffer, ChannelMode.RfBalanced };
            }
        }

        /// <summary>The replay or recording running on this unit.</summary>
        internal LabSat2Action CurrentAction { get; set; }

        public IScenario GetScenario(string path)
        {
            return new LabSat2Scenario(this, path);
        }

        public ILabSatAction GetReplayer(IScenario scenario)
        {
            // The cast accepts only a LabSat2Scenario, such as one returned by GetScenario. Any
            // other IScenario throws InvalidCastException, here and in GetRecorder.
            return new LabSat2Action(this, unit, (LabSat2Scenario)scenario, LabSatMode.Replay);
        }

        public ILabSatAction GetRecorder(IScenario scenario)
        {
            return new LabSat2Action(this, unit, (LabSat2Scenario)scenario, LabSatMode.Record);
        }

        public void ReInit()
        {
            try
            {
                // An unplugged unit is raised as an IOException so that it shares the catch below
                // with IO failures from the unit. In both cases Powered is left false and the
                // caller gets a HardwareException.
                if (!unit.Plugged)
                {
                    throw new IOException("The LabSat has been disconnected");
                }

                Powered = unit.Powered;
                if (Powered)
                {
                    // Reads a fresh configuration from the unit. An unpowered unit keeps whatever
                    // configuration an earlier powered ReInit read.
                    UserConfiguration = new UserConfiguration(unit);
                }
            }
            catch (IOException ex)
            {
                Powered = false;
                throw new HardwareException(ex.Message, ex);
            }
        }

        public void Upgrade(string fileName)
        {
            // Reads the whole file into memory before handing it over. File errors come straight
            // from File.ReadAllBytes, not wrapped as HardwareException.
            unit.Upgrade(File.ReadAllBytes(fileName));
        }
    }
}
