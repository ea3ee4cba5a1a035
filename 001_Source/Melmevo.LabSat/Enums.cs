/*
 * Enumerations shared by the LabSat API and its screens: the operating and screen modes, and the
 * byte-sized values kept in the LabSat 2 user configuration memory, with Description text for
 * GetDescription to show.
 */
using System.ComponentModel;

namespace Melmevo.LabSat
{
    public enum LabSatMode
    {
        Record,
        Replay
    }

    public enum UiMode
    {
        Splash,
        Replay,
        Record,
        Settings
    }

    public enum ReferenceClockOutput : byte
    {
        One = 1
    }

    public enum ChannelBand : byte
    {
        [Description("GPS")]
        Gps = 0,

        [Description("GLONASS")]
        Glonass = 1,

        /// <summary>
        /// 0xFF is neither GPS nor GLONASS, so a band byte holding it reads as NotValid.
        /// </summary>
        [Description("Not valid")]
        NotValid = 0xFF
    }

    /// <summary>
    /// The channel modes: the six stored in a scenario's configuration (byte 0), under the names
    /// of their stored form and of the channels they carry, and the modes of other LabSats.
    /// </summary>
    public enum ChannelMode : byte
    {
        /// <summary>
        /// These six are the stored mode byte. LabSat2 offers only these six as options, and
        /// LabSat2Scenario.BytesPerSecond halves the data rate for RfBoth and RfIBuffer.
        /// </summary>
        RfRaw = 0,
        RfBoth = 1,
        RfIBuffer = 2,
        RfQBuffer = 3,
        RfIQBuffer = 4,
        RfBalanced = 5,

        /// <summary>
        /// Each alias shares a number with one of the six above, so a stored 0 is both RfRaw and
        /// ChannelAAndChannelBOneBit. ToString may give either name, so GetDescription searches the
        /// fields for the described one.
        /// </summary>
        [Description("Channel A and B 1 bit")]
        ChannelAAndChannelBOneBit = RfRaw,

        [Description("Channel A 2 bit")]
        ChannelATwoBit = RfBoth,

        [Description("Channel B 2 bit")]
        ChannelBTwoBit = RfIBuffer,

        [Description("Channel A 1 bit")]
        ChannelAOneBitOnly = RfQBuffer,

        [Description("Channel B 1 bit")]
        ChannelBOneBitOnly = RfIQBuffer,

        [Description("Channel A 1 bit + 2 channel DIO")]
        ChannelAOneBitAndTwoChDio = RfBalanced,

        [Description("Channel A")]
        ChannelA = 16,

        [Description("Channel B")]
        ChannelB = 17,

        [Description("Channel A satellite configuration")]
        ChannelASatelliteConfiguration = 18,

        [Description("Channel B satellite configuration")]
        ChannelBSatelliteConfiguration = 19,

        [Description("L1 only")]
        L1Only = 20,

        /// <summary>
        /// ThirtyNine and Seventy carry no Description, so GetDescription returns their names.
        /// </summary>
        ThirtyNine = 21,

        Seventy = 22
    }
}
