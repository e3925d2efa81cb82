using System;
using System.Linq;
using System.Text;
using Melmeto.CloudSignatureUpdateAgent.Office;
using Microsoft.Win32;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests.Office
{
    public sealed class OutlookRegistryEditorTests
    {
        /// <summary>
        /// CreateSubKey also creates any missing parent keys, so each call can write a value under
        /// a fresh profile path.
        /// </summary>
        private static void Write(string subKeyPath, string name, object value, RegistryValueKind kind)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(OutlookSandbox.OfficeKeyPath + @"\Outlook\Profiles\Outlook\" + subKeyPath))
            {
                key.SetValue(name, value, kind);
            }
        }

        [Theory]
        [InlineData(false, "a@example.com b@example.com")]
        [InlineData(true, "a@example.com b@example.com shared@example.com+")]
        public void ReadsAccountsAndDelegateMailboxes(bool includeAdditional, string expected)
        {
            using (new OutlookSandbox())
            {
                const string Accounts = @"9375CFF0413111d3B88A00104B2A6676\";
                Write(Accounts + "00000002", "Email", Encoding.Unicode.GetBytes("a@example.com\0"), RegistryValueKind.Binary);
                Write(Accounts + "00000003", "Email", "b@example.com", RegistryValueKind.String);
                // This account has only a name and no Email, so neither row expects an address
                // from it.
                Write(Accounts + "00000004", "Account Name", "no address", RegistryValueKind.String);
                Write("0a0d020000000000c000000000000046", "00036601", new byte[] { 2, 0, 0, 0 }, RegistryValueKind.Binary);
                Write("0a0d020000000000c000000000000046", "001f6641", Encoding.Unicode.GetBytes("shared@example.com\0"), RegistryValueKind.Binary);
                Write("13dbb0c8aa05101a9bb000aa002fc45a", "00036601", new byte[] { 1, 0, 0, 0 }, RegistryValueKind.Binary);
                Write("13dbb0c8aa05101a9bb000aa002fc45a", "001f6641", Encoding.Unicode.GetBytes("own@example.com\0"), RegistryValueKind.Binary);

                var addresses = new OutlookRegistryEditor(new Registry.Registry()).GetProfileAddresses(includeAdditional).ToList();

                // Mono keeps registry key names in lower case.
                Assert.All(addresses, a => Assert.Equal("Outlook", a.Item1, ignoreCase: true));
                // Sorting makes the expected string independent of enumeration order, and "+"
                // marks addresses whose Item3 is true.
                Assert.Equal(expected, string.Join(" ", addresses.Select(a => a.Item2 + (a.Item3 ? "+" : string.Empty)).OrderBy(a => a)));
            }
        }
    }
}
