/*
 * Base for the plugin manager. MEF fills Plugins through ImportMany, and derived classes decide
 * how the enabled and expanded state and the current LabSat are kept and exposed.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Melmevo.LabSat.Plugins
{
    /// <summary>
    /// Holds the plugins MEF finds; which are enabled or expanded is the application's to keep.
    /// </summary>
    public abstract class PluginManagerBase : IPluginManager
    {
        protected PluginManagerBase()
        {
            // Starts as an empty array, so Plugins can be enumerated before MEF has imported
            // anything.
            Plugins = new IPlugin[0];
        }

        /// <summary>
        /// ImportMany on a settable property lets composition replace the whole collection with
        /// every exported IPlugin it finds.
        /// </summary>
        [ImportMany]
        public IEnumerable<IPlugin> Plugins { get; set; }

        public abstract IEnumerable<IPlugin> EnabledPlugins { get; }

        public abstract IEnumerable<object> EnabledRecordPlugins { get; }

        public abstract IEnumerable<object> ExpandedRecordPlugins { get; }

        public abstract IEnumerable<object> EnabledReplayPlugins { get; }

        public abstract IEnumerable<object> ExpandedReplayPlugins { get; }

        public abstract ILabSat LabSat { get; }

        public abstract void EnablePlugin(IPlugin plugin);

        public abstract void DisablePlugin(IPlugin plugin);

        public abstract void ExpandReplayPlugin(IPlugin plugin);

        public abstract void CollapseReplayPlugin(IPlugin plugin);

        public abstract void ExpandRecordPlugin(IPlugin plugin);

        public abstract void CollapseRecordPlugin(IPlugin plugin);
    }
}
