/*
 * Picks the Azure application to sign in with for a region. It looks the region up in a map and
 * falls back to one global application when the region has no entry.
 */
using Melmeto.CloudSignatureUpdateAgent.Download;
using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    sealed class ApplicationPicker : IApplicationPicker
    {
        readonly IReadOnlyDictionary<string, AzureApplication> _applications;
        readonly AzureApplication _globalApplication;

        public ApplicationPicker(AzureApplication globalApplication, IReadOnlyDictionary<string, AzureApplication> applications)
        {
            _globalApplication = globalApplication;
            _applications = applications;
        }

        public AzureApplication GetApplication(string region)
        {
            // A region mapped to null is treated like a missing one. So null comes back only when
            // the global application itself is null.
            if (!_applications.TryGetValue(region, out AzureApplication application) || application == null)
            {
                return _globalApplication;
            }

            return application;
        }
    }
}
