// A plain stand-in for Word's interop assembly: Word is a host program that is not on this machine.
namespace Microsoft.Office.Interop.Word
{
    /// <summary>The kind of a picture in a document, with Word's value.</summary>
    public enum WdInlineShapeType
    {
        wdInlineShapeLinkedPicture = 4,
    }
}
