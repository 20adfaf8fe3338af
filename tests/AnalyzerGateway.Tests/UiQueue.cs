using System.Collections.Concurrent;
using System.Threading;

namespace AnalyzerGateway.Tests
{
    /// <summary>
    /// Runs a form's await continuations on the test thread while the test waits and calls Run: Mono's WinForms context posts them to
    /// the thread that touched WinForms first in the process, which may be another test's.
    /// </summary>
    internal sealed class UiQueue : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));

        public void Run()
        {
            while (_posted.TryDequeue(out var posted))
                posted.Item1(posted.Item2);
        }
    }
}
