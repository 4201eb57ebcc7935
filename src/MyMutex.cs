using System.Threading;

namespace SelroBex
{
    // reentrant lock shared by the server, the client and the replay threads
    public class MyMutex
    {
        public void Lock()
        {
            // Monitor is per-thread: each Lock needs one Unlock on the same thread.
            Monitor.Enter(this);
        }

        public void Unlock()
        {
            Monitor.Exit(this);
        }
    }
}
