using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    /// <summary>
    /// Runs an action until it succeeds or its strategy declines to retry, waiting the strategy's
    /// delay between attempts.
    /// </summary>
    internal sealed class RetryPolicy
    {
        private const string Class = nameof(RetryPolicy);

        private readonly IRetryStrategy _strategy;
        private readonly ITimeProvider _time;

        public RetryPolicy(IRetryStrategy strategy, ITimeProvider time)
        {
            _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
            _time = time ?? throw new ArgumentNullException(nameof(time));
        }

        /// <summary>
        /// Attempts count from 1. The last exception is rethrown when the strategy declines.
        /// </summary>
        public async Task<T> RetryAsync<T>(Func<Task<T>> action, Action<Exception, TimeSpan, int> onRetry, CancellationToken cancel)
        {
            for (var attempt = 1; ; attempt++)
            {
                TimeSpan delay;
                try
                {
                    return await action().ConfigureAwait(false);
                }
                catch (Exception ex) when (_strategy.TryGetRetryDelay(attempt, ex, out delay))
                {
                    Trace.WriteLine(new { Class, Method = nameof(RetryAsync), attempt, delay, Error = ex.Message });
                    onRetry?.Invoke(ex, delay, attempt);
                }

                await _time.DelayAsync(delay, cancel).ConfigureAwait(false);
            }
        }
    }
}
