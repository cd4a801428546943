// Stand-in for the IxteTo active-object threading library: a queue of work run in order.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace IxteTo.ActiveObject
{
    public delegate void TVoidFunc();

    public interface ITask
    {
    }

    public abstract class ActiveObject : IDisposable
    {
        internal class Task : ITask
        {
            public TVoidFunc Func;
            public ManualResetEvent Done;
        }

        /// The object whose work the current thread is running.
        [ThreadStatic]
        private static ActiveObject s_running;

        /// The queue; it is also the lock of the derived classes' state.
        internal readonly Queue<Task> m_tasks = new Queue<Task>();

        /// Queues the work; when the object is not active the work is dropped.
        public void DoAsync(TVoidFunc _func)
        {
            post(new Task { Func = _func });
        }

        /// Returns when the work has run: on the object's own thread, or when the object is not
        /// active, it runs at once on the calling thread.
        public void DoSync(TVoidFunc _func)
        {
            var task = new Task { Func = _func, Done = new ManualResetEvent(false) };
            if (s_running == this || !post(task))
                run(task);
            task.Done.WaitOne();
            task.Done.Close();
        }

        public void Stop()
        {
            Stop(true);
        }

        public abstract void Start();
        public abstract void Stop(bool _execute_all_funcs);
        public abstract bool IsActive { get; }
        protected abstract void _on_new_task(ITask _func);
        public abstract void Dispose();

        /// Runs the queued work in order until the queue is empty; the work may call it again.
        protected void process_tasks()
        {
            ActiveObject outer = s_running;
            s_running = this;
            for (Task task = next(); task != null; task = next())
                run(task);
            s_running = outer;
        }

        private bool post(Task task)
        {
            lock (m_tasks)
            {
                if (!IsActive)
                    return false;
                m_tasks.Enqueue(task);
            }
            _on_new_task(task);
            return true;
        }

        private Task next()
        {
            lock (m_tasks)
                return m_tasks.Count > 0 ? m_tasks.Dequeue() : null;
        }

        private static void run(Task task)
        {
            try
            {
                task.Func();
            }
            catch (Exception ex)
            {
                Trace.TraceError("ActiveObject task failed: " + ex);
            }
            if (task.Done != null)
                task.Done.Set();
        }
    }

    public class ActiveObjectOnThread : ActiveObject
    {
        private Thread m_worker;

        public ActiveObjectOnThread(bool start)
        {
            if (start)
                Start();
        }

        public override void Start()
        {
            if (m_worker != null)
                return;
            m_worker = new Thread(work) { IsBackground = true };
            m_worker.Start();
        }

        /// Takes no more work; the worker runs what is queued and ends. With false the queued
        /// DoAsync work is skipped (DoSync callers still get theirs run).
        public override void Stop(bool _execute_all_funcs)
        {
            Thread worker;
            lock (m_tasks)
            {
                foreach (Task task in m_tasks)
                {
                    if (!_execute_all_funcs && task.Done == null)
                        task.Func = delegate { };
                }
                worker = m_worker;
                m_worker = null;
                Monitor.Pulse(m_tasks);
            }
            if (worker != null && worker != Thread.CurrentThread)
                worker.Join();
        }

        public override bool IsActive
        {
            get { return m_worker != null; }
        }

        protected override void _on_new_task(ITask _func)
        {
            lock (m_tasks)
                Monitor.Pulse(m_tasks);
        }

        public override void Dispose()
        {
            Stop(true);
        }

        private void work()
        {
            while (true)
            {
                lock (m_tasks)
                {
                    while (m_tasks.Count == 0 && m_worker == Thread.CurrentThread)
                        Monitor.Wait(m_tasks);
                    if (m_tasks.Count == 0)
                        return;
                }
                process_tasks();
            }
        }
    }

    /// In the host this runs on a window's message loop; here on a worker thread of its own.
    public class ActiveObjectOnWindowMessages : ActiveObjectOnThread
    {
        public ActiveObjectOnWindowMessages(bool start)
            : base(start)
        {
        }
    }
}
