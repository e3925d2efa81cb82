// SKELETON: to be written (issue 4).
using System;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal static class UserData
    {
        public static string GetTokenCacheFilePath(string folder) => throw new NotImplementedException();
        public static void MigrateUserData(string fromFolder, string toFolder) => throw new NotImplementedException();
    }
}
