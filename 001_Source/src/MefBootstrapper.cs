/*
 * A Caliburn.Micro bootstrapper that makes IShellViewModel the root and resolves every service
 * through a MEF container. Configure builds the catalog from the assemblies returned by
 * SelectAssemblies, plus an optional Plugins folder, and then registers shared services.
 * GetInstance, GetAllInstances and BuildUp all query that container, so they depend on Configure
 * having run first. Unhandled exceptions are logged through LogExceptions. Dispatcher exceptions
 * also show a message box and are marked handled so the application keeps running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition.ReflectionModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using Melmevo.LabSat.Plugins;
using Melmevo.LabSat.ViewModels;

namespace Melmevo.LabSat {
    public class MefBootstrapper : Bootstrapper<IShellViewModel> {
        readonly static Logger Logger = LogManager.GetCurrentClassLogger();
        CompositionContainer _container;

        public MefBootstrapper() {
            // Registered in the constructor so that exceptions raised on any thread, including
            // during Configure, are logged; this handler only logs and cannot keep the process
            // alive.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => {
                Logger.FatalException("Fatal unhandled exception in AppDomain", (Exception)args.ExceptionObject);
                LogExceptions((Exception)args.ExceptionObject);
            };
        }

        protected override void Configure()
        {
            var aggregateCatalog = new AggregateCatalog(
                AssemblySource.Instance.Select(x => new AssemblyCatalog(x)).OfType<ComposablePartCatalog>()
            );

            // The Plugins folder beside the executable is optional; when it is absent, only the
            // selected assemblies are composed.
            if (System.IO.Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins")))
            {
                var directoryCatalog = new DirectoryCatalog(
                        System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins"));
                aggregateCatalog = new AggregateCatalog(aggregateCatalog, directoryCatalog);

                // Registers plugin assemblies with Caliburn.Micro's AssemblySource so views can be
                // located for plugin view models; assemblies that are already listed are skipped.
                AssemblySource.Instance.AddRange(directoryCatalog.Parts.Select(part => ReflectionModelServices.GetPartType(part).Value.Assembly).Where(assembly => !AssemblySource.Instance.Contains(assembly)));
            }

            _container = new CompositionContainer(aggregateCatalog);

            var batch = new CompositionBatch();
            batch.AddExportedValue<IWindowManager>(new WindowManager());
            // Each published event is queued to the thread pool, so handlers run off the UI thread
            // and must marshal any UI work themselves.
            batch.AddExportedValue<IEventAggregator>(new EventAggregator { PublicationThreadMarshaller = action => ThreadPool.QueueUserWorkItem(state => action.Invoke()) });
            batch.AddExportedValue<IMessenger>(Messenger.Default);
            // Exporting the container itself lets parts import it and compose further objects.
            batch.AddExportedValue(_container);

            _container.Compose(batch);
        }

        protected override object GetInstance(Type service, string key) {
            // An explicit key takes precedence as the contract name; if several exports match, the
            // first is returned, and if none match, an exception is thrown.
            string contract = string.IsNullOrEmpty(key) ? AttributedModelServices.GetContractName(service) : key;
            var exports = _container.GetExportedValues<object>(contract);
            var exportedValue = exports.FirstOrDefault();
            if (exportedValue != null) {
                return exportedValue;
            }
            throw new Exception(string.Format("Could not locate any instances of contract {0}", contract));
        }

        protected override IEnumerable<object> GetAllInstances(Type service) {
            return _container.GetExportedValues<object>(AttributedModelServices.GetContractName(service));
        }

        protected override void BuildUp(object instance) {
            _container.SatisfyImportsOnce(instance);
        }

        protected override IEnumerable<Assembly> SelectAssemblies() {
            return new[] { 
                Assembly.GetExecutingAssembly(), 
                Assembly.GetAssembly(typeof(ILabSat)), 
                Assembly.GetAssembly(typeof(IPlugin)),
            };
        }

        protected override void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            LogExceptions(e.Exception);
            MessageBox.Show("A problem has been encountered.  Please try again.");
            e.Handled = true;
        }

        /// <summary>
        /// Recurses through InnerException so nested causes are logged as well, and separately logs
        /// each loader failure of a ReflectionTypeLoadException and each error of a
        /// CompositionException, since the outer message alone does not name them.
        /// </summary>
        protected void LogExceptions(Exception e) {
            Logger.ErrorException("Exception", e);
            var loaderException = e as ReflectionTypeLoadException;
            if (loaderException != null) {
                foreach (var le in loaderException.LoaderExceptions) {
                    Logger.ErrorException("Loader exception", le);
                    Logger.Error(le);
                }
            }
            var compositionException = e as CompositionException;
            if (compositionException != null) {
                foreach (var error in compositionException.Errors) {
                    Logger.Error("{0}: {1}", error.Element, error.Description);
                    Logger.ErrorException("Loader exception", error.Exception);
                }
            }

            if (e.InnerException != null) {
                LogExceptions(e.InnerException);
            }
        }
    }
}
