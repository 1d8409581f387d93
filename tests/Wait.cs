using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Waits, at most ten seconds, for what the instrument reports later.
    /// </summary>
    internal static class Wait
    {
        /// <summary>
        /// Starts an operation with a callback and returns what the callback first receives.
        /// </summary>
        public static T For<T>(Action<Action<T>> start)
        {
            var received = new TaskCompletionSource<T>();
            start(value => received.TrySetResult(value));
            Assert.True(received.Task.Wait(10000), "The callback was not called.");
            return received.Task.Result;
        }

        public static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "The condition was not met in time.");
                Thread.Sleep(20);
            }
        }
    }
}
