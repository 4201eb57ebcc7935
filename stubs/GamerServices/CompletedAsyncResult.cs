// Stands in for the IAsyncResult of the Xbox-only XNA asynchronous calls; they complete at once, calling back on the caller's thread.
using System;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    internal class CompletedAsyncResult : IAsyncResult
    {
        static readonly ManualResetEvent completed = new ManualResetEvent(true);

        public readonly object Result;

        CompletedAsyncResult(object result, object state)
        {
            Result = result;
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return completed; } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }

        public static IAsyncResult Complete(object result, AsyncCallback callback, object state)
        {
            CompletedAsyncResult r = new CompletedAsyncResult(result, state);
            if (callback != null)
            {
                callback(r);
            }
            return r;
        }

        public static object End(IAsyncResult result)
        {
            return ((CompletedAsyncResult)result).Result;
        }
    }
}
