namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// Keeps the serialized token cache between runs.
    /// </summary>
    internal interface ITokenStore
    {
        /// <summary>
        /// Whether the stored cache is in MSAL's format; kept with the store.
        /// </summary>
        bool IsMsal { get; set; }

        /// <summary>
        /// The stored cache, or an empty array when nothing is stored.
        /// </summary>
        byte[] LoadCache();

        void SaveCache(byte[] cache);
    }
}
