using System;

namespace Melmevo.LabSat.Plugins.Messages
{
    /// <summary>The application moved to another screen.</summary>
    public class ModeChanged
    {
        public ModeChanged(UiMode mode)
        {
            Mode = mode;
        }

        public UiMode Mode { get; private set; }
    }

    /// <summary>A scenario was chosen for replay or recording.</summary>
    public class ScenarioLoaded
    {
        public ScenarioLoaded(IScenario scenario)
        {
            Scenario = scenario;
        }

        public IScenario Scenario { get; private set; }
    }

    public class RecordStarted
    {
    }

    public class RecordStopped
    {
    }

    public class ReplayStarted
    {
    }

    public class ReplayStopped
    {
    }

    /// <summary>Where the replay or recording stands.</summary>
    public class ScenarioProgress
    {
        public TimeSpan Progress { get; set; }
    }
}
