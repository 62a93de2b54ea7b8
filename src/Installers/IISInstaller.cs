/*
 * Installs the web application under IIS in the fixed sequence that Run drives. It enables the IIS
 * features, copies the web files into a uniquely named folder and links a stable physical path to
 * that folder. It then creates the pool, creates or updates the application, rewrites the database
 * connection string and registers the application in the service's config file. Each step reports
 * progress through the owner's StartAction/EndAction pair. Only the feature step signals failure
 * by returning false; the later steps throw instead and leave the steps already done in place.
 */
using Lantavex.Base;
using CsbehereServiceManagement;
using CSGenericUI;
using CSBeHereEFModel;
using Microsoft.Web.Administration;
using System;
using System.Configuration;
using System.IO;
using System.Xml;

namespace Installer.Installers
{
    internal class IISInstaller : AInstaller
    {
        public const int DEFAULT_PORT = 80;
        public string PhysicalAppPath { get; set; }
        public string ServiceExePath { get; set; }
        public string DatabaseName { get; set; }
        public string PoolName { get; set; }
        public int Port { get; set; }
        public string ReportServerUrl { get; set; }
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string UserPasswd { get; set; }
        public string VirtualAppPath { get; set; }
        /// <summary>
        /// Because of this default, the readiness check never stops on WebSite unless a caller sets
        /// it to null.
        /// </summary>
        public string WebSite { get; set; } = "Default Web Site";

        /******************************************************************/

        public IISInstaller(IInstallerMain owner) : base(owner)
        {
            Port = DEFAULT_PORT;
        }

        private bool InstallIIS()
        {
            Owner.StartAction("Installing IIS features...");
            // A non-null return is treated as the error text and is shown to the owner after
            // "failed:".
            var ret = CSIIS.EnableIIS();
            if (ret != null)
            {
                Owner.EndAction("failed: \n" + ret);
                return false;
            }
            Owner.EndAction("ok");
            return true;
        }

        private void CopyFiles(string realPath)
        {
            Owner.StartAction("Copying files...");
            // The source is a relative path, so it resolves against the process's current
            // directory.
            CSDirectoriesFiles.CopyAll(InstallerConsts.WebFilesFolderInInstaller, realPath, true);
            Owner.EndAction("ok");
        }

        private void MakeHardLink(string physicalPath, string realPath)
        {
            Owner.StartAction("Making link...");
            using (StringWriter errBuf = new StringWriter())
            {
                try
                {
                    // errBuf's text is used only when the call throws; it is joined with both
                    // paths into the wrapping exception's message.
                    FileSystemUtils.MakeHardLink(physicalPath, realPath, errBuf);
                }
                catch (Exception e)
                {
                    throw new ApplicationException(errBuf.ToString() + "\n link path " + physicalPath + ", destination " + realPath, e);
                }
            }
            Owner.EndAction("ok");
        }

        private void ConfigureIIS(string physicalPath, string virtualPath)
        {
            Owner.StartAction("Creating IIS application pool...");
            // The pool is created on every run, while the application below is checked first so
            // that a rerun takes the update branch.
            CSIIS.CreateApplicationPool(PoolName);
            Owner.EndAction("ok");

            if (!CSIIS.HasApplication(WebSite, virtualPath))
            {
                Owner.StartAction("Creating IIS " + WebSite + " Application...");
                CSIIS.CreateApplication(WebSite, virtualPath, physicalPath, PoolName);
                Owner.EndAction("ok");
            }
            else
            {
                Owner.StartAction("Updating IIS " + WebSite + " Application...");
                CSIIS.UpdateApplication(WebSite, virtualPath, physicalPath, PoolName);
                Owner.EndAction("ok");
            }
        }

        private void RegisterWebInServiceConfig(string virtualPath)
        {
            Owner.StartAction("Adding new web reference to configuration of " + Path.GetFileName(ServiceExePath) + "...");
            Configuration cnfg = ConfigurationManager.OpenExeConfiguration(ServiceExePath);
            // WebApps lists every registered application of the service.
            KeyValueConfigurationElement cfge = cnfg.AppSettings.Settings["WebApps"];
            if (cfge == null)
            {
                // On first registration the value is a single entry, for example "Default Web
                // Site:/csbehere".
                cnfg.AppSettings.Settings.Add("WebApps", WebSite + ":" + virtualPath);
            }
            else
            {
                // Entries accumulate as "site:path" joined by ';'; one already listed is not added
                // again. The value is assigned either way: Mono's Save empties an unmodified file.
                var entry = WebSite + ":" + virtualPath;
                cfge.Value = Array.IndexOf(cfge.Value.Split(';'), entry) < 0 ? cfge.Value + ";" + entry : cfge.Value;
            }
            // Save writes the change back to the .config file that belongs to ServiceExePath.
            cnfg.Save();
            Owner.EndAction("ok");
        }

        private void ModifyConnectionConfig(String connectionConfigPath)
        {
            Owner.StartAction("Modification " + Path.GetFileName(connectionConfigPath) + "...");

            // The global string must have the form "name=X". X is then looked up in the file, so
            // "name=MyConn" searches for an entry named MyConn.
            if (!CsbehereDbContext.GlobalConnectionString.StartsWith("name=", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception("malformed globalconnectionstring: " + CsbehereDbContext.GlobalConnectionString);
            }
            var connectionStringName = CsbehereDbContext.GlobalConnectionString.Substring("name=".Length);

            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(connectionConfigPath);
            // The file is read as a standalone section whose root element is connectionStrings.
            XmlNode connectionStrings = xDoc.SelectSingleNode("/connectionStrings");
            foreach (XmlNode configNode in connectionStrings.ChildNodes)
            {
                // The null-conditional access skips comments and other nodes that have no name
                // attribute. Only the first matching entry is rewritten, because the method saves
                // and returns right away.
                if (configNode.Attributes?["name"]?.Value == connectionStringName)
                {
                    XmlAttribute connectionStringAttr = configNode.Attributes["connectionString"];
                    // The stored value is an Entity Framework connection string. Only its embedded
                    // provider string is rebuilt, so the metadata and provider parts stay as they
                    // were.
                    var entityConnBldr = new System.Data.EntityClient.EntityConnectionStringBuilder(connectionStringAttr.Value);
                    var sqlConnBldr = new System.Data.SqlClient.SqlConnectionStringBuilder(entityConnBldr.ProviderConnectionString);
                    sqlConnBldr.DataSource = ServerName;
                    sqlConnBldr.InitialCatalog = DatabaseName;
                    sqlConnBldr.UserID = UserName;
                    sqlConnBldr.Password = UserPasswd;
                    // SQL login with the supplied user and password replaces any Windows
                    // authentication the template had.
                    sqlConnBldr.IntegratedSecurity = false;

                    entityConnBldr.ProviderConnectionString = sqlConnBldr.ConnectionString;
                    connectionStringAttr.Value = entityConnBldr.ConnectionString;

                    xDoc.Save(connectionConfigPath);
                    Owner.EndAction("ok");
                    return;
                }
            }
            // When no entry matches, the file is left unsaved and EndAction is never called for
            // this step.
            throw new Exception("Connectionstring " + connectionStringName + " not found in " + connectionConfigPath);
        }

        /******************************************************************/

        protected override bool Run()
        {
            if (!InstallIIS())
            {
                return false;
            }

            // physicalPath is the fixed path that IIS and the config edit use. realPath is a new
            // directory on each run, so every install copies into a fresh folder.
            var physicalPath = Path.Combine(PhysicalAppPath, "csbehere"); //for example: C:\inetpub\wwwroot\csbehere
            var realPath = physicalPath.TrimEnd('\\') + "_" + Guid.NewGuid().ToString(); //for example C:\inetpub\wwwroot\csbehere_b1e9f596-de6b-468d-a929-da68b950f1e8
            // Ensures a leading slash, so "csbehere" becomes "/csbehere" while "/csbehere" stays
            // as it is.
            var normalizedVirtualPath = VirtualAppPath.StartsWith("/") ? VirtualAppPath : "/" + VirtualAppPath;
            // The file is addressed through physicalPath, so it must be reachable there once
            // MakeHardLink has run.
            var connectionConfigPath = Path.Combine(physicalPath, "Conns.config");

            // The order matters: the files must exist before the link points at them, and the
            // connection file is edited through the link only after it is made.
            CopyFiles(realPath);
            MakeHardLink(physicalPath, realPath);
            ConfigureIIS(physicalPath, normalizedVirtualPath);
            ModifyConnectionConfig(connectionConfigPath);
            RegisterWebInServiceConfig(normalizedVirtualPath);
            return true;
        }
    }
}
