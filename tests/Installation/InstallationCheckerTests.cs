/*
 * Writes an uninstall entry with a given DisplayName under the current user's registry and checks
 * InstallationChecker.IsInstalled against it. Only the agent's exact name counts as installed; the
 * same name with a suffix does not.
 */
using Melmeto.CloudSignatureUpdateAgent.Installation;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests.Installation
{
    public sealed class InstallationCheckerTests
    {
        /// <summary>
        /// This subkey name is unique to the test. It is deleted in the finally block, so a failed
        /// assertion leaves no entry for other tests to find.
        /// </summary>
        private const string EntryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\InstallationCheckerTests";

        [Theory]
        [InlineData("Melmeto Cloud Signature Update Agent", true)]
        [InlineData("Melmeto Cloud Signature Update Agent (old)", false)]
        public void FindsTheAgentsUninstallEntryByName(string displayName, bool expected)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(EntryKeyPath))
                {
                    key.SetValue("DisplayName", displayName);
                }

                // The real Registry wrapper is used, so the checker reads the live registry.
                Assert.Equal(expected, new InstallationChecker(new Registry.Registry()).IsInstalled);
            }
            finally
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(EntryKeyPath, throwOnMissingSubKey: false);
            }
        }
    }
}
