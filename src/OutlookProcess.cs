using System.Diagnostics;
using System.Linq;

namespace Melmeto.CloudSignatureUpdateAgent
{
    /// <summary>
    /// Finds Outlook among the processes of this machine.
    /// </summary>
    internal sealed class OutlookProcess : IOutlookProcess
    {
        private const string Class = nameof(OutlookProcess);
        private const string ProcessName = "OUTLOOK";

        public int? OutlookProcessId => Process.GetProcessesByName(ProcessName).FirstOrDefault()?.Id;

        public void CloseOutlook()
        {
            foreach (var process in Process.GetProcessesByName(ProcessName))
            {
                Trace.WriteLine(new { Class, Method = nameof(CloseOutlook), process.Id });
                // Closing the main window lets Outlook save and exit as it does for the user.
                process.CloseMainWindow();
            }
        }
    }
}
