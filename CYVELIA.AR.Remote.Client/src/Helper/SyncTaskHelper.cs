/*
 * Runs a call synchronously on the caller's thread and, when it throws, rethrows the wrapped inner
 * exception in place of its wrapper.
 */
using System;


namespace CYVELIA.AR.Remote.Client.Helper
{
    /// <summary>
    /// Helper, which wrapps syncronious calls to excpections or to get a clean stack trace
    /// </summary>
    internal static class SyncTaskHelper
    {
        public static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {

                // An exception without an inner one is rethrown unchanged, with its original stack
                // trace.
                if (e.InnerException != null)
                    throw e.InnerException;
                else
                    throw;
            }
        }

        public static TResult Call<TResult>(Func<TResult> function)
        {
            try
            {
                return function();
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                    throw e.InnerException;
                else
                    throw;
            }
        }
    }
}
