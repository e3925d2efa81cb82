/*
 * Implements the agent's file-system interface by passing each call straight to System.IO's static
 * File and Directory methods. Exceptions from those methods reach the caller unchanged.
 */
using System.Collections.Generic;
using System.IO;

namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    /// <summary>
    /// The files and folders of this machine, through <see cref="System.IO"/>.
    /// </summary>
    internal sealed class FileSystem : IFileSystem
    {
        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        /// <summary>
        /// The delete is recursive, so it removes all files and subfolders, and it throws when the
        /// folder does not exist.
        /// </summary>
        public void DeleteDirectory(string path) => Directory.Delete(path, recursive: true);

        public IEnumerable<string> GetFiles(string path) => Directory.GetFiles(path);

        public IEnumerable<string> GetDirectories(string path) => Directory.GetDirectories(path);

        public bool FileExists(string path) => File.Exists(path);

        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

        public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

        public void CopyFile(string sourcePath, string destinationPath, bool overwrite) => File.Copy(sourcePath, destinationPath, overwrite);

        /// <summary>
        /// File.Delete does not throw for a missing file, so clearing an absent MSAL marker is
        /// harmless.
        /// </summary>
        public void DeleteFile(string path) => File.Delete(path);

        /// <summary>
        /// Sets or clears only the read-only attribute, leaving the file's other attributes as they
        /// are.
        /// </summary>
        public void SetReadOnly(string path, bool readOnly) => new FileInfo(path).IsReadOnly = readOnly;
    }
}
