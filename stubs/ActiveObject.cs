// Stand-in for an outside active-object threading library: a queue of work items run in order,
// either by whoever calls process_tasks (a derived class decides when) or on a worker thread of
// the object's own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace IxteTo.ActiveObject
{
    public delegate void TVoidFunc();

    /// <summary>
    /// A queued piece of work, as handed to ActiveObject._on_new_task.
    /// </summary>
    public interface ITask
    {
    }

    /// <summary>
    /// Work posted with DoAsync or DoSync is queued and run in posting order by process_tasks.
    /// When that happens is up to the derived class, which hears of each new item through
    /// _on_new_task. Work that throws is traced and the queue goes on.
    /// </summary>
    public abstract class ActiveObject : IDisposable
    {
        private sealed class QueuedTask : ITask
        {
            private readonly TVoidFunc m_func;
            private bool m_finished;
            private bool m_ran;

            public QueuedTask(TVoidFunc func)
            {
                m_func = func;
            }

            public void Run()
            {
                try
                {
                    Execute(m_func);
                }
                finally
                {
                    Finish(true);
                }
            }

            /// <summary>
            /// Marks the work as over, run or dropped, and wakes whoever waits for it.
            /// </summary>
            public void Finish(bool ran)
            {
                lock (this)
                {
                    m_ran = ran;
                    m_finished = true;
                    Monitor.PulseAll(this);
                }
            }

            /// <summary>
            /// Waits until the work is over; returns whether it ran (false: it was dropped).
            /// </summary>
            public bool Wait()
            {
                lock (this)
                {
                    while (!m_finished)
                        Monitor.Wait(this);
                    return m_ran;
                }
            }
        }

        /// <summary>
        /// Guards the queue and the closed flag; ActiveObjectOnThread also signals its worker on
        /// it.
        /// </summary>
        internal readonly object m_sync = new object();
        private readonly Queue<QueuedTask> m_tasks = new Queue<QueuedTask>();
        private bool m_closed;

        /// <summary>
        /// Queues the work and returns. Work posted after Stop is dropped.
        /// </summary>
        public void DoAsync(TVoidFunc _func)
        {
            var task = new QueuedTask(_func);
            if (enqueue(task))
                _on_new_task(task);
            else
                Trace.TraceWarning("ActiveObject: work posted after Stop is dropped.");
        }

        /// <summary>
        /// Returns only when the work has run. On the object's own worker thread, and on a
        /// stopped object, the work runs at once on the calling thread.
        /// </summary>
        public void DoSync(TVoidFunc _func)
        {
            if (on_worker_thread())
            {
                Execute(_func);
                return;
            }
            var task = new QueuedTask(_func);
            if (!enqueue(task))
            {
                Execute(_func);
                return;
            }
            _on_new_task(task);
            // A Stop(false) that drops the queued work still leaves the caller's work done.
            if (!task.Wait())
                Execute(_func);
        }

        /// <summary>
        /// Same as Stop(true): what is queued still runs.
        /// </summary>
        public void Stop()
        {
            Stop(true);
        }

        public abstract void Start();

        /// <summary>
        /// Stops taking work; with _execute_all_funcs what is already queued still runs,
        /// otherwise it is dropped.
        /// </summary>
        public abstract void Stop(bool _execute_all_funcs);

        public abstract bool IsActive { get; }

        /// <summary>
        /// Called after each work item is queued, on the posting thread.
        /// </summary>
        protected abstract void _on_new_task(ITask _func);

        public abstract void Dispose();

        /// <summary>
        /// Runs queued work in order until the queue is empty. It may be called again from inside
        /// running work, and then runs what was queued since, still in queue order.
        /// </summary>
        protected void process_tasks()
        {
            QueuedTask task;
            while ((task = dequeue()) != null)
                task.Run();
        }

        private bool enqueue(QueuedTask task)
        {
            lock (m_sync)
            {
                if (m_closed)
                    return false;
                m_tasks.Enqueue(task);
                return true;
            }
        }

        private QueuedTask dequeue()
        {
            lock (m_sync)
                return m_tasks.Count > 0 ? m_tasks.Dequeue() : null;
        }

        /// <summary>
        /// Whether work is queued; call it holding m_sync.
        /// </summary>
        internal bool has_tasks()
        {
            return m_tasks.Count > 0;
        }

        /// <summary>
        /// Opens (false) or closes (true) the queue to new work; call it holding m_sync.
        /// </summary>
        internal void set_closed(bool closed)
        {
            m_closed = closed;
        }

        internal bool is_closed()
        {
            return m_closed;
        }

        /// <summary>
        /// Empties the queue without running it; call it holding m_sync, and then call Finish on
        /// each item returned outside the lock.
        /// </summary>
        internal List<ITask> take_all_tasks()
        {
            var dropped = new List<ITask>(m_tasks);
            m_tasks.Clear();
            return dropped;
        }

        internal static void finish_dropped(List<ITask> dropped)
        {
            foreach (QueuedTask task in dropped)
                task.Finish(false);
        }

        internal virtual bool on_worker_thread()
        {
            return false;
        }

        internal void run_queued()
        {
            process_tasks();
        }

        private static void Execute(TVoidFunc func)
        {
            try
            {
                func();
            }
            catch (Exception ex)
            {
                Trace.TraceError("ActiveObject: work item failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Runs its work on a background worker thread of its own, one item at a time in posting
    /// order.
    /// </summary>
    public class ActiveObjectOnThread : ActiveObject
    {
        private readonly string m_thread_name;
        private Thread m_worker;
        private bool m_disposed;

        public ActiveObjectOnThread(bool start)
            : this(start, "ActiveObjectOnThread")
        {
        }

        internal ActiveObjectOnThread(bool start, string threadName)
        {
            m_thread_name = threadName;
            if (start)
                Start();
        }

        /// <summary>
        /// Starts the worker thread; does nothing when it already runs.
        /// </summary>
        public override void Start()
        {
            lock (m_sync)
            {
                if (m_disposed)
                    throw new ObjectDisposedException(GetType().Name);
                set_closed(false);
                // A worker that was told to stop but has not left yet sees the queue open again
                // and goes on serving it.
                if (m_worker != null)
                    return;
                m_worker = new Thread(worker_loop) { IsBackground = true, Name = m_thread_name };
                m_worker.Start();
            }
        }

        /// <summary>
        /// Closes the queue to new work. With _execute_all_funcs the worker runs what is queued
        /// first; otherwise that is dropped. Called from another thread it returns once the
        /// worker has ended; called from the worker itself it returns at once and the worker ends
        /// after the current item.
        /// </summary>
        public override void Stop(bool _execute_all_funcs)
        {
            Thread worker;
            List<ITask> dropped = null;
            lock (m_sync)
            {
                set_closed(true);
                if (!_execute_all_funcs)
                    dropped = take_all_tasks();
                worker = m_worker;
                Monitor.PulseAll(m_sync);
            }
            if (dropped != null)
                finish_dropped(dropped);
            if (worker == null)
            {
                // Never started: what was queued runs here.
                if (_execute_all_funcs)
                    run_queued();
                return;
            }
            if (worker != Thread.CurrentThread)
                worker.Join();
        }

        /// <summary>
        /// Whether the worker runs and takes new work.
        /// </summary>
        public override bool IsActive
        {
            get
            {
                lock (m_sync)
                    return m_worker != null && !is_closed();
            }
        }

        protected override void _on_new_task(ITask _func)
        {
            lock (m_sync)
                Monitor.PulseAll(m_sync);
        }

        /// <summary>
        /// Stops the worker, running what is queued, and refuses to start again.
        /// </summary>
        public override void Dispose()
        {
            lock (m_sync)
            {
                if (m_disposed)
                    return;
                m_disposed = true;
            }
            Stop(true);
        }

        internal override bool on_worker_thread()
        {
            lock (m_sync)
                return m_worker == Thread.CurrentThread;
        }

        private void worker_loop()
        {
            while (true)
            {
                lock (m_sync)
                {
                    while (!has_tasks() && !is_closed())
                        Monitor.Wait(m_sync);
                    if (!has_tasks())
                    {
                        // Closed and drained: nothing can be queued any more.
                        m_worker = null;
                        return;
                    }
                }
                run_queued();
            }
        }
    }

    /// <summary>
    /// In the host this runs its work on a window's message loop; here it has a worker thread of
    /// its own, like ActiveObjectOnThread.
    /// </summary>
    public class ActiveObjectOnWindowMessages : ActiveObjectOnThread
    {
        public ActiveObjectOnWindowMessages(bool start)
            : base(start, "ActiveObjectOnWindowMessages")
        {
        }
    }
}
