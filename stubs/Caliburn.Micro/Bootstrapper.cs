// Stand-in for Caliburn.Micro 1.x: see PropertyChangedBase.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    /// <summary>
    /// Created as a resource of the application: at startup it fills AssemblySource, configures
    /// the container, points IoC at it and hands Execute the dispatcher.
    /// </summary>
    public class Bootstrapper
    {
        public Bootstrapper()
        {
            Application = Application.Current;
            if (Application != null)
            {
                Application.Startup += OnStartupCore;
                Application.DispatcherUnhandledException += OnUnhandledException;
            }
        }

        protected Application Application { get; set; }

        protected virtual IEnumerable<Assembly> SelectAssemblies()
        {
            return new[] { Assembly.GetEntryAssembly() };
        }

        protected virtual void Configure()
        {
        }

        protected virtual object GetInstance(Type service, string key)
        {
            return Activator.CreateInstance(service);
        }

        protected virtual IEnumerable<object> GetAllInstances(Type service)
        {
            // This stub gives an empty list. Caliburn.Micro's default gives one new instance of
            // the service from Activator, so a stub override is needed here for any registered
            // instances.
            return new object[0];
        }

        protected virtual void BuildUp(object instance)
        {
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        protected virtual void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
        }

        void OnStartupCore(object sender, StartupEventArgs e)
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            Execute.Executor = action =>
            {
                if (dispatcher.CheckAccess())
                {
                    action();
                }
                else
                {
                    dispatcher.Invoke(action);
                }
            };

            AssemblySource.Instance.AddRange(SelectAssemblies());
            Configure();
            IoC.GetInstance = GetInstance;
            IoC.GetAllInstances = GetAllInstances;
            IoC.BuildUp = BuildUp;
            OnStartup(sender, e);
        }
    }

    /// <summary>
    /// A bootstrapper that shows the view of its root model at startup.
    /// </summary>
    public class Bootstrapper<TRootModel> : Bootstrapper
    {
        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            var windowManager = IoC.GetAllInstances(typeof(IWindowManager)).OfType<IWindowManager>().FirstOrDefault() ?? new WindowManager();
            windowManager.ShowWindow(IoC.GetInstance(typeof(TRootModel), null));
        }
    }
}
