namespace Melmeto.CloudSignatureUpdateAgent
{
    using Auth;

    /// <summary>
    /// Retries silent sign-in in the background while the sign-in window is open.
    /// </summary>
    internal interface IBackgroundSignin
    {
        IAuthenticationResult AuthenticationResult { get; }

        void Start(AzureApplication azureApplication, string sender);

        void Stop();
    }
}
