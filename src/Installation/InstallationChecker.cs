using System.Linq;
using Melmeto.CloudSignatureUpdateAgent.Registry;
using Microsoft.Win32;

namespace Melmeto.CloudSignatureUpdateAgent.Installation
{
    /// <summary>
    /// Finds the agent's own entry among the current user's installed programs.
    /// </summary>
    internal sealed class InstallationChecker
    {
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string DisplayName = "Melmeto Cloud Signature Update Agent";

        private readonly IRegistry _registry;

        public InstallationChecker(IRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// True while an uninstall entry has the agent's display name (the entry App gives its icon).
        /// </summary>
        public bool IsInstalled => _registry.GetSubKeyNames(RegistryHive.CurrentUser, UninstallKeyPath)
            .Any(name => _registry.GetValue(RegistryHive.CurrentUser, UninstallKeyPath + @"\" + name, "DisplayName")?.ToString() == DisplayName);
    }
}
