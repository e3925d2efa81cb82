/*
 * A signature returned by the service, with its id, name, rendered bodies, attachments and a
 * read-only flag, all built from JSON through the constructor. Name is the only property with a
 * setter, so it alone can change after deserialization.
 */
using System;
using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class RenderedSignature
    {
        public RenderedSignature(Guid id, string name, IReadOnlyCollection<RenderedBody> bodies, IReadOnlyCollection<RenderedAttachment> attachments, bool readOnly)
        {
            Id = id;
            Bodies = bodies;
            Attachments = attachments;
            ReadOnly = readOnly;
            Name = name;
        }

        public IReadOnlyCollection<RenderedAttachment> Attachments { get; }

        public IReadOnlyCollection<RenderedBody> Bodies { get; }

        public Guid Id { get; }

        public string Name { get; set; }

        public bool ReadOnly { get; }
    }
}
