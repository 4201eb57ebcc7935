// Stands in for the Xbox's Thread.SetProcessorAffinity (pins a thread to a hardware thread; nothing to pin here).
using System.Threading;

namespace SelroBex
{
    public static class ThreadExtensions
    {
        public static void SetProcessorAffinity(this Thread thread, params int[] processorNumbers)
        {
        }
    }
}
