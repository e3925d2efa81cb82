/*
 * One file attached to a rendered signature: raw bytes, MIME type, content id, file name and an
 * inline flag. It is read-only after construction and filled from the service's JSON through its
 * constructor.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class RenderedAttachment
    {
        public RenderedAttachment(byte[] content, string contentType, string contentId, string name, bool inline)
        {
            Content = content;
            ContentType = contentType;
            ContentId = contentId;
            Name = name;
            Inline = inline;
        }

        public byte[] Content { get; }

        public string ContentId { get; }

        public string ContentType { get; }

        public bool Inline { get; }

        public string Name { get; }
    }
}
