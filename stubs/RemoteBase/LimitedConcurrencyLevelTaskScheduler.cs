// Part of the stand-in for the shared remote contracts assembly.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CYVELIA.AR.Remote.Base
{
    /// <summary>
    /// Runs queued tasks on the thread pool, at most maxDegreeOfParallelism at once, in queue order.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        private readonly int _maxDegreeOfParallelism;
        private int _runningWorkers;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
        {
            if (maxDegreeOfParallelism < 1)
                throw new ArgumentOutOfRangeException("maxDegreeOfParallelism");
            _maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public override int MaximumConcurrencyLevel
        {
            get { return _maxDegreeOfParallelism; }
        }

        protected override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                if (_runningWorkers >= _maxDegreeOfParallelism)
                    return;
                _runningWorkers++;
            }
            ThreadPool.UnsafeQueueUserWorkItem(delegate { RunQueuedTasks(); }, null);
        }

        private void RunQueuedTasks()
        {
            while (true)
            {
                Task next;
                lock (_tasks)
                {
                    if (_tasks.Count == 0)
                    {
                        _runningWorkers--;
                        return;
                    }
                    next = _tasks.First.Value;
                    _tasks.RemoveFirst();
                }
                TryExecuteTask(next);
            }
        }

        /// <summary>
        /// Inline execution would bypass the limit, so tasks always wait for their turn.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_tasks)
            {
                return new List<Task>(_tasks);
            }
        }
    }
}
