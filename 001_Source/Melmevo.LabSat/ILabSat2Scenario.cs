/*
 * A LabSat 2 scenario that exposes the configuration it was recorded with and an editable
 * description.
 */
using Melmevo.LabSat.Implementation;

namespace Melmevo.LabSat
{
    public interface ILabSat2Scenario : IScenario
    {
        ChannelMode ChannelMode { get; }

        ChannelMode[] ChannelModeOptions { get; }

        UserConfiguration RecorderUserConfiguration { get; }

        string Description { get; set; }
    }
}
