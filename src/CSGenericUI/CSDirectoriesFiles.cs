/*
 * Copies a folder tree by copying each file at one level into the target and then recursing into
 * each subfolder, creating target folders as it goes. With overwrite false, a target file that
 * already exists makes File.Copy throw.
 */
using System.IO;

namespace CSGenericUI
{
    public static class CSDirectoriesFiles
    {
        /// <summary>
        /// Copies the whole tree under sourceDir, subfolders included, creating targetDir.
        /// </summary>
        public static void CopyAll(string sourceDir, string targetDir, bool overwrite)
        {
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), overwrite);
            }
            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                CopyAll(dir, Path.Combine(targetDir, Path.GetFileName(dir)), overwrite);
            }
        }
    }
}
