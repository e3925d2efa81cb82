using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    /// <summary>
    /// The clock and the waits of the agent.
    /// </summary>
    internal interface ITimeProvider
    {
        DateTimeOffset UtcNow { get; }

        void Delay(TimeSpan delay);

        Task DelayAsync(TimeSpan delay, CancellationToken cancel);
    }
}
