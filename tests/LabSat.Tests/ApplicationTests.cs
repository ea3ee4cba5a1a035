/*
 * Tests two parts of the LabSat application that need no WPF: the PluginManager lists of enabled
 * and expanded plugins, and the MostRecentlyUsed list of recent scenario files. The two small
 * IPlugin classes differ only in SupportsRecord. The MostRecentlyUsed subclass exposes MruFilePath
 * so the test can save the user's existing list first and restore it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Melmevo.LabSat.Model;
using Melmevo.LabSat.Plugins;
using Xunit;

namespace LabSat.Tests
{
    /// <summary>
    /// The parts of the LabSat application that load without WPF.
    /// </summary>
    public class ApplicationTests
    {
        /// <summary>
        /// Supports replay only, so it can appear in the replay lists but never in
        /// EnabledRecordPlugins.
        /// </summary>
        class ReplayOnlyPlugin : IPlugin
        {
            public bool SupportsRecord { get { return false; } }

            public bool SupportsReplay { get { return true; } }

            public object Settings { get { return null; } }
        }

        class RecordAndReplayPlugin : IPlugin
        {
            public bool SupportsRecord { get { return true; } }

            public bool SupportsReplay { get { return true; } }

            public object Settings { get { return null; } }
        }

        /// <summary>
        /// Gives the test the path that MostRecentlyUsed reads and writes, which is otherwise
        /// reachable only from a subclass.
        /// </summary>
        class RecentScenarios : MostRecentlyUsed
        {
            public string Path
            {
                get { return MruFilePath; }
            }
        }

        [Fact]
        public void PluginManagerKeepsEnabledAndExpandedPlugins()
        {
            var replayOnly = new ReplayOnlyPlugin();
            var both = new RecordAndReplayPlugin();
            var manager = new PluginManager { Plugins = new IPlugin[] { replayOnly, both } };
            // Sets each plugin to a known state, disabled and collapsed in both lists, whatever
            // the manager held when it was created.
            foreach (var plugin in manager.Plugins)
            {
                manager.DisablePlugin(plugin);
                manager.CollapseReplayPlugin(plugin);
                manager.CollapseRecordPlugin(plugin);
            }

            manager.EnablePlugin(replayOnly);
            manager.EnablePlugin(both);
            Assert.Equal(new IPlugin[] { replayOnly, both }, manager.EnabledPlugins);
            Assert.Equal(new object[] { replayOnly, both }, manager.EnabledReplayPlugins);
            Assert.Equal(new object[] { both }, manager.EnabledRecordPlugins);

            manager.DisablePlugin(both);
            Assert.Equal(new IPlugin[] { replayOnly }, manager.EnabledPlugins);
            Assert.Empty(manager.EnabledRecordPlugins);

            // The expanded lists do not depend on the enabled ones: both is disabled here, yet it
            // still appears in ExpandedRecordPlugins.
            manager.ExpandReplayPlugin(replayOnly);
            manager.ExpandRecordPlugin(both);
            Assert.Equal(new object[] { replayOnly }, manager.ExpandedReplayPlugins);
            Assert.Equal(new object[] { both }, manager.ExpandedRecordPlugins);

            manager.CollapseReplayPlugin(replayOnly);
            Assert.Empty(manager.ExpandedReplayPlugins);
        }

        [Fact]
        public void RecentScenariosKeepTheNewestTenNewestFirst()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var recent = new RecentScenarios();
            // The test overwrites the shared list file, so its bytes are saved here and written
            // back in finally.
            var kept = File.Exists(recent.Path) ? File.ReadAllBytes(recent.Path) : null;
            try
            {
                var files = Enumerable.Range(0, 12).Select(i => Path.Combine(folder, i + ".ls2")).ToList();
                files.ForEach(f => File.WriteAllText(f, string.Empty));

                files.ForEach(recent.AddFile);
                // Re-adding files[5] moves it to the front instead of duplicating it. With twelve
                // files and room for ten, the list becomes 5, 11, 10, 9, 8, 7, 6, 4, 3, 2, and
                // files 0 and 1 drop out.
                recent.AddFile(files[5]);

                var expected = new[] { files[5] }.Concat(files.AsEnumerable().Reverse().Where(f => f != files[5])).Take(10).ToList();
                Assert.Equal(expected, recent.Files.Select(f => f.path));

                File.Delete(files[11]);
                // A fresh MostRecentlyUsed reloads the saved list and leaves out the deleted
                // files[11]. Both sides are sorted, so only membership is checked here, not order.
                Assert.Equal(expected.Where(f => f != files[11]).OrderBy(f => f), new MostRecentlyUsed().Files.Select(f => f.path).OrderBy(f => f));
            }
            finally
            {
                File.Delete(recent.Path);
                if (kept != null)
                {
                    File.WriteAllBytes(recent.Path, kept);
                }

                Directory.Delete(folder, true);
            }
        }
    }
}
