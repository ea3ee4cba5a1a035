// Stand-in for the MvvmLight messenger (GalaSoft.MvvmLight.Messaging), which no package
// registry here serves: only the members the LabSat application calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalaSoft.MvvmLight.Messaging
{
    public interface IMessenger
    {
        void Register<TMessage>(object recipient, Action<TMessage> action);

        void Send<TMessage>(TMessage message);
    }

    /// <summary>
    /// Delivers each message to every action registered for its type.
    /// </summary>
    public class Messenger : IMessenger
    {
        static readonly Messenger defaultMessenger = new Messenger();
        readonly List<KeyValuePair<Type, Delegate>> registrations = new List<KeyValuePair<Type, Delegate>>();

        public static Messenger Default
        {
            get { return defaultMessenger; }
        }

        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            lock (registrations)
            {
                registrations.Add(new KeyValuePair<Type, Delegate>(typeof(TMessage), action));
            }
        }

        public void Send<TMessage>(TMessage message)
        {
            List<Action<TMessage>> actions;
            lock (registrations)
            {
                actions = registrations.Where(r => r.Key == typeof(TMessage)).Select(r => (Action<TMessage>)r.Value).ToList();
            }

            foreach (var action in actions)
            {
                action(message);
            }
        }
    }
}
