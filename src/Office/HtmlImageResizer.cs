// SKELETON: to be written (issue 6).
using System.Net.Http;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class HtmlImageResizer
    {
        public HtmlImageResizer(HttpClient httpClient) { }
    }
}
