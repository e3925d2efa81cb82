using System;
using System.Diagnostics;
using System.IO;
using Melmeto.CloudSignatureUpdateAgent.Properties;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// Where the agent keeps its data for the user.
    /// </summary>
    internal static class UserData
    {
        private const string Class = nameof(UserData);
        private const string TokenCacheFileName = "TokenCache.dat";

        public static string GetTokenCacheFilePath(string folder) => Path.Combine(folder, TokenCacheFileName);

        /// <summary>
        /// Moves the token cache file into <paramref name="toFolder"/> unless a file is already
        /// there, which is newer and is kept (so the same folder twice does nothing). A failure
        /// is only traced.
        /// </summary>
        public static void MigrateUserData(string fromFolder, string toFolder)
        {
            try
            {
                var fromPath = GetTokenCacheFilePath(fromFolder);
                var toPath = GetTokenCacheFilePath(toFolder);
                if (!File.Exists(fromPath) || File.Exists(toPath))
                {
                    return;
                }

                Directory.CreateDirectory(toFolder);
                File.Move(fromPath, toPath);
                Trace.WriteLine(new { Class, Method = nameof(MigrateUserData), Text = "moved", fromPath, toPath });
            }
            catch (Exception ex)
            {
                Trace.WriteLine(new { Class, Method = nameof(MigrateUserData), Text = Resources.CacheMigrationFailure, fromFolder, toFolder, Error = ex.ToString() });
            }
        }
    }
}
