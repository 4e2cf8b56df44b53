/*
 * Keeps one combined delegate per event type: StartListening adds a listener to it, StopListening
 * removes one, and TriggerEvent calls the delegate stored under the event's runtime type, so
 * listeners of a base type don't hear derived events. The first instance to wake becomes Instance
 * and clears it when destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LEGO.Base
{
    /// <summary>
    /// Hands each event to the listeners of its exact type. Instance is null until one is in the
    /// scene, so callers check it.
    /// </summary>
    public class EventManager : MonoBehaviour
    {
        public static EventManager Instance { get; private set; }

        readonly Dictionary<Type, Delegate> _listeners = new Dictionary<Type, Delegate>();

        void Awake()
        {
            if (Instance == null)
                Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        public void StartListening<T>(Action<T> listener) where T : GameEvent
        {
            _listeners.TryGetValue(typeof(T), out Delegate current);
            // When the type has no entry yet, current is null and Combine gives back the listener
            // itself.
            _listeners[typeof(T)] = Delegate.Combine(current, listener);
        }

        public void StopListening<T>(Action<T> listener) where T : GameEvent
        {
            if (_listeners.TryGetValue(typeof(T), out Delegate current))
                _listeners[typeof(T)] = Delegate.Remove(current, listener);
        }

        public void TriggerEvent(GameEvent gameEvent)
        {
            // Removing the last listener leaves a null entry under the type, hence the null check.
            if (_listeners.TryGetValue(gameEvent.GetType(), out Delegate listeners))
                listeners?.DynamicInvoke(gameEvent);
        }
    }
}
