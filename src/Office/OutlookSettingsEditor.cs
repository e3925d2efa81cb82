// SKELETON: to be written (issue 6).
using System;
using Melmeto.CloudSignatureUpdateAgent.Download;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class OutlookSettingsEditor : IOutlookSettingsEditor
    {
        public OutlookSettingsEditor(OutlookRegistryEditor registry, WordApplicationFactory wordApplicationFactory, IOutlookProcess outlookProcess) { }
        public bool ApplySettings(ProfileAddress address) => throw new NotImplementedException();
        public void Reset() => throw new NotImplementedException();
    }
}
