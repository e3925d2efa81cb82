// A plain stand-in for Word's interop assembly: Word is a host program that is not on this machine.
namespace Microsoft.Office.Interop.Word
{
    /// <summary>A picture in a document.</summary>
    public class InlineShape
    {
        public WdInlineShapeType Type { get; }

        public LinkFormat LinkFormat { get; }
    }
}
