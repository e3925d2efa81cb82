using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    /// <summary>
    /// The files and folders of this machine.
    /// </summary>
    internal interface IFileSystem
    {
        bool DirectoryExists(string path);

        void CreateDirectory(string path);

        /// <summary>
        /// Deletes the folder with everything in it.
        /// </summary>
        void DeleteDirectory(string path);

        IEnumerable<string> GetFiles(string path);

        IEnumerable<string> GetDirectories(string path);

        bool FileExists(string path);

        byte[] ReadAllBytes(string path);

        void WriteAllBytes(string path, byte[] bytes);

        void CopyFile(string sourcePath, string destinationPath, bool overwrite);

        void DeleteFile(string path);

        void SetReadOnly(string path, bool readOnly);
    }
}
