// SKELETON stand-in: to be written (issue 6).
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public enum WdInlineShapeType { wdInlineShapeLinkedPicture = 4 }
    public class LinkFormat { public string SourceFullName { get; set; } public bool SavePictureWithDocument { get; set; } }
    public class InlineShape { public WdInlineShapeType Type { get; set; } public LinkFormat LinkFormat { get; set; } }
    public class InlineShapes : IEnumerable { private readonly List<InlineShape> _shapes = new List<InlineShape>(); public IEnumerator GetEnumerator() => _shapes.GetEnumerator(); }
    public class Document { public InlineShapes InlineShapes { get; } = new InlineShapes(); public bool Saved { get; set; } public void Save() { } public void Close(object SaveChanges = null) { } }
    public class EmailSignature { }
    public class EmailOptions { public EmailSignature EmailSignature { get; } = new EmailSignature(); }
}
