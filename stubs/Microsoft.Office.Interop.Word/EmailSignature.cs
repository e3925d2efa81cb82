// A plain stand-in for Word's interop assembly: Word is a host program that is not on this machine.
namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// The default signature names. They are Word's own settings, not a session's, so they are kept
    /// for the process: a new Application sees what an earlier one set.
    /// </summary>
    public class EmailSignature
    {
        private static string _newMessageSignature = string.Empty;
        private static string _replyMessageSignature = string.Empty;

        public string NewMessageSignature
        {
            get => _newMessageSignature;
            set => _newMessageSignature = value;
        }

        public string ReplyMessageSignature
        {
            get => _replyMessageSignature;
            set => _replyMessageSignature = value;
        }
    }
}
