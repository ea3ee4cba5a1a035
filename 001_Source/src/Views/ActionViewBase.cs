/*
 * Base for views bound to an ActionViewModelBase. It styles a TeeChart buffer-history chart and
 * keeps the chart's first series in step with the view model's BufferHistoryData collection.
 * InitialiseActionView must run once with the chart; after that, each DataContext change moves the
 * collection subscription from the old view model to the new one. The expander handlers record
 * which plugins are open in the plugin manager, using the record lists for a RecordViewModel and
 * the replay lists otherwise.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Melmevo.LabSat.Plugins;
using Melmevo.LabSat.UserControls;
using Steema.TeeChart.WPF.Drawing;
using Steema.TeeChart.WPF.Styles;
using Steema.TeeChart.WPF.Themes;
using Color = System.Windows.Media.Color;
using Series = Steema.TeeChart.WPF.Styles.Series;
using TChart = Steema.TeeChart.WPF.TChart;

namespace Melmevo.LabSat.Views
{
    using Melmevo.LabSat.ViewModels;

    public class ActionViewBase : UserControl
    {
        /// <summary>
        /// Chart set by InitialiseActionView; the collection change handler writes to its first
        /// series.
        /// </summary>
        private TChart _bufferHistory;
     
        public void InitialiseActionView(TChart bufferHistory)
        {
            this._bufferHistory = bufferHistory;
            // InitChart adds the FastLine that becomes Series[0], so it must run before the series
            // colour is set.
            this.InitChart(bufferHistory);
            bufferHistory.Header.Visible = false;
            bufferHistory.Header.Text = string.Empty;

            // Fixed scale from 0 to 100, where an increment of 100 leaves labels only at 0 and
            // 100.
            bufferHistory.Axes.Left.Automatic = false;
            bufferHistory.Axes.Left.Minimum = 0;
            bufferHistory.Axes.Left.Maximum = 100;
            bufferHistory.Axes.Left.Increment = 100;

            bufferHistory.Series[0].Color = Color.FromRgb(255, 0, 0);

            // The subscription is made only here, so a view that never calls InitialiseActionView
            // never tracks the buffer history.
            this.DataContextChanged += this.ViewModelDataContextChanged;
        }

        protected void InitChart(TChart chart)
        {
            chart.FontFamily = this.FontFamily;
            chart.FontSize = this.FontSize;

            chart.Aspect.View3D = false;
            chart.Header.Text = string.Empty;
            chart.Header.Visible = false;

            Theme.ApplyChartTheme(new ExcelTheme(chart.Chart), chart.Chart);

            chart.Chart.Series.Add(new FastLine());
            chart.Legend.Visible = false;
            chart.Walls.Back.Color = Colors.White;

            chart.Panel.Pen.Visible = false;
            chart.Panel.MarginTop = 10;
            chart.Panel.MarginBottom = 0;
            chart.Panel.MarginLeft = 0;
            chart.Panel.MarginRight = 0;
        }

        /// <summary>
        /// Unhooks the old view model first so a replaced view model no longer writes into this
        /// chart; a DataContext that is not an ActionViewModelBase leaves nothing subscribed.
        /// </summary>
        private void ViewModelDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = this.DataContext as ActionViewModelBase;
            var oldViewModel = e.OldValue as ActionViewModelBase;
            if (oldViewModel != null)
            {
                oldViewModel.BufferHistoryData.CollectionChanged -= this.BufferHistoryCollectionChanged;
            }

            if (viewModel == null)
            {
                return;
            }

            viewModel.BufferHistoryData.CollectionChanged += this.BufferHistoryCollectionChanged;
        }

        private void BufferHistoryCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddAll(this._bufferHistory.Series[0], e.NewItems);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    // Deletes as many points as were removed, starting at the same index, which
                    // relies on series positions matching collection positions.
                    this._bufferHistory.Series[0].Delete(e.OldStartingIndex, e.OldItems.Count);
                    break;

                case NotifyCollectionChangedAction.Reset:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    // These three actions empty the series, and points come back only with later
                    // Add events.
                    this._bufferHistory.Series[0].Clear();
                    break;
            }
        }

        private IPluginManager PluginManager
        {
            // Casts the DataContext, so it throws when the view is bound to anything other than an
            // ActionViewModelBase.
            get { return ((ActionViewModelBase)this.DataContext).PluginManager; }
        }

        private bool RecordPlugins
        {
            get { return this.DataContext is RecordViewModel; }
        }

        /// <summary>
        /// Opens a plugin's expander when the plugin is among the expanded ones.
        /// </summary>
        protected void PluginLoaded(object sender, RoutedEventArgs e)
        {
            var expander = (Expander)sender;
            var expanded = this.RecordPlugins ? this.PluginManager.ExpandedRecordPlugins : this.PluginManager.ExpandedReplayPlugins;
            // Restores the open state from the current mode's list, matching on the plugin held in
            // the expander's DataContext.
            expander.IsExpanded = expanded.Contains(expander.DataContext);
        }

        protected void PluginExpanded(object sender, RoutedEventArgs e)
        {
            // Expanded and Collapsed are routed events, so nested expanders inside a plugin's
            // content would also reach this handler; only the expander's own event is handled.
            if (e.OriginalSource != sender)
            {
                return;
            }

            var plugin = (IPlugin)((Expander)sender).DataContext;
            if (this.RecordPlugins)
            {
                this.PluginManager.ExpandRecordPlugin(plugin);
            }
            else
            {
                this.PluginManager.ExpandReplayPlugin(plugin);
            }
        }

        protected void PluginCollapsed(object sender, RoutedEventArgs e)
        {
            // Same filter as in PluginExpanded.
            if (e.OriginalSource != sender)
            {
                return;
            }

            var plugin = (IPlugin)((Expander)sender).DataContext;
            if (this.RecordPlugins)
            {
                this.PluginManager.CollapseRecordPlugin(plugin);
            }
            else
            {
                this.PluginManager.CollapseReplayPlugin(plugin);
            }
        }

        /// <summary>
        /// A null item list is ignored, and only DateTimeGraphPoint items are plotted, using their
        /// X and Y.
        /// </summary>
        private static void AddAll(Series series, IEnumerable newItems)
        {
            if (newItems == null)
            {
                return;
            }

            foreach (var gp in newItems.OfType<DateTimeGraphPoint>())
            {
                series.Add(gp.X, gp.Y);
            }
        }
    }
}
