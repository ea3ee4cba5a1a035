// Stand-in for Caliburn.Micro 1.x: see PropertyChangedBase.cs.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Caliburn.Micro
{
    /// <summary>
    /// The service locator; the bootstrapper points it at its container.
    /// </summary>
    public static class IoC
    {
        public static Func<Type, string, object> GetInstance = (service, key) => { throw new InvalidOperationException("IoC is not initialized."); };

        public static Func<Type, IEnumerable<object>> GetAllInstances = service => { throw new InvalidOperationException("IoC is not initialized."); };

        public static Action<object> BuildUp = instance => { throw new InvalidOperationException("IoC is not initialized."); };

        public static T Get<T>()
        {
            return (T)GetInstance(typeof(T), null);
        }
    }

    /// <summary>
    /// The assemblies views and parts are looked up in.
    /// </summary>
    public static class AssemblySource
    {
        public static readonly IObservableCollection<Assembly> Instance = new BindableCollection<Assembly>();
    }
}
