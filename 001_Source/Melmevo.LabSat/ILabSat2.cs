/*
 * Adds LabSat 2 controls to ILabSat: a channel mode kept in the user configuration, per-channel
 * attenuation, digital noise and the hardware pause state.
 */
using Melmevo.LabSat.Implementation;

namespace Melmevo.LabSat
{
    public interface ILabSat2 : ILabSat
    {
        ChannelMode ChannelMode { get; set; }

        ChannelMode[] ChannelModeOptions { get; }

        decimal ChannelAAttenuation { get; set; }

        decimal ChannelBAttenuation { get; set; }

        decimal DigitalNoise { get; set; }

        UserConfiguration UserConfiguration { get; }

        bool HardwarePaused { get; }
    }
}
