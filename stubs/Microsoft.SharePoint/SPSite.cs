// Stand-in for SharePoint: SPContext, SPSite and SPWeb, read from the site's data file (an XML
// file named by the appSetting "SPDataFile" of the site's web.config, relative to the site root).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext ctx = http.Items["SPContext"] as SPContext;
                if (ctx == null)
                {
                    ctx = new SPContext();
                    ctx.Site = new SPSite(http.Request.Url.GetLeftPart(UriPartial.Authority));
                    http.Items["SPContext"] = ctx;
                }
                return ctx;
            }
        }

        public SPSite Site { get; private set; }
        /// <summary>
        /// Web is always the root web in this stub, whatever the request path, while SharePoint
        /// gives the web that holds the requested page.
        /// </summary>
        public SPWeb Web { get { return Site.RootWeb; } }
    }

    public class SPSite
    {
        internal XElement Data;
        private Uri url;

        public SPSite(string requestUrl)
        {
            url = new Uri(requestUrl);
            string file = System.Configuration.ConfigurationManager.AppSettings["SPDataFile"];
            Data = XDocument.Load(Path.Combine(HttpRuntime.AppDomainAppPath, file)).Root;
        }

        public SPWeb RootWeb
        {
            get { return new SPWeb(this, Data.Element("web"), url.GetLeftPart(UriPartial.Authority)); }
        }

        public SPWeb OpenWeb()
        {
            return OpenWeb(url.AbsolutePath.Trim('/'));
        }

        public SPWeb OpenWeb(string name)
        {
            SPWeb web = RootWeb;
            foreach (string part in name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XElement sub = web.Element.Elements("web").FirstOrDefault(w => string.Equals((string)w.Attribute("name"), part, StringComparison.OrdinalIgnoreCase));
                if (sub == null) throw new FileNotFoundException("There is no Web named \"/" + name + "\".");
                web = new SPWeb(this, sub, web.Url + "/" + (string)sub.Attribute("name"));
            }
            return web;
        }

        internal IEnumerable<XElement> Users { get { return Data.Elements("user"); } }

        internal SPUser FindUser(string login)
        {
            int id = 0;
            foreach (XElement u in Users)
            {
                id++;
                if (string.Equals((string)u.Attribute("login"), login, StringComparison.OrdinalIgnoreCase)) return new SPUser(u, id);
            }
            return null;
        }
    }

    public class SPWeb
    {
        internal XElement Element;

        internal SPWeb(SPSite site, XElement element, string url)
        {
            Site = site;
            Element = element;
            Url = url;
        }

        public SPSite Site { get; private set; }
        public string Url { get; private set; }
        public uint Language { get { return (uint?)Element.Attribute("language") ?? 1033; } }
        public SPListCollection Lists { get { return new SPListCollection(this); } }

        /// <summary>The data file's user whose login is the signed-in name; null when nobody is signed in.</summary>
        public SPUser CurrentUser
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null || http.User == null || string.IsNullOrEmpty(http.User.Identity.Name)) return null;
                return Site.FindUser(http.User.Identity.Name);
            }
        }
    }

    public class SPListCollection
    {
        private SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[string title]
        {
            get
            {
                XElement list = web.Element.Elements("list").FirstOrDefault(l => string.Equals((string)l.Attribute("title"), title, StringComparison.OrdinalIgnoreCase));
                if (list == null) throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
                return new SPList(web, list);
            }
        }
    }
}
