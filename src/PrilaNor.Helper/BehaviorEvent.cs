/*
 * A thread-safe event that remembers its last emitted value and replays it to each new subscriber.
 * Emit stores the value and copies the handler list under one lock, then calls the handlers
 * outside it. Subscribe adds the handler and replays the value inside the lock. An exception from
 * one handler is logged and does not stop the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PrilaNor.Helper
{
    /// <summary>
    /// An event that gives its latest value to each new subscriber.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BehaviorEvent<T> : IEnumerable<EventHandler<T>>
    {
        private readonly object _lock = new object();
        private readonly List<EventHandler<T>> _handlers = new List<EventHandler<T>>();
        private bool _hasValue;
        private T _value;

        public void Emit(T value)
        {
            EventHandler<T>[] handlers;
            lock (_lock)
            {
                _value = value;
                _hasValue = true;
                // Handlers run on this copy without the lock held, so a handler may subscribe or
                // unsubscribe without a changed-collection error.
                handlers = _handlers.ToArray();
            }
            foreach (var handler in handlers)
            {
                Invoke(handler, value);
            }
        }

        public void Subscribe(EventHandler<T> handler)
        {
            // The latest value is given under the lock, so that a value emitted meanwhile comes after it.
            lock (_lock)
            {
                _handlers.Add(handler);
                if (_hasValue)
                    Invoke(handler, _value);
            }
        }

        public void Unsubscribe(EventHandler<T> handler)
        {
            lock (_lock)
            {
                // Removes only the first equal delegate, so a handler subscribed twice needs two
                // calls.
                _handlers.Remove(handler);
            }
        }

        private void Invoke(EventHandler<T> handler, T value)
        {
            try
            {
                handler(this, value);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in a {typeof(T).Name} event handler", ex);
            }
        }

        public IEnumerator<EventHandler<T>> GetEnumerator()
        {
            lock (_lock)
            {
                // Returns an enumerator over a copy, so callers can enumerate while others
                // subscribe.
                return _handlers.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
