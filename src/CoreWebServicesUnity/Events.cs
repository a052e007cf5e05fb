/*
 * Routes GameEvent objects to listeners keyed by the event's type argument, with one combined
 * delegate per type in the shared instance.
 */
using System;
using System.Collections.Generic;

namespace CoreWebServicesUnity
{
    /// <summary>
    /// A named event with an optional text parameter.
    /// </summary>
    public class GameEvent
    {
        public string EventName { get; private set; }
        public string EventParameter { get; private set; }

        public GameEvent(string eventName) : this(eventName, null)
        {
        }

        public GameEvent(string eventName, string eventParameter)
        {
            EventName = eventName;
            EventParameter = eventParameter;
        }
    }

    /// <summary>
    /// Listeners per event type; Raise calls those of the event's type.
    /// </summary>
    public class Events
    {
        public static readonly Events instance = new Events();

        public delegate void EventDelegate<T>(T e) where T : GameEvent;

        private Dictionary<Type, Delegate> _delegates = new Dictionary<Type, Delegate>();

        public void AddListener<T>(EventDelegate<T> del) where T : GameEvent
        {
            Delegate existing;
            _delegates.TryGetValue(typeof(T), out existing);
            // Combine with no existing delegate gives just the new one. Adding the same listener
            // twice makes it run twice per Raise.
            _delegates[typeof(T)] = Delegate.Combine(existing, del);
        }

        public void RemoveListener<T>(EventDelegate<T> del) where T : GameEvent
        {
            Delegate existing;
            if (_delegates.TryGetValue(typeof(T), out existing))
                _delegates[typeof(T)] = Delegate.Remove(existing, del);
        }

        public void Raise<T>(T e) where T : GameEvent
        {
            Delegate listeners;
            // The lookup uses typeof(T), the type argument at the call, so listeners of a base
            // event type are not called for a derived event. If a listener throws, the ones after
            // it do not run.
            if (_delegates.TryGetValue(typeof(T), out listeners) && listeners != null)
                ((EventDelegate<T>)listeners)(e);
        }
    }
}
