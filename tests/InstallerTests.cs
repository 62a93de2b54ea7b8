/*
 * Tests the installer end to end through Program.Main, checking the console text, the files left
 * in the work folder, the applicationHost.config that the ServerManager stub saves and the
 * service's exe config. Each test makes a fresh GUID-named work folder its current directory, so
 * the stub starts from its fresh configuration and relative paths resolve inside that folder.
 * Dispose restores the previous directory and deletes the folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// Runs the installer as the program does, in a temporary working folder holding the web files
    /// and an empty service executable. One class, so the tests never share a working directory.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string www;
        private readonly string serviceExe;
        private readonly StringWriter output = new StringWriter();
        private readonly StringWriter errors = new StringWriter();

        public InstallerTests()
        {
            www = Path.Combine(work, "www");
            serviceExe = Path.Combine(work, "Service.exe");
            Directory.CreateDirectory(Path.Combine(work, "CSBeHereWeb", "sub"));
            Directory.CreateDirectory(www);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSBeHereWeb", "Conns.config"), Path.Combine(work, "CSBeHereWeb", "Conns.config"));
            // A page in a subfolder lets the first test check that the copy recursed into
            // subfolders.
            File.WriteAllText(Path.Combine(work, "CSBeHereWeb", "sub", "page.aspx"), "page");
            File.WriteAllText(serviceExe, "");
            Environment.CurrentDirectory = work;
            // Captures console output and errors so tests can compare the installer's progress
            // lines and error lines.
            Console.SetOut(output);
            Console.SetError(errors);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Runs Program.Main with a complete set of settings followed by any extra arguments;
        /// because arguments apply in order, an extra one naming a known property would override
        /// the value set here.
        /// </summary>
        private int Main(params string[] extra)
        {
            string[] settings =
            {
                "PhysicalAppPath=" + www, "ServiceExePath=" + serviceExe, "DatabaseName=Shop", "PoolName=ShopPool",
                "ReportServerUrl=http://localhost/ReportServer", "ServerName=db1", "UserName=shop", "UserPasswd=pw",
                "VirtualAppPath=shop"
            };
            var args = new string[settings.Length + extra.Length];
            settings.CopyTo(args, 0);
            extra.CopyTo(args, settings.Length);
            return Program.Main(args);
        }

        [Fact]
        public void InstallTwiceRepointsTheLinkAndKeepsOneApplication()
        {
            Assert.Equal(0, Main());
            // After one install exactly one csbehere_ copy exists, so index 0 is that copy.
            var firstCopy = Directory.GetDirectories(www, "csbehere_*")[0];
            Assert.Equal(0, Main());

            // The second run found the application and took the update path.
            Assert.Contains("Updating IIS Default Web Site Application... ok", output.ToString());
            var link = Path.Combine(www, "csbehere");
            var copies = Directory.GetDirectories(www, "csbehere_*");
            Assert.Equal(2, copies.Length);
            // Directory order says nothing about age, so the newest copy is whichever one is not
            // the first.
            var newestCopy = copies[0] == firstCopy ? copies[1] : copies[0];
            // A file written into the newest copy shows up through the link, which proves that the
            // second install repointed it.
            File.WriteAllText(Path.Combine(newestCopy, "newest"), "");
            Assert.True(File.Exists(Path.Combine(link, "newest")));
            Assert.True(File.Exists(Path.Combine(link, "sub", "page.aspx")));
            // The linked copy's Conns.config holds the connection string built from ServerName,
            // DatabaseName, UserName and UserPasswd.
            Assert.Contains("Data Source=db1;Initial Catalog=Shop;Integrated Security=False;User ID=shop;Password=pw",
                File.ReadAllText(Path.Combine(link, "Conns.config")));

            var host = new XmlDocument();
            host.Load("applicationHost.config");
            Assert.NotNull(host.SelectSingleNode("//applicationPools/add[@name='ShopPool']"));
            // Exactly one application at /shop in ShopPool means the second install updated the
            // application rather than adding another.
            var apps = host.SelectNodes("//site[@name='Default Web Site']/application[@path='/shop'][@applicationPool='ShopPool']/virtualDirectory[@path='/']");
            Assert.Equal(1, apps.Count);
            Assert.Equal(link, apps[0].Attributes["physicalPath"].Value);

            var settings = ConfigurationManager.OpenExeConfiguration(serviceExe).AppSettings.Settings;
            Assert.Equal("Default Web Site:/shop", settings["WebApps"].Value);
        }

        [Fact]
        public void MissingOrUnknownSettingStopsBeforeAnyAction()
        {
            // With a single setting, parsing succeeds, so the not-ready message comes from the
            // installer, and that message names ServiceExePath.
            Assert.NotEqual(0, Program.Main(new[] { "PhysicalAppPath=" + www }));
            Assert.NotEqual(0, Main("Colour=red"));

            Assert.Equal("IISInstaller isn't ready: ServiceExePath" + Environment.NewLine + "Unknown setting: Colour=red" + Environment.NewLine, errors.ToString());
            // Both runs fail before any progress is printed.
            Assert.Equal("", output.ToString());
        }

        [Fact]
        public void IISFeaturesFailingStopsTheInstall()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // Points PATH at the work folder, which holds no dism, and restores it in finally so
            // that later code sees the real PATH.
            Environment.SetEnvironmentVariable("PATH", work);
            try
            {
                Assert.NotEqual(0, Main());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.StartsWith("Installing IIS features... failed: \n", output.ToString());
            // No copy step was reported, so the failed feature step ended the install.
            Assert.DoesNotContain("Copying", output.ToString());
        }

        [Fact]
        public void ConnsConfigWithoutTheEntryFails()
        {
            // Replaces Conns.config with one whose only entry is Other, so the CsbehereEntities
            // entry is missing.
            File.WriteAllText(Path.Combine("CSBeHereWeb", "Conns.config"), "<connectionStrings><!-- none --><add name=\"Other\" connectionString=\"\" /></connectionStrings>");

            Assert.NotEqual(0, Main());
            // The error names the Conns.config reached through the link under www, so copying and
            // linking had finished before the check, and the web reference step never ran.
            Assert.Contains("Connectionstring CsbehereEntities not found in " + Path.Combine(www, "csbehere", "Conns.config"), errors.ToString());
            Assert.DoesNotContain("Adding new web reference", output.ToString());
        }

        [Fact]
        public void LinkToolFailingReportsItsErrorAndBothPaths()
        {
            var link = Path.Combine(www, "csbehere");
            // A plain file where the link belongs makes the link step fail.
            File.WriteAllText(link, "not a link");

            Assert.NotEqual(0, Main());
            // The error carries the tool's text, then the link path, then the copy's path: the
            // link path plus "_" and a 36-character GUID, which is 32 hex digits and 4 dashes.
            Assert.Matches("File exists\\s+link path " + link + ", destination " + link + "_[0-9a-f-]{36}", errors.ToString());
            // Pool creation never began, so the link step comes before it.
            Assert.DoesNotContain("Creating IIS application pool", output.ToString());
        }
    }
}
