/*
 * Supplies the real clock and delays: Delay blocks the calling thread, while DelayAsync returns a
 * task that cancellation can end early.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    internal sealed class TimeProvider : ITimeProvider
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
        public void Delay(TimeSpan delay) => Thread.Sleep(delay);
        public Task DelayAsync(TimeSpan delay, CancellationToken cancel) => Task.Delay(delay, cancel);
    }
}
