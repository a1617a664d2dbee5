using System;
using System.IO;
using System.Linq;
using MitalixLogging;

namespace LorlaTro
{
    /// <summary>
    /// File and folder sizes and removal
    /// </summary>
    public class FileManager : IDisposable
    {
        /// <summary>
        /// Size of the file; 0 when it is absent
        /// </summary>
        public static long GetFileSize(string fileName)
        {
            FileInfo file = new FileInfo(fileName);
            return file.Exists ? file.Length : 0;
        }

        /// <summary>
        /// Size of all files below the folder
        /// </summary>
        public long GetDirectorySize(string folder)
        {
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(file => GetFileSize(file));
        }

        /// <summary>
        /// Remove the folder; with force, read-only files are removed too
        /// </summary>
        public bool RemoveFolder(string folder, bool recursive, bool force)
        {
            try
            {
                if (force)
                {
                    foreach (string file in Directory.EnumerateFiles(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                    }
                }
                Directory.Delete(folder, recursive);
                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Removing folder {0}", folder));
                return false;
            }
        }

        /// <summary>
        /// Remove the file; with force, a read-only file is removed too
        /// </summary>
        public bool RemoveFile(string fileName, bool force)
        {
            try
            {
                if (force && File.Exists(fileName))
                {
                    File.SetAttributes(fileName, FileAttributes.Normal);
                }
                File.Delete(fileName);
                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Removing file {0}", fileName));
                return false;
            }
        }

        public void Dispose()
        {
        }
    }
}
