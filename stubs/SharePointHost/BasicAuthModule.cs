// Stand-in for SharePoint's sign-in: HTTP Basic authentication with no password check. A user name
// that the site's data file holds becomes HttpContext.User; without the header the request is anonymous.
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace SharePointHost
{
    public class BasicAuthModule : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.AuthenticateRequest += (sender, e) =>
            {
                HttpContext ctx = ((HttpApplication)sender).Context;
                string auth = ctx.Request.Headers["Authorization"];
                if (auth == null || !auth.StartsWith("Basic ")) return;
                string login = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':')[0];
                string file = Path.Combine(HttpRuntime.AppDomainAppPath, System.Configuration.ConfigurationManager.AppSettings["SPDataFile"]);
                if (XDocument.Load(file).Root.Elements("user").Any(u => string.Equals((string)u.Attribute("login"), login, StringComparison.OrdinalIgnoreCase)))
                    ctx.User = new GenericPrincipal(new GenericIdentity(login, "Basic"), new string[0]);
            };
        }

        public void Dispose() { }
    }
}
