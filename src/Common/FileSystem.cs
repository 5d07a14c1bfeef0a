/*
 * Puts the file operations the BM jobs use behind IFileSystem. Writing creates the target's parent
 * folder and listing creates the folder itself, so neither fails when the folder is missing.
 */
using System.IO;
using System.Linq;

namespace RalmeRix.Common
{
    public interface IFileSystem
    {
        void WriteAllText(string path, string contents);
        string[] GetFiles(string path);
        void DeleteFile(string path);
    }

    public class FileSystem : IFileSystem
    {
        public void WriteAllText(string path, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, contents);
        }

        /// <summary>
        /// Returns only files directly in the folder, as full paths.
        /// </summary>
        public string[] GetFiles(string path) => Directory.CreateDirectory(path).GetFiles().Select(f => f.FullName).ToArray();
        public void DeleteFile(string path) => File.Delete(path);
    }
}
