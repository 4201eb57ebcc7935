// Stands in for the IAsyncResult of the Xbox-only XNA asynchronous calls; most complete at once, calling back on the caller's thread,
// the on-screen keyboard's when its line is read.
using System;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    internal class CompletedAsyncResult : IAsyncResult
    {
        readonly ManualResetEvent completed = new ManualResetEvent(false);

        public object Result;

        CompletedAsyncResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return completed; } }
        public bool CompletedSynchronously { get; private set; }
        public bool IsCompleted { get; private set; }

        public static IAsyncResult Complete(object result, AsyncCallback callback, object state)
        {
            CompletedAsyncResult r = new CompletedAsyncResult(state);
            r.CompletedSynchronously = true;
            r.Finish(result, callback);
            return r;
        }

        public static CompletedAsyncResult Pending(object state)
        {
            return new CompletedAsyncResult(state);
        }

        public void Finish(object result, AsyncCallback callback)
        {
            Result = result;
            IsCompleted = true;
            completed.Set();
            if (callback != null)
            {
                callback(this);
            }
        }

        public static object End(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
            return ((CompletedAsyncResult)result).Result;
        }
    }
}
