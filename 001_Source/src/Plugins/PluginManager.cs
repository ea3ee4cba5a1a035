/*
 * A MEF-exported manager that records which plugins are enabled and which have expanded record or
 * replay panels, storing each plugin's type name in string collections in the user settings. The
 * query properties filter the base Plugins each time they are enumerated, so their results follow
 * the current settings. The mutators add or remove a name and save the settings only when
 * something actually changes. The current device is read from the imported shell view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Caliburn.Micro;
using Melmevo.LabSat;
using Melmevo.LabSat.Plugins;
using Melmevo.LabSat.ViewModels;
using Screen = Caliburn.Micro.Screen;


namespace Melmevo.LabSat.Plugins
{
    [Export(typeof(IPluginManager))]
    public class PluginManager : PluginManagerBase, IPluginManager
    {
        public PluginManager()
        {
            // These collections are null until they are first set, and creating empty ones here
            // lets every member below call Contains, Add and Remove without null checks.
            if (Properties.Settings.Default.EnabledPlugins == null)
            {
                Properties.Settings.Default.EnabledPlugins = new System.Collections.Specialized.StringCollection();
            }
            if (Properties.Settings.Default.ExpandedRecordPlugins == null)
            {
                Properties.Settings.Default.ExpandedRecordPlugins = new System.Collections.Specialized.StringCollection();
            }
            if (Properties.Settings.Default.ExpandedReplayPlugins == null)
            {
                Properties.Settings.Default.ExpandedReplayPlugins = new System.Collections.Specialized.StringCollection();
            }
        }

        public override IEnumerable<IPlugin> EnabledPlugins
        {
            get
            {
                // Matching uses the type's short Name, so two plugin types with the same simple
                // name in different namespaces share one enabled state.
                return Plugins.Where(p => Properties.Settings.Default.EnabledPlugins.Contains(p.GetType().Name));
            }
        }

        public override IEnumerable<object> EnabledRecordPlugins
        {
            get
            {
                // The record and replay lists are subsets of the enabled plugins, while the
                // expanded lists below ignore whether a plugin is enabled.
                return EnabledPlugins.Where(p => p.SupportsRecord);
            }
        }

        public override IEnumerable<object> ExpandedRecordPlugins
        {
            get
            {
                return Plugins.Where(p => Properties.Settings.Default.ExpandedRecordPlugins.Contains(p.GetType().Name));
            }
        }

        public override IEnumerable<object> EnabledReplayPlugins
        {
            get
            {
                return EnabledPlugins.Where(p => p.SupportsReplay);
            }
        }

        public override IEnumerable<object> ExpandedReplayPlugins
        {
            get
            {
                return Plugins.Where(p => Properties.Settings.Default.ExpandedReplayPlugins.Contains(p.GetType().Name));
            }
        }

        public override ILabSat LabSat
        {
            // This relies on ShellViewModel having been imported; before composition, the property
            // is null.
            get { return ShellViewModel.CurrentLabSat; }
        }

        [Import]
        public ShellViewModel ShellViewModel { get; set; }

        /// <summary>
        /// Each mutator checks membership first, so names never duplicate and Save runs only when
        /// the collection changes.
        /// </summary>
        public override void DisablePlugin(IPlugin plugin)
        {
            if (Properties.Settings.Default.EnabledPlugins.Contains(plugin.GetType().Name))
            {
                Properties.Settings.Default.EnabledPlugins.Remove(plugin.GetType().Name);
                Properties.Settings.Default.Save();
            }
        }

        public override void EnablePlugin(IPlugin plugin)
        {
            if (!Properties.Settings.Default.EnabledPlugins.Contains(plugin.GetType().Name))
            {
                Properties.Settings.Default.EnabledPlugins.Add(plugin.GetType().Name);
                Properties.Settings.Default.Save();
            }
        }
        public override void ExpandReplayPlugin(IPlugin plugin)
        {
            if (!Properties.Settings.Default.ExpandedReplayPlugins.Contains(plugin.GetType().Name))
            {
                Properties.Settings.Default.ExpandedReplayPlugins.Add(plugin.GetType().Name);
                Properties.Settings.Default.Save();
            }
        }

        public override void CollapseReplayPlugin(IPlugin plugin)
        {
            if (Properties.Settings.Default.ExpandedReplayPlugins.Contains(plugin.GetType().Name))
            {
                Properties.Settings.Default.ExpandedReplayPlugins.Remove(plugin.GetType().Name);
                Properties.Settings.Default.Save();
            }
        }
        public override void ExpandRecordPlugin(IPlugin plugin)
        {
            if (!Properties.Settings.Default.ExpandedRecordPlugins.Contains(plugin.GetType().Name))
            {
                Properties.Settings.Default.ExpandedRecordPlugins.Add(plugin.GetType().Name);
                Properties.Settings.Default.Save();
            }
        }

        public override void CollapseRecordPlugin(IPlugin plugin)
        {
            if (Properties.Settings.Default.ExpandedRecordPlugins.Contains(plugin.GetType().Name))
            {
                Properties.Settings.Default.ExpandedRecordPlugins.Remove(plugin.GetType().Name);
                Properties.Settings.Default.Save();
            }
        }
    }
}
