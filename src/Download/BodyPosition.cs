namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Where a rendered body stands within its signature; bodies of one content type are written
    /// in this order.
    /// </summary>
    internal enum BodyPosition
    {
        Top,
        Bottom,
    }
}
