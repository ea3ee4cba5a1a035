/*
 * Contract between the application and its plugins: all plugins, the enabled ones, the record and
 * replay plugin objects that are enabled or expanded, and the LabSat in use. It also has calls to
 * enable, disable, expand or collapse a plugin.
 */
using System.Collections.Generic;

namespace Melmevo.LabSat.Plugins
{
    public interface IPluginManager
    {
        IEnumerable<IPlugin> Plugins { get; }

        IEnumerable<IPlugin> EnabledPlugins { get; }

        IEnumerable<object> EnabledRecordPlugins { get; }

        IEnumerable<object> ExpandedRecordPlugins { get; }

        IEnumerable<object> EnabledReplayPlugins { get; }

        IEnumerable<object> ExpandedReplayPlugins { get; }

        ILabSat LabSat { get; }

        void EnablePlugin(IPlugin plugin);

        void DisablePlugin(IPlugin plugin);

        void ExpandReplayPlugin(IPlugin plugin);

        void CollapseReplayPlugin(IPlugin plugin);

        void ExpandRecordPlugin(IPlugin plugin);

        void CollapseRecordPlugin(IPlugin plugin);
    }
}
