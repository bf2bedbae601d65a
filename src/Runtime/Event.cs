/*
 * Event node whose methods manage a caller-supplied handler list. AddHandler appends an EventInfo
 * unless an equal one is present. SignToRemove blanks a matching entry in place, and CleanDestroys
 * later drops entries whose instance is null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Mivalix.Runtime
{
    [Serializable]
    public class Event : Assembly
    {
        public Event()
        {
            this.kind = AssemblyKind.Event;
        }

        public void AddHandler(List<EventInfo> handlers, AssemblyInstance assemblyInstance, Method method, bool isNetwork)
        {
            EventInfo ei;
            ei.assemblyInstance = assemblyInstance;
            ei.method = method;
            ei.isNetwork = isNetwork;
            if (!handlers.Contains(ei))
            {
                handlers.Add(ei);
            }
        }

        public void SignToRemove(List<EventInfo> handlers, AssemblyInstance assemblyInstance, Method method)
        {
            int index = handlers.FindIndex(x =>
            {
                return x.assemblyInstance == assemblyInstance && x.method == method;
            });

            // Blanking keeps list length and positions unchanged until CleanDestroys runs; only
            // the first match is blanked.
            if (index > -1)
                handlers[index] = default;
        }

        public void CleanDestroys(List<EventInfo> handlers)
        {
            // Walks backwards so RemoveAt never shifts an unvisited entry.
            for (int i = handlers.Count - 1; i >= 0; i--)
            {
                if (handlers[i].assemblyInstance == null)
                    handlers.RemoveAt(i);
            }
        }
    }
}
