using System;
using System.IO;
using System.Security.Cryptography;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// Keeps the token cache in a file encrypted for the current user (DPAPI). The MSAL flag is
    /// an empty marker file beside it.
    /// </summary>
    internal sealed class ProtectedFileCache : ITokenStore
    {
        private const string MsalMarkerExtension = ".msal";

        private readonly IFileSystem _fileSystem;
        private readonly IEventLog _log;
        private readonly string _msalMarkerPath;
        private readonly string _protectedFilePath;

        public ProtectedFileCache(IFileSystem fileSystem, string protectedFilePath, IEventLog log)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            _protectedFilePath = protectedFilePath ?? throw new ArgumentNullException(nameof(protectedFilePath));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _msalMarkerPath = protectedFilePath + MsalMarkerExtension;
        }

        public bool IsMsal
        {
            get => _fileSystem.FileExists(_msalMarkerPath);
            set => Write(() =>
            {
                if (value)
                {
                    _fileSystem.WriteAllBytes(_msalMarkerPath, Array.Empty<byte>());
                }
                else
                {
                    _fileSystem.DeleteFile(_msalMarkerPath);
                }
            });
        }

        /// <summary>
        /// A file that cannot be read or decrypted is logged and treated as empty, so the user
        /// signs in again.
        /// </summary>
        public byte[] LoadCache()
        {
            if (!_fileSystem.FileExists(_protectedFilePath))
            {
                return Array.Empty<byte>();
            }

            try
            {
                return ProtectedData.Unprotect(_fileSystem.ReadAllBytes(_protectedFilePath), null, DataProtectionScope.CurrentUser);
            }
            catch (Exception ex)
            {
                _log.WriteEntry(EventId.CacheReadFailure, LogLevel.Warning, ex, Resources.CacheReadFailure);
                return Array.Empty<byte>();
            }
        }

        public void SaveCache(byte[] cache) =>
            Write(() => _fileSystem.WriteAllBytes(_protectedFilePath, ProtectedData.Protect(cache, null, DataProtectionScope.CurrentUser)));

        /// <summary>
        /// Creates the folder where missing; a failure is logged, not thrown.
        /// </summary>
        private void Write(Action write)
        {
            try
            {
                var folder = Path.GetDirectoryName(_protectedFilePath);
                if (!_fileSystem.DirectoryExists(folder))
                {
                    _fileSystem.CreateDirectory(folder);
                }

                write();
            }
            catch (Exception ex)
            {
                _log.WriteEntry(EventId.CacheWriteFailure, LogLevel.Warning, ex, Resources.CacheWriteFailure);
            }
        }
    }
}
