using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using WebSocketSharp;

namespace TorviLor.Utils
{
    public static class ExtensionMethods
    {
        public static int Remove<T>(this ObservableCollection<T> coll, Func<T, bool> condition)
        {
            // The matches are collected first, so the collection is not changed while it is being
            // enumerated. Returns how many items were removed.
            List<T> itemsToRemove = coll.Where(condition).ToList();

            foreach (var itemToRemove in itemsToRemove)
            {
                coll.Remove(itemToRemove);
            }

            return itemsToRemove.Count;
        }

        private static readonly FieldInfo MessageQueue =
            typeof(WebSocketSharp.WebSocket).GetField("_messageEventQueue", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Takes, one at a time, the messages that came while a session was opening. websocket-sharp
        /// hands those on by BeginInvoke once OnOpen returns, which .NET lacks, and drops the session.
        /// </summary>
        public static IEnumerable<MessageEventArgs> EarlyMessages(this WebSocketSharp.WebSocket webSocket)
        {
            var queue = (Queue<MessageEventArgs>) MessageQueue.GetValue(webSocket);
            while (true)
            {
                MessageEventArgs message;
                lock (((ICollection) queue).SyncRoot)
                {
                    if (queue.Count == 0)
                    {
                        yield break;
                    }

                    message = queue.Dequeue();
                }

                yield return message;
            }
        }
    }
}
