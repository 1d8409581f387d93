/*
 * Runs client callbacks on one shared task factory and routes their failures to two settable
 * hooks. The void Call fires and forgets: if the action faults, the optional done handler gets an
 * AsyncStatus with the inner exception, then a SocketException goes to OnConnectionClosed when
 * that is set, and anything else goes to OnError. The generic Call blocks until its function and
 * the same routing have finished, then hands back the completed task.
 */
using System;
using System.Threading.Tasks;

using CYVELIA.AR.Remote.Base;
using System.Net.Sockets;

namespace CYVELIA.AR.Remote.Client.Helper
{
    internal static class AsyncTaskHelper
    {
        /// <summary>
        /// Built with a concurrency limit of 1, so work queued through it runs one item at a time.
        /// </summary>
        private static readonly TaskFactory _taskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(1));
        public static TaskFactory TaskFactory
        {
            get { return _taskFactory; }
        }

        public static Action<Exception> OnError { get; set; }

        /// <summary>
        /// Takes a SocketException fault in place of OnError; while it is unset, socket errors go
        /// to OnError.
        /// </summary>
        public static Action OnConnectionClosed { get; set; }

        public static void Call(Action action, Action<AsyncStatus> ehTaskDone = null)
        {
            // Only a faulted task reaches the continuation, so a successful action reports
            // nothing, not even to ehTaskDone.
            TaskFactory.StartNew(action).ContinueWith(tsk =>
            {
                if (tsk.Exception == null)
                {
                    if (OnError != null) OnError(new Exception("Unknown error in task"));
                }
                else
                {
                    if (ehTaskDone != null) ehTaskDone(new AsyncStatus(tsk.Exception.InnerException));

                    if (tsk.Exception.InnerException is SocketException && OnConnectionClosed != null)
                        OnConnectionClosed();
                    else if (OnError != null)
                    {
                        OnError(tsk.Exception.InnerException);
                    }
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Blocks the caller until the function and its error handling finish; on a fault, reading
        /// Result rethrows, so Wait throws an AggregateException. Called from a callback on the
        /// worker, the function runs beside it, since queued behind it, it would never start.
        /// </summary>
        public static Task<TResult> Call<TResult>(Func<TResult> function)
        {
            var started = TaskScheduler.Current == TaskFactory.Scheduler ? Task.Run(function) : TaskFactory.StartNew(function);
            var tsk = started.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    if (t.Exception == null)
                    {
                        if (OnError != null) OnError(new Exception("Unknown error in task"));
                    }
                    else
                    {
                        if (t.Exception.InnerException is SocketException && OnConnectionClosed != null)
                            OnConnectionClosed();
                        else if (OnError != null)
                        {
                            OnError(t.Exception.InnerException);
                        }
                    }
                }
                return t.Result;
            }, TaskScheduler.Default);
            tsk.Wait();
            return tsk;
        }
    }
}
