using System;
using System.IO;
using System.IO.Abstractions;
using MitalixLogging;

namespace LorlaTro
{
    /// <summary>
    /// File System Wrapper on System.IO.Abstractions
    /// </summary>
    public class MitalixFileSystem : IMitalixFileSystem
    {
        private readonly IFileSystem _fileSystem;

        public MitalixFileSystem(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Delete Directory and all files; a directory that is not there counts as deleted
        /// </summary>
        public bool DeleteDirectory(string directory, bool recursive)
        {
            return Try(string.Format("Deleting folder {0}", directory), () =>
            {
                if (_fileSystem.Directory.Exists(directory))
                {
                    _fileSystem.Directory.Delete(directory, recursive);
                }
            });
        }

        /// <summary>
        /// Delete files that satisfy criteria in this dir only or recursively
        /// </summary>
        public bool DeleteFiles(string directory, string searchPattern, bool recursive)
        {
            return Try(string.Format("Deleting {0} in {1}", searchPattern, directory), () =>
            {
                if (_fileSystem.Directory.Exists(directory))
                {
                    foreach (string file in _fileSystem.Directory.GetFiles(directory, searchPattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        _fileSystem.File.Delete(file);
                    }
                }
            });
        }

        /// <summary>
        /// Copy Filter
        /// </summary>
        public bool CopyFilesMatchSearchPattern(string source, string destination, string searchPattern, bool recursive)
        {
            return Try(string.Format("Copying {0} from {1} to {2}", searchPattern, source, destination), () =>
            {
                foreach (string file in _fileSystem.Directory.GetFiles(source, searchPattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                {
                    string target = _fileSystem.Path.Combine(destination, file.Substring(source.Length).TrimStart('\\', '/'));
                    _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(target));
                    _fileSystem.File.Copy(file, target, true);
                }
            });
        }

        private static bool Try(string action, Action work)
        {
            try
            {
                work();
                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, action);
                return false;
            }
        }
    }
}
