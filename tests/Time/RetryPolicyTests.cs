using System;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Time;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests.Time
{
    public class RetryPolicyTests
    {
        [Fact]
        public async Task Smoke()
        {
            var policy = new RetryPolicy(new Melmeto.CloudSignatureUpdateAgent.Download.SignatureDownloader.SilentAuthRetryStrategy(2, TimeSpan.Zero), new TimeProvider());
            Assert.Equal(1, await policy.RetryAsync(() => Task.FromResult(1), null, CancellationToken.None));
        }
    }
}
