/*
 * Wraps the IIS steps the installer needs: turning on the web server role with ASP.NET through
 * DISM, and reading or changing application pools and applications through ServerManager. Each
 * method opens its own ServerManager and commits before returning, so calls share no state and
 * each change is saved on its own. CreateApplicationPool skips a pool that already exists.
 * CreateApplication adds a new application and UpdateApplication changes an existing one, and
 * HasApplication can tell the caller which of the two applies.
 */
using Microsoft.Web.Administration;
using System;
using System.Diagnostics;

namespace CsbehereServiceManagement
{
    public static class CSIIS
    {
        /// <summary>
        /// Enables IIS with ASP.NET through DISM; returns null on success, else DISM's output or the
        /// reason it could not start.
        /// </summary>
        public static string EnableIIS()
        {
            var startInfo = new ProcessStartInfo("dism", "/Online /Enable-Feature /FeatureName:IIS-WebServerRole /FeatureName:IIS-ASPNET45 /All /NoRestart")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            try
            {
                using (var process = Process.Start(startInfo))
                {
                    // Reads all of the output before waiting, since waiting first could block once
                    // DISM fills the pipe.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode == 0 ? null : output;
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public static void CreateApplicationPool(string pool)
        {
            using (var manager = new ServerManager())
            {
                if (manager.ApplicationPools[pool] == null)
                {
                    manager.ApplicationPools.Add(pool);
                    manager.CommitChanges();
                }
            }
        }

        public static bool HasApplication(string site, string path)
        {
            using (var manager = new ServerManager())
            {
                // If Sites has no site of that name and gives null, this line throws rather than
                // returning false.
                return manager.Sites[site].Applications[path] != null;
            }
        }

        public static void CreateApplication(string site, string path, string physicalPath, string pool)
        {
            using (var manager = new ServerManager())
            {
                manager.Sites[site].Applications.Add(path, physicalPath).ApplicationPoolName = pool;
                manager.CommitChanges();
            }
        }

        public static void UpdateApplication(string site, string path, string physicalPath, string pool)
        {
            using (var manager = new ServerManager())
            {
                var application = manager.Sites[site].Applications[path];
                // Moves the application by repointing its root virtual directory "/", which is the
                // one Add creates with the physical path.
                application.VirtualDirectories["/"].PhysicalPath = physicalPath;
                application.ApplicationPoolName = pool;
                manager.CommitChanges();
            }
        }
    }
}
