// Stand-in for the host's Core assembly: the event hub by which modules tell each other of changes.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Core
{
    public class EventCenter
    {
        public static EventCenter Instance { get; } = new EventCenter();

        private readonly Dictionary<string, List<Action<object>>> _handlers = new Dictionary<string, List<Action<object>>>();

        public void Subscribe(string name, Action<object> handler)
        {
            if (!_handlers.TryGetValue(name, out var handlers)) _handlers[name] = handlers = new List<Action<object>>();
            handlers.Add(handler);
        }

        /// <summary>
        /// Calls the handlers added for the name, on a pool thread when isAsync; with none, nothing happens.
        /// </summary>
        public void Publish(string name, object data, bool isAsync)
        {
            if (!_handlers.TryGetValue(name, out var handlers)) return;
            foreach (var handler in handlers)
            {
                if (isAsync) Task.Run(() => handler(data));
                else handler(data);
            }
        }
    }
}
