// A plain stand-in for Word's interop assembly: Word is a host program that is not on this machine.
namespace Microsoft.Office.Interop.Word
{
    /// <summary>Where a linked picture comes from, and whether it is saved with the document.</summary>
    public class LinkFormat
    {
        public string SourceFullName { get; set; }

        public bool SavePictureWithDocument { get; set; }
    }
}
