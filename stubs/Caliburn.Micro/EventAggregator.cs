// Stand-in for Caliburn.Micro 1.x: see PropertyChangedBase.cs.
using System;

namespace Caliburn.Micro
{
    public interface IEventAggregator
    {
        Action<Action> PublicationThreadMarshaller { get; set; }
    }

    public class EventAggregator : IEventAggregator
    {
        /// <summary>
        /// This stub leaves it null until it is set. Caliburn.Micro's EventAggregator starts it at
        /// a marshaller that runs on the UI thread.
        /// </summary>
        public Action<Action> PublicationThreadMarshaller { get; set; }
    }
}
