using System.Diagnostics;
using System.IO;

namespace Lantavex.Base
{
    public static class FileSystemUtils
    {
        /// <summary>
        /// Makes linkPath a directory junction to targetPath with Windows' link tool; a link already
        /// at linkPath is removed first (without recursion, so its target stays). What the tool
        /// writes to stderr goes into errBuf; a non-zero exit throws.
        /// </summary>
        public static void MakeHardLink(string linkPath, string targetPath, TextWriter errBuf)
        {
            if (Directory.Exists(linkPath))
            {
                Directory.Delete(linkPath);
            }
            var startInfo = new ProcessStartInfo("cmd", "/c mklink /J \"" + linkPath + "\" \"" + targetPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                errBuf.Write(process.StandardError.ReadToEnd());
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new IOException("mklink exited with code " + process.ExitCode);
                }
            }
        }
    }
}
