using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// Writes signatures as Outlook keeps them: Name.htm, Name.rtf and Name.txt, with their files
    /// in Name_files. Before its first change it copies the folder into a backup folder beside it,
    /// which also holds the names of the signatures it wrote, so a later run can remove them.
    /// </summary>
    internal sealed class SignatureWriter : ISignatureWriter
    {
        private const string Class = nameof(SignatureWriter);
        private const string BackupFolderSuffix = ".melmeto-backup";
        /// <summary>Inside the backup folder: the copy of the signatures folder.</summary>
        private const string BackupSignaturesFolderName = "Signatures";
        /// <summary>Inside the backup folder: the agent's signature names, one a line.</summary>
        private const string RecordFileName = "written.txt";
        private const string FilesFolderSuffix = "_files";
        private static readonly string[] Extensions = { ".htm", ".rtf", ".txt" };

        private readonly IFileSystem _fileSystem;
        private readonly HtmlImageResizer _imageResizer;
        private readonly OutlookRegistryEditor _registry;

        public SignatureWriter(IFileSystem fileSystem, OutlookRegistryEditor registry, HtmlImageResizer imageResizer)
        {
            _fileSystem = fileSystem;
            _registry = registry;
            _imageResizer = imageResizer;
        }

        public bool IsBackedUp => _fileSystem.DirectoryExists(BackupFolderPath);

        private string BackupFolderPath => _registry.SignaturesFolderPath + BackupFolderSuffix;

        private string RecordFilePath => Path.Combine(BackupFolderPath, RecordFileName);

        public Task ClearSignaturesAsync(bool removeExistingSignatures, CancellationToken cancel)
        {
            var folder = _registry.SignaturesFolderPath;
            Trace.WriteLine(new { Class, Method = nameof(ClearSignaturesAsync), removeExistingSignatures, folder });
            if (removeExistingSignatures)
            {
                Backup(folder);
                if (_fileSystem.DirectoryExists(folder))
                {
                    foreach (var file in _fileSystem.GetFiles(folder))
                    {
                        DeleteFile(file);
                    }

                    foreach (var directory in _fileSystem.GetDirectories(folder))
                    {
                        _fileSystem.DeleteDirectory(directory);
                    }
                }
            }
            else
            {
                foreach (var name in ReadRecord())
                {
                    foreach (var path in Extensions.Select(e => Path.Combine(folder, name + e)).Where(_fileSystem.FileExists))
                    {
                        DeleteFile(path);
                    }

                    var filesFolder = Path.Combine(folder, name + FilesFolderSuffix);
                    if (_fileSystem.DirectoryExists(filesFolder))
                    {
                        _fileSystem.DeleteDirectory(filesFolder);
                    }
                }
            }

            if (_fileSystem.FileExists(RecordFilePath))
            {
                _fileSystem.DeleteFile(RecordFilePath);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies back each backed-up file that the folder lacks, so a signature the user made
        /// since stays as it is, and removes the backup.
        /// </summary>
        public void Restore()
        {
            var folder = _registry.SignaturesFolderPath;
            Trace.WriteLine(new { Class, Method = nameof(Restore), folder });
            _fileSystem.CreateDirectory(folder);
            CopyMissingFiles(Path.Combine(BackupFolderPath, BackupSignaturesFolderName), folder);
            _fileSystem.DeleteDirectory(BackupFolderPath);
        }

        public async Task WriteSignaturesAsync(ProfileAddress address, CancellationToken cancel)
        {
            var folder = _registry.SignaturesFolderPath;
            Trace.WriteLine(new { Class, Method = nameof(WriteSignaturesAsync), address.Address, address.Signatures.Count, folder });
            Backup(folder);
            _fileSystem.CreateDirectory(folder);
            // Recorded before writing, so that files of a failed write are removed too.
            var names = ReadRecord().Union(address.Signatures.Select(s => s.Name)).ToList();
            _fileSystem.WriteAllBytes(RecordFilePath, Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, names)));

            foreach (var signature in address.Signatures)
            {
                var filesFolderName = signature.Name + FilesFolderSuffix;
                foreach (var attachment in signature.Attachments)
                {
                    _fileSystem.CreateDirectory(Path.Combine(folder, filesFolderName));
                    _fileSystem.WriteAllBytes(Path.Combine(folder, filesFolderName, attachment.Name), attachment.Content);
                }

                var path = Path.Combine(folder, signature.Name);
                var html = JoinBodies(signature, "text/html");
                if (html != null)
                {
                    foreach (var attachment in signature.Attachments.Where(a => a.ContentId != null))
                    {
                        html = html.Replace("cid:" + attachment.ContentId, Uri.EscapeDataString(filesFolderName) + "/" + Uri.EscapeDataString(attachment.Name));
                    }

                    html = await _imageResizer.ResizeImagesAsync(html, cancel).ConfigureAwait(false);
                    // The byte order mark tells Word the encoding whatever the HTML declares.
                    WriteFile(path + ".htm", Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(html)).ToArray(), signature.ReadOnly);
                }

                // RTF names its ANSI code page itself.
                var rtf = JoinBodies(signature, "text/rtf", "application/rtf");
                if (rtf != null)
                {
                    WriteFile(path + ".rtf", Encoding.Default.GetBytes(rtf), signature.ReadOnly);
                }

                var text = JoinBodies(signature, "text/plain");
                if (text != null)
                {
                    WriteFile(path + ".txt", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(text)).ToArray(), signature.ReadOnly);
                }
            }
        }

        /// <summary>
        /// The bodies of the given content types, top first; null when there are none.
        /// </summary>
        private static string JoinBodies(RenderedSignature signature, params string[] contentTypes)
        {
            var bodies = signature.Bodies
                .Where(b => contentTypes.Contains(b.ContentType.Split(';')[0].Trim(), StringComparer.OrdinalIgnoreCase))
                .OrderBy(b => b.Position)
                .Select(b => b.Content)
                .ToList();
            return bodies.Count == 0 ? null : string.Join(Environment.NewLine, bodies);
        }

        private void Backup(string folder)
        {
            if (IsBackedUp)
            {
                return;
            }

            Trace.WriteLine(new { Class, Method = nameof(Backup), folder, BackupFolderPath });
            var backup = Path.Combine(BackupFolderPath, BackupSignaturesFolderName);
            _fileSystem.CreateDirectory(backup);
            if (_fileSystem.DirectoryExists(folder))
            {
                CopyMissingFiles(folder, backup);
            }
        }

        private void CopyMissingFiles(string source, string destination)
        {
            foreach (var file in _fileSystem.GetFiles(source))
            {
                var target = Path.Combine(destination, Path.GetFileName(file));
                if (!_fileSystem.FileExists(target))
                {
                    _fileSystem.CopyFile(file, target, overwrite: false);
                }
            }

            foreach (var directory in _fileSystem.GetDirectories(source))
            {
                var target = Path.Combine(destination, Path.GetFileName(directory));
                _fileSystem.CreateDirectory(target);
                CopyMissingFiles(directory, target);
            }
        }

        /// <summary>
        /// Read-only files cannot be deleted on Windows until the flag is cleared.
        /// </summary>
        private void DeleteFile(string path)
        {
            _fileSystem.SetReadOnly(path, false);
            _fileSystem.DeleteFile(path);
        }

        private IEnumerable<string> ReadRecord()
        {
            return _fileSystem.FileExists(RecordFilePath)
                ? Encoding.UTF8.GetString(_fileSystem.ReadAllBytes(RecordFilePath)).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Read-only signatures keep the user from editing them in Outlook; the flag is cleared
        /// first so that the agent can overwrite its own.
        /// </summary>
        private void WriteFile(string path, byte[] bytes, bool readOnly)
        {
            if (_fileSystem.FileExists(path))
            {
                _fileSystem.SetReadOnly(path, false);
            }

            _fileSystem.WriteAllBytes(path, bytes);
            if (readOnly)
            {
                _fileSystem.SetReadOnly(path, true);
            }
        }
    }
}
