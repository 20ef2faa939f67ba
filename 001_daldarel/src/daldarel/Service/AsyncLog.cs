/*
 * Writes log entries to a file on a background thread. push enqueues under the queue's lock and
 * wakes the writer. The writer takes the whole queue as a batch, writes each entry as time, type
 * and lines joined by newlines, then flushes the file. The queue doubles as the monitor for every
 * wait: flush blocks until the queue is empty and no batch is being written. close flushes, sets
 * closed and joins the thread.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace daldarel.Service
{
    /// <summary>
    /// Log's writer: entries are queued by push and appended to the file by a background thread,
    /// one text record each.
    /// </summary>
    public class AsyncLog
    {
        public class Info
        {
            public LogType Type;
            public System.DateTime Time;
            public object[] Lines;

            public Info(LogType type, System.DateTime time, object[] lines)
            {
                Type = type;
                Time = time;
                Lines = lines;
            }
        }

        readonly string path;
        readonly Queue<Info> queue = new Queue<Info>();
        readonly Thread writer;
        /// <summary>
        /// Set while a batch is written outside the lock; by then the queue is already empty, so
        /// flush must also wait on this.
        /// </summary>
        bool writing = false;
        bool closed = false;

        public AsyncLog(string path)
        {
            this.path = path;
            writer = new Thread(Run);
            writer.IsBackground = true;
            writer.Start();
        }

        public void push(Info info)
        {
            lock (queue)
            {
                queue.Enqueue(info);
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// Returns once everything pushed so far is in the file.
        /// </summary>
        public void flush()
        {
            lock (queue)
            {
                // Checking IsAlive keeps flush from waiting forever once the writer thread has
                // ended.
                while ((queue.Count > 0 || writing) && writer.IsAlive)
                {
                    Monitor.Wait(queue);
                }
            }
        }

        public void close()
        {
            flush();
            lock (queue)
            {
                closed = true;
                Monitor.PulseAll(queue);
            }
            writer.Join();
        }

        void Run()
        {
            using (var file = new StreamWriter(path, true, Encoding.UTF8))
            {
                while (true)
                {
                    Info[] batch;
                    lock (queue)
                    {
                        while (queue.Count == 0 && !closed)
                        {
                            Monitor.Wait(queue);
                        }
                        // The queue is empty here only when closed is set, so the using block
                        // closes the file and the thread ends; entries still queued are written
                        // before that.
                        if (queue.Count == 0)
                        {
                            return;
                        }
                        batch = queue.ToArray();
                        queue.Clear();
                        writing = true;
                    }
                    foreach (Info info in batch)
                    {
                        file.Write(info.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        file.Write(" [" + info.Type + "] ");
                        file.WriteLine(string.Join("\n", info.Lines));
                    }
                    file.Flush();
                    lock (queue)
                    {
                        writing = false;
                        Monitor.PulseAll(queue);
                    }
                }
            }
        }
    }
}
