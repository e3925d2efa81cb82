using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using Melmeto.CloudSignatureUpdateAgent.Registry;
using Microsoft.Win32;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// Outlook's settings in the registry: its version, its signatures folder, the addresses of
    /// its profiles and the values the agent changes.
    /// </summary>
    internal sealed class OutlookRegistryEditor
    {
        private const string CurrentVersionKeyPath = @"Outlook.Application\CurVer";
        private const string DefaultSignaturesFolderName = "Signatures";
        private static readonly Regex CurrentVersionRegex = new Regex(@"^Outlook\.Application\.(\d+)$");

        private readonly IRegistry _registry;

        public OutlookRegistryEditor(IRegistry registry)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <summary>
        /// The installed Outlook's version, such as "16.0", from the ProgID that Outlook registers.
        /// Throws when Outlook is not registered.
        /// </summary>
        public string OutlookVersion
        {
            get
            {
                if (!_registry.KeyExists(RegistryHive.ClassesRoot, CurrentVersionKeyPath))
                {
                    throw new InvalidOperationException(string.Format(Resources.OutlookVersionRegistryKeyDoesNotExist, CurrentVersionKeyPath, RegistryHive.ClassesRoot, RegistryView.Default));
                }

                var value = _registry.GetValue(RegistryHive.ClassesRoot, CurrentVersionKeyPath, string.Empty) as string;
                if (value == null)
                {
                    throw new InvalidOperationException(string.Format(Resources.OutlookVersionRegistryKeyHasNoValue, "(Default)", CurrentVersionKeyPath));
                }

                var match = CurrentVersionRegex.Match(value);
                if (!match.Success)
                {
                    throw new InvalidOperationException(string.Format(Resources.OutlookVersionRegistryKeyHasInvalidValue, CurrentVersionKeyPath, value));
                }

                return match.Groups[1].Value + ".0";
            }
        }

        /// <summary>
        /// The folder Outlook reads signatures from: the folder named in Office's general settings
        /// (localized, "Signatures" where none is named) under the user's roaming Microsoft folder.
        /// </summary>
        public string SignaturesFolderPath
        {
            get
            {
                var name = _registry.GetValue(RegistryHive.CurrentUser, OfficeKeyPath(@"Common\General"), "Signatures") as string;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft",
                    string.IsNullOrEmpty(name) ? DefaultSignaturesFolderName : name);
            }
        }

        // SKELETON below: to be written (issue 6).
        public int? DisableRoamingSignatures { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int? DisableRoamingSignaturesBackup { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public IEnumerable<Tuple<string, string, bool>> GetProfileAddresses(bool includeAdditionalMailboxes) => throw new NotImplementedException();

        /// <summary>
        /// A key under the installed Office version's settings of the current user.
        /// </summary>
        private string OfficeKeyPath(string subKeyPath) => @"Software\Microsoft\Office\" + OutlookVersion + @"\" + subKeyPath;
    }
}
