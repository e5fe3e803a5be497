// Stand-in for GTFO-API's network events: an event is registered by name; what this client sends
// is printed, and the host delivers what the other players send.
using System;
using System.Collections.Generic;

namespace GTFO.API
{
    public static class NetworkAPI
    {
        private static readonly Dictionary<string, Action<ulong, byte[]>> events = new();

        public static void RegisterFreeSizedEvent(string eventName, Action<ulong, byte[]> onReceive)
        {
            if (events.ContainsKey(eventName)) throw new ArgumentException("Event " + eventName + " is already registered");
            events[eventName] = onReceive;
        }

        public static void InvokeFreeSizedEvent(string eventName, byte[] payload)
        {
            if (!events.ContainsKey(eventName)) throw new ArgumentException("Event " + eventName + " is not registered");
            Console.Out.WriteLine("NETWORK_SEND " + eventName + " [" + string.Join(", ", payload) + "]");
        }

        /// <summary>The host's part: a payload from another player arrives.</summary>
        public static void Deliver(string eventName, ulong sender, byte[] payload)
        {
            if (events.TryGetValue(eventName, out var handler)) handler(sender, payload);
        }

        /// <summary>The host's part: a new game session starts with no events.</summary>
        public static void Reset() => events.Clear();
    }
}
