/*
 * One rendered form of a signature's content with its content type and a BodyPosition. A signature
 * holds a collection of these.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class RenderedBody
    {
        public RenderedBody(string content, string contentType, BodyPosition position)
        {
            Content = content;
            ContentType = contentType;
            Position = position;
        }

        public string Content { get; }

        public string ContentType { get; }

        public BodyPosition Position { get; }
    }
}
