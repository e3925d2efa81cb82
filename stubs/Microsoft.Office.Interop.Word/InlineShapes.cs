// A plain stand-in for Word's interop assembly: Word is a host program that is not on this machine.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>The pictures of a document; the stand-in reads none from the file.</summary>
    public class InlineShapes : IEnumerable
    {
        private readonly List<InlineShape> _shapes = new List<InlineShape>();

        public IEnumerator GetEnumerator() => _shapes.GetEnumerator();
    }
}
