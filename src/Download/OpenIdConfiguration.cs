/*
 * Json.NET fills the mapped string fields of an OpenID discovery document, and the ignored
 * properties recompute values from them on each read. Authority keeps the authorization endpoint
 * up to its first path segment, TenantId takes a GUID from the issuer, and IsError flags a
 * non-empty error.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal sealed class OpenIdConfiguration
    {
        private static readonly Regex GuidRegex = new Regex("[0-9a-fA-F]{8}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{12}");
        private static readonly Regex TenantAuthorityRegex = new Regex("^(.*?://.*?/.*?)/");

        [JsonIgnore]
        public string Authority
        {
            get
            {
                var tenantAuthorityMatch = TenantAuthorityRegex.Match(AuthorizationEndpoint);
                return tenantAuthorityMatch.Success ? tenantAuthorityMatch.Groups[1].Value : null;
            }
        }

        [JsonIgnore]
        public bool IsError => !String.IsNullOrEmpty(Error);

        [JsonIgnore]
        public Guid? TenantId
        {
            get
            {
                // The pattern is unanchored and accepts either letter case, so the first
                // GUID-shaped run anywhere in the issuer wins, and Guid.Parse accepts that
                // hyphenated form.
                var guidMatch = GuidRegex.Match(Issuer);
                return guidMatch.Success ? Guid.Parse(guidMatch.Value) : (Guid?)null;
            }
        }

        [JsonProperty("authorization_endpoint")]
        public string AuthorizationEndpoint { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }

        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        [JsonProperty("tenant_region_scope")]
        public string TenantRegionScope { get; set; }
    }
}
