/*
 * Runs posted jobs on four background threads that start at the first post, always taking the
 * newest job first. Jobs with a non-empty key are deduplicated case-insensitively, and once more
 * than 5000 are queued the oldest are dropped. Gate guards the queue and key index, and lets idle
 * workers sleep until a post wakes them.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SyraLor
{
    // Bounded UI-initiated work: fixed 4 workers, LIFO, cap 5000.
    internal static class YunFetchWorkers
    {
        private const int Workers = 4;
        private const int MaxQueued = 5000;
        private static readonly object Gate = new object();
        private static readonly LinkedList<KeyValuePair<string, ThreadStart>> Queue =
            new LinkedList<KeyValuePair<string, ThreadStart>>();
        /// <summary>
        /// Index of queued nodes by key, kept in step with Queue so a repost finds its node without
        /// a scan.
        /// </summary>
        private static readonly Dictionary<string, LinkedListNode<KeyValuePair<string, ThreadStart>>> Queued =
            new Dictionary<string, LinkedListNode<KeyValuePair<string, ThreadStart>>>(StringComparer.OrdinalIgnoreCase);
        private static bool _started;

        public static void Post(string key, ThreadStart work)
        {
            if (work == null) return;
            if (key == null) key = "";
            lock (Gate)
            {
                if (key.Length > 0)
                {
                    LinkedListNode<KeyValuePair<string, ThreadStart>> old;
                    if (Queued.TryGetValue(key, out old))
                    {
                        // A repeated key only moves the existing node to the front; the new
                        // delegate is discarded.
                        Queue.Remove(old);
                        Queue.AddFirst(old);
                        return;
                    }
                }
                var add = Queue.AddFirst(new KeyValuePair<string, ThreadStart>(key, work));
                if (key.Length > 0) Queued[key] = add;
                // The tail holds the oldest entries, so a 5001st post drops the earliest job that
                // was never bumped.
                while (Queue.Count > MaxQueued)
                {
                    var drop = Queue.Last;
                    Queue.RemoveLast();
                    if (drop.Value.Key.Length > 0) Queued.Remove(drop.Value.Key);
                }
                // Checked inside the lock, so only one set of workers is ever created.
                if (!_started)
                {
                    _started = true;
                    for (int i = 0; i < Workers; i++)
                    {
                        Thread t = new Thread(Loop);
                        t.IsBackground = true;
                        t.Name = "yun-fetch-ui";
                        t.Start();
                    }
                }
                Monitor.PulseAll(Gate);
            }
        }

        private static void Loop()
        {
            for (;;)
            {
                ThreadStart job;
                lock (Gate)
                {
                    while (Queue.Count == 0) Monitor.Wait(Gate);
                    KeyValuePair<string, ThreadStart> item = Queue.First.Value;
                    Queue.RemoveFirst();
                    // Clearing the key here lets the same key be posted again while its job runs.
                    if (item.Key.Length > 0) Queued.Remove(item.Key);
                    job = item.Value;
                }
                // Exceptions are swallowed so a failing job cannot end the worker thread.
                try { job(); } catch { }
            }
        }
    }
}
