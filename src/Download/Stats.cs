/*
 * Records, per address, the last status, downloaded count and error reported during a pass, and
 * formats them as text. Keys are the bare address strings compared case-insensitively, so reports
 * for differently cased spellings of one address land in the same entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// The outcome of each address in one update pass; <see cref="ToString"/> gives one line per
    /// address for the pass's closing entry.
    /// </summary>
    internal sealed class Stats : IStats
    {
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Exception> _errors = new Dictionary<string, Exception>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AddressStatus> _statuses = new Dictionary<string, AddressStatus>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each setter overwrites any earlier value for the address, and display names play no part
        /// because only the address string is the key.
        /// </summary>
        public void SetDownloadedCount(MailAddress address, int count) => _counts[address.Address] = count;

        public void SetError(MailAddress address, Exception exception) => _errors[address.Address] = exception;

        public void SetStatus(MailAddress address, AddressStatus status) => _statuses[address.Address] = status;

        public override string ToString()
        {
            return string.Join(Environment.NewLine, _statuses.Select(s =>
                s.Key + ": " + s.Value
                + (_counts.TryGetValue(s.Key, out var count) ? " (" + count + " signatures)" : string.Empty)
                + (_errors.TryGetValue(s.Key, out var error) ? " (" + error.Message + ")" : string.Empty)));
        }
    }
}
