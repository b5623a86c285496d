/*
 * Holds a Thread built from the delegate; it is not started here.
 */
using System.Threading;

namespace Ixviro.Cornerstone.Common
{
    public class TrackedThread
    {
        public TrackedThread(ThreadStart threadStart)
        {
            Thread = new Thread(threadStart);
        }

        public Thread Thread { get; private set; }
    }
}
