using System;

namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    /// <summary>
    /// Decides whether a failed attempt is retried, and after what delay.
    /// </summary>
    internal interface IRetryStrategy
    {
        /// <param name="attempt">The number of the attempt that failed, counting from 1.</param>
        bool TryGetRetryDelay(int attempt, Exception exception, out TimeSpan delay);
    }
}
