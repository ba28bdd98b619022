// Stand-in for Microsoft.Web.Administration, IIS's configuration library, which no registry serves
// and which needs IIS: only the members that CustomActions uses. ServerManager reads IIS's
// applicationHost.config, in IIS's own layout, from the path in the environment variable
// APPLICATIONHOST_CONFIG (applicationHost.config in the working folder when it is unset), and
// CommitChanges writes it back. A missing file starts empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private readonly string _path =
            Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG") ?? "applicationHost.config";
        private readonly XDocument _document;

        public ServerManager()
        {
            _document = File.Exists(_path) ? XDocument.Load(_path) : new XDocument(new XElement("configuration"));
            var host = Child(_document.Root, "system.applicationHost");
            ApplicationPools = new ApplicationPoolCollection(Child(host, "applicationPools"));
            Sites = new SiteCollection(Child(host, "sites"));
        }

        public ApplicationPoolCollection ApplicationPools { get; }

        public SiteCollection Sites { get; }

        public void CommitChanges()
        {
            _document.Save(_path);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The child element of that name, added when missing.
        /// </summary>
        internal static XElement Child(XElement parent, string name)
        {
            var child = parent.Element(name);
            if (child == null)
                parent.Add(child = new XElement(name));
            return child;
        }
    }

    public abstract class NamedElement
    {
        protected readonly XElement Element;

        protected NamedElement(XElement element)
        {
            Element = element;
        }

        public string Name => (string) Element.Attribute("name");

        public void Delete()
        {
            Element.Remove();
        }
    }

    /// <summary>
    /// The elements of one tag under a parent element, found by their name attribute.
    /// </summary>
    public abstract class NamedElementCollection<T> : IEnumerable<T> where T : NamedElement
    {
        protected readonly XElement Parent;
        private readonly string _tag;
        private readonly Func<XElement, T> _wrap;

        protected NamedElementCollection(XElement parent, string tag, Func<XElement, T> wrap)
        {
            Parent = parent;
            _tag = tag;
            _wrap = wrap;
        }

        public T this[string name] => this.FirstOrDefault(x => x.Name == name);

        protected T AddElement(XElement element)
        {
            Parent.Add(element);
            return _wrap(element);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Parent.Elements(_tag).Select(_wrap).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class ApplicationPoolCollection : NamedElementCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement parent) : base(parent, "add", x => new ApplicationPool(x))
        {
        }

        public ApplicationPool Add(string name)
        {
            return AddElement(new XElement("add", new XAttribute("name", name)));
        }
    }

    public sealed class ApplicationPool : NamedElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }

        public string ManagedRuntimeVersion
        {
            get { return (string) Element.Attribute("managedRuntimeVersion"); }
            set { Element.SetAttributeValue("managedRuntimeVersion", value); }
        }

        public bool Enable32BitAppOnWin64
        {
            get { return (bool?) Element.Attribute("enable32BitAppOnWin64") ?? false; }
            set { Element.SetAttributeValue("enable32BitAppOnWin64", value); }
        }

        public ProcessModel ProcessModel => new ProcessModel(ServerManager.Child(Element, "processModel"));
    }

    /// <summary>
    /// This stub defines only SpecificUser; the library's enum also has LocalSystem, LocalService,
    /// NetworkService and ApplicationPoolIdentity.
    /// </summary>
    public enum ProcessModelIdentityType
    {
        SpecificUser
    }

    public sealed class ProcessModel
    {
        private readonly XElement _element;

        internal ProcessModel(XElement element)
        {
            _element = element;
        }

        public ProcessModelIdentityType IdentityType
        {
            // In this stub a missing identityType attribute makes Enum.Parse throw. The library
            // instead reports the schema's default identity.
            get { return (ProcessModelIdentityType) Enum.Parse(typeof(ProcessModelIdentityType), (string) _element.Attribute("identityType")); }
            set { _element.SetAttributeValue("identityType", value); }
        }

        public string UserName
        {
            get { return (string) _element.Attribute("userName"); }
            set { _element.SetAttributeValue("userName", value); }
        }

        public string Password
        {
            // This stub keeps the password as plain text in the attribute. The library writes this
            // attribute encrypted.
            get { return (string) _element.Attribute("password"); }
            set { _element.SetAttributeValue("password", value); }
        }
    }

    public sealed class SiteCollection : NamedElementCollection<Site>
    {
        internal SiteCollection(XElement parent) : base(parent, "site", x => new Site(x))
        {
        }

        /// <summary>
        /// Makes the site with the next free id, a root application whose virtual directory points
        /// at the path, and an http binding on all addresses at the port.
        /// </summary>
        public Site Add(string name, string physicalPath, int port)
        {
            var id = Parent.Elements("site").Select(x => (int?) x.Attribute("id") ?? 0).DefaultIfEmpty().Max() + 1;
            return AddElement(new XElement("site", new XAttribute("name", name), new XAttribute("id", id),
                Application.NewElement("/", physicalPath),
                new XElement("bindings", new XElement("binding", new XAttribute("protocol", "http"),
                    new XAttribute("bindingInformation", $"*:{port}:")))));
        }
    }

    public sealed class Site : NamedElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public ApplicationCollection Applications => new ApplicationCollection(Element);

        public bool ServerAutoStart
        {
            get { return (bool?) Element.Attribute("serverAutoStart") ?? true; }
            set { Element.SetAttributeValue("serverAutoStart", value); }
        }
    }

    public sealed class ApplicationCollection
    {
        private readonly XElement _site;

        internal ApplicationCollection(XElement site)
        {
            _site = site;
        }

        public Application this[int index] => new Application(_site.Elements("application").ElementAt(index));

        public Application Add(string path, string physicalPath)
        {
            var element = Application.NewElement(path, physicalPath);
            _site.Elements("application").Last().AddAfterSelf(element);
            return new Application(element);
        }
    }

    public sealed class Application
    {
        private readonly XElement _element;

        internal Application(XElement element)
        {
            _element = element;
        }

        public string ApplicationPoolName
        {
            get { return (string) _element.Attribute("applicationPool"); }
            set { _element.SetAttributeValue("applicationPool", value); }
        }

        internal static XElement NewElement(string path, string physicalPath)
        {
            return new XElement("application", new XAttribute("path", path),
                new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath)));
        }
    }
}
