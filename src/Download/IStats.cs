using System;
using System.Net.Mail;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Collects the outcome of each address during one update pass.
    /// </summary>
    internal interface IStats
    {
        void SetDownloadedCount(MailAddress address, int count);

        void SetError(MailAddress address, Exception exception);

        void SetStatus(MailAddress address, AddressStatus status);
    }
}
