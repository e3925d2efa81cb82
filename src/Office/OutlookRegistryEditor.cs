using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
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
        private const string Class = nameof(OutlookRegistryEditor);
        private const string CurrentVersionKeyPath = @"Outlook.Application\CurVer";
        private const string DefaultSignaturesFolderName = "Signatures";
        private const string ProfilesKeyPath = @"Outlook\Profiles";
        private const string SetupKeyPath = @"Outlook\Setup";
        private const string MailSettingsKeyPath = @"Common\MailSettings";
        private const string AgentKeyPath = @"Software\Melmeto\CloudSignatureUpdateAgent";
        /// <summary>
        /// The profile's key that holds one subkey per mail account.
        /// </summary>
        private const string AccountsKeyName = "9375CFF0413111d3B88A00104B2A6676";
        private const string AccountEmailValueName = "Email";
        /// <summary>
        /// PR_PROFILE_TYPE of a MAPI section; <see cref="DelegateProfileType"/> marks a mailbox
        /// opened beside the profile's own.
        /// </summary>
        private const string ProfileTypeValueName = "00036601";
        private const int DelegateProfileType = 2;
        private const string SmtpAddressValueName = "001f6641";
        private const string DisableRoamingSignaturesValueName = "DisableRoamingSignaturesTemporaryToggle";
        private const string DisableRoamingSignaturesBackupValueName = "DisableRoamingSignaturesBackup";
        private const string NewSignatureValueName = "NewSignature";
        private const string ReplySignatureValueName = "ReplySignature";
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

        /// <summary>
        /// Outlook's own toggle that turns roaming (cloud-stored) signatures off; null when absent.
        /// Setting null removes it.
        /// </summary>
        public int? DisableRoamingSignatures
        {
            get => _registry.GetValue(RegistryHive.CurrentUser, OfficeKeyPath(SetupKeyPath), DisableRoamingSignaturesValueName) as int?;
            set => SetValue(OfficeKeyPath(SetupKeyPath), DisableRoamingSignaturesValueName, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The agent's copy of <see cref="DisableRoamingSignatures"/> from before it first changed it:
        /// null when never changed, -1 when the value was originally absent.
        /// </summary>
        public int? DisableRoamingSignaturesBackup
        {
            get => _registry.GetValue(RegistryHive.CurrentUser, AgentKeyPath, DisableRoamingSignaturesBackupValueName) as int?;
            set => SetValue(AgentKeyPath, DisableRoamingSignaturesBackupValueName, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The signature Outlook forces for new messages, greying out the user's choice; null when
        /// none is forced. Setting null removes it.
        /// </summary>
        public string NewSignature
        {
            get => _registry.GetValue(RegistryHive.CurrentUser, OfficeKeyPath(MailSettingsKeyPath), NewSignatureValueName) as string;
            set => SetValue(OfficeKeyPath(MailSettingsKeyPath), NewSignatureValueName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// The signature Outlook forces for replies and forwards; null when none is forced. Setting
        /// null removes it.
        /// </summary>
        public string ReplySignature
        {
            get => _registry.GetValue(RegistryHive.CurrentUser, OfficeKeyPath(MailSettingsKeyPath), ReplySignatureValueName) as string;
            set => SetValue(OfficeKeyPath(MailSettingsKeyPath), ReplySignatureValueName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// The profile name, address text and whether it is an additional mailbox, for each account
        /// of every Outlook profile and, when asked, each delegate mailbox the profile opens. The
        /// texts are returned unparsed.
        /// </summary>
        public IEnumerable<Tuple<string, string, bool>> GetProfileAddresses(bool includeAdditionalMailboxes)
        {
            var profilesKeyPath = OfficeKeyPath(ProfilesKeyPath);
            foreach (var profileName in _registry.GetSubKeyNames(RegistryHive.CurrentUser, profilesKeyPath))
            {
                var profileKeyPath = profilesKeyPath + @"\" + profileName;
                var accountsKeyPath = profileKeyPath + @"\" + AccountsKeyName;
                foreach (var accountName in _registry.GetSubKeyNames(RegistryHive.CurrentUser, accountsKeyPath))
                {
                    var address = GetText(_registry.GetValue(RegistryHive.CurrentUser, accountsKeyPath + @"\" + accountName, AccountEmailValueName));
                    Trace.WriteLine(new { Class, Method = nameof(GetProfileAddresses), profileName, accountName, address });
                    if (address != null)
                    {
                        yield return Tuple.Create(profileName, address, false);
                    }
                }

                if (!includeAdditionalMailboxes)
                {
                    continue;
                }

                foreach (var sectionName in _registry.GetSubKeyNames(RegistryHive.CurrentUser, profileKeyPath))
                {
                    var sectionKeyPath = profileKeyPath + @"\" + sectionName;
                    if (_registry.GetValue(RegistryHive.CurrentUser, sectionKeyPath, ProfileTypeValueName) is byte[] type
                        && BitConverter.ToInt32(type, 0) == DelegateProfileType)
                    {
                        var address = GetText(_registry.GetValue(RegistryHive.CurrentUser, sectionKeyPath, SmtpAddressValueName));
                        Trace.WriteLine(new { Class, Method = nameof(GetProfileAddresses), profileName, sectionName, address });
                        if (address != null)
                        {
                            yield return Tuple.Create(profileName, address, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The text of a MAPI string value: UTF-16LE bytes up to the first null, or a plain string.
        /// </summary>
        private static string GetText(object value)
        {
            if (value is byte[] bytes)
            {
                var text = Encoding.Unicode.GetString(bytes);
                var end = text.IndexOf('\0');
                return end < 0 ? text : text.Substring(0, end);
            }

            return value as string;
        }

        /// <summary>
        /// Sets a value under the current user, or removes it when <paramref name="value"/> is null.
        /// </summary>
        private void SetValue(string keyPath, string valueName, object value, RegistryValueKind kind)
        {
            Trace.WriteLine(new { Class, Method = nameof(SetValue), keyPath, valueName, value });
            if (value == null)
            {
                _registry.DeleteValue(RegistryHive.CurrentUser, keyPath, valueName);
            }
            else
            {
                _registry.SetValue(RegistryHive.CurrentUser, keyPath, valueName, value, kind);
            }
        }

        /// <summary>
        /// A key under the installed Office version's settings of the current user.
        /// </summary>
        private string OfficeKeyPath(string subKeyPath) => @"Software\Microsoft\Office\" + OutlookVersion + @"\" + subKeyPath;
    }
}
