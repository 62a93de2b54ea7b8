// Stand-in for IIS's Microsoft.Web.Administration, which these machines lack: only the members the
// installer calls. Like IIS it keeps its configuration in applicationHost.config, here in the
// working directory; without that file it starts as a fresh IIS with the one site "Default Web Site".
using System;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private const string ConfigPath = "applicationHost.config";
        private const string FreshConfig = "<configuration><system.applicationHost><applicationPools />"
            + "<sites><site name=\"Default Web Site\" id=\"1\"><application path=\"/\">"
            + "<virtualDirectory path=\"/\" physicalPath=\"%SystemDrive%\\inetpub\\wwwroot\" />"
            + "</application></site></sites></system.applicationHost></configuration>";
        private readonly XmlDocument document = new XmlDocument();

        public ServerManager()
        {
            if (File.Exists(ConfigPath))
            {
                document.Load(ConfigPath);
            }
            else
            {
                document.LoadXml(FreshConfig);
            }
            var host = document.DocumentElement["system.applicationHost"];
            ApplicationPools = new ApplicationPoolCollection(host["applicationPools"]);
            Sites = new SiteCollection(host["sites"]);
        }

        public ApplicationPoolCollection ApplicationPools { get; }
        public SiteCollection Sites { get; }

        public void CommitChanges()
        {
            document.Save(ConfigPath);
        }

        /// <summary>
        /// Dispose does nothing in this stub, because the XML document holds no open resource; the
        /// real ServerManager releases its configuration system here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ConfigurationElement
    {
        internal XmlElement Element;
    }

    /// <summary>
    /// The child elements named tag of one configuration element, found by their key attribute.
    /// </summary>
    public class ConfigurationElementCollection<T> where T : ConfigurationElement, new()
    {
        private readonly XmlElement parent;
        private readonly string tag;
        private readonly string key;

        internal ConfigurationElementCollection(XmlElement parent, string tag, string key)
        {
            this.parent = parent;
            this.tag = tag;
            this.key = key;
        }

        public T this[string name]
        {
            get
            {
                foreach (XmlElement element in parent.SelectNodes(tag))
                {
                    if (element.GetAttribute(key) == name)
                    {
                        return new T { Element = element };
                    }
                }
                return null;
            }
        }

        internal T AddElement(string name)
        {
            var element = parent.OwnerDocument.CreateElement(tag);
            element.SetAttribute(key, name);
            parent.AppendChild(element);
            return new T { Element = element };
        }
    }

    public class ApplicationPoolCollection : ConfigurationElementCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XmlElement parent) : base(parent, "add", "name") {}

        public ApplicationPool Add(string name) => AddElement(name);
    }

    public class ApplicationPool : ConfigurationElement {}

    public class SiteCollection : ConfigurationElementCollection<Site>
    {
        internal SiteCollection(XmlElement parent) : base(parent, "site", "name") {}
    }

    public class Site : ConfigurationElement
    {
        public ApplicationCollection Applications => new ApplicationCollection(Element);
    }

    public class ApplicationCollection : ConfigurationElementCollection<Application>
    {
        internal ApplicationCollection(XmlElement parent) : base(parent, "application", "path") {}

        public Application Add(string path, string physicalPath)
        {
            var application = AddElement(path);
            application.VirtualDirectories.AddElement("/").PhysicalPath = physicalPath;
            return application;
        }
    }

    public class Application : ConfigurationElement
    {
        public string ApplicationPoolName
        {
            get => Element.GetAttribute("applicationPool");
            set => Element.SetAttribute("applicationPool", value);
        }

        public VirtualDirectoryCollection VirtualDirectories => new VirtualDirectoryCollection(Element);
    }

    public class VirtualDirectoryCollection : ConfigurationElementCollection<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XmlElement parent) : base(parent, "virtualDirectory", "path") {}
    }

    public class VirtualDirectory : ConfigurationElement
    {
        public string PhysicalPath
        {
            get => Element.GetAttribute("physicalPath");
            set => Element.SetAttribute("physicalPath", value);
        }
    }
}
