using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaVel
{
    /// <summary>
    /// The one STA thread that every licence's COM calls run on. The first Acquire starts it and
    /// the last Release ends it.
    /// </summary>
    internal class ComThread
    {
        private static readonly object _syncRoot = new object();
        private static ComThread _instance;
        private int _acquireCount;

        private ComThread()
        {
            Dispatcher = new ComThreadDispatcher();
        }

        public ComThreadDispatcher Dispatcher { get; }

        public static ComThread Acquire()
        {
            lock (_syncRoot)
            {
                if (_instance == null)
                {
                    _instance = new ComThread();
                }
                _instance._acquireCount++;
                return _instance;
            }
        }

        public void Release()
        {
            lock (_syncRoot)
            {
                if (--_acquireCount == 0)
                {
                    _instance = null;
                    Dispatcher.Shutdown();
                }
            }
        }
    }

    /// <summary>
    /// Runs queued work, in order, on its own STA thread.
    /// </summary>
    internal class ComThreadDispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public ComThreadDispatcher()
        {
            _thread = new Thread(() =>
            {
                foreach (var work in _queue.GetConsumingEnumerable())
                {
                    work();
                }
            });
            _thread.IsBackground = true;
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        public void Invoke(Action work) => Invoke<object>(() =>
        {
            work();
            return null;
        });

        /// <summary>
        /// Waits for the work; on the dispatcher's own thread it runs at once. Its exception
        /// reaches the caller.
        /// </summary>
        public T Invoke<T>(Func<T> work) => Thread.CurrentThread == _thread ? work() : InvokeAsync(work).Result;

        public ComThreadOperation<T> InvokeAsync<T>(Func<T> work)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _queue.Add(() =>
            {
                try
                {
                    completion.SetResult(work());
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            });
            return new ComThreadOperation<T>(completion.Task);
        }

        /// <summary>
        /// Lets the queued work finish, then ends the thread.
        /// </summary>
        internal void Shutdown()
        {
            _queue.CompleteAdding();
            if (Thread.CurrentThread != _thread)
            {
                _thread.Join();
            }
        }
    }

    internal class ComThreadOperation<T>
    {
        public ComThreadOperation(Task<T> task)
        {
            Task = task;
        }

        /// <summary>
        /// Completes with the work's result, or faults with its exception.
        /// </summary>
        public Task<T> Task { get; }

        /// <summary>
        /// Waits for the work and throws its exception as it was thrown.
        /// </summary>
        public T Result => Task.GetAwaiter().GetResult();
    }
}
