/*
 * Builds a throwaway site in a temporary folder and serves it with the host under mono, so tests
 * can request real pages over HTTP. The site holds the example's bin files and web.config, the
 * Data XML as App_Data/site.xml, and one .aspx page per Pages entry. The constructor picks a free
 * loopback port, starts the host and polls until a page answers. Get and PostBack then send
 * requests as a given login, and PostBack replays the form fields scraped from earlier HTML.
 * HostCollection lets xUnit share one instance across test classes, and Dispose kills the host and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Xunit;

namespace AEClassifieds.Tests
{
    /// <summary>
    /// Starts the host (stubs/SharePointHost, under mono) on a free loopback port with a site made
    /// here: the example's bin and web.config, the test's data file and one page per web part setup.
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// Unique per fixture because of the GUID in its name; the constructor fills it and Dispose
        /// deletes it.
        /// </summary>
        public readonly string Site;
        /// <summary>
        /// Has no trailing slash, so paths given to Get and PostBack must begin with "/".
        /// </summary>
        public readonly string BaseUrl;
        private readonly Process host;

        /// <summary>
        /// Returns nine o'clock on the day daysAgo days before today, in sortable "s" form. Day(20)
        /// is older than the ten-day ExpireDays used by some pages, while Day(5) is not, and this
        /// holds on whatever day the tests run.
        /// </summary>
        private static string Day(int daysAgo)
        {
            return DateTime.Today.AddDays(-daysAgo).AddHours(9).ToString("s");
        }

        // alice posted the bike, the sofa (expired after 10 days) and the wardrobe; road bike pending
        public static readonly string Data =
@"<site buildVersion='15.0.4569.1000'>
  <user login='alice' name='Alice Miller' email='alice@test.example' />
  <user login='bob' name='Bob Chen' email='bob@test.example' />
  <user login='carol' name='Carol Diaz' email='carol@test.example' />
  <web title='Home'>
    <list title='Ads' url='Lists/Ads' id='11111111-2222-3333-4444-555555555555'>
      <field name='Title' type='Text' />
      <field name='Category' type='Choice' choices='Bikes;Boats;Furniture;Toys' />
      <field name='Price' type='Currency' />
      <field name='E_x002d_Mail' title='E-Mail' type='Text' />
      <field name='Created' type='DateTime' />
      <field name='Author' title='Created By' type='User' />
      <field name='Attachments' type='Attachments' />
      <field name='ID' type='Counter' />
      <field name='_ModerationStatus' title='Approval Status' type='ModStat' />
      <view name='Cheap' filter='Price &lt; 300' sort='Price' />
      <view name='Boats' filter=""Category = 'Boats'"" sort='Price' />
      <item ID='1' Title='Mountain bike' Category='Bikes' Price='250' Created='" + Day(1) + @"' Author='alice' Attachments='bike.jpg' _ModerationStatus='0' />
      <item ID='2' Title='Kayak' Category='Boats' Price='700' Created='" + Day(3) + @"' Author='bob' _ModerationStatus='0' />
      <item ID='3' Title='Sofa' Category='Furniture' Price='120' Created='" + Day(20) + @"' Author='alice' _ModerationStatus='0' />
      <item ID='4' Title='Road bike' Category='Bikes' Price='900' Created='" + Day(2) + @"' Author='carol' _ModerationStatus='2' />
      <item ID='5' Title='Wardrobe' Category='Furniture' Price='80' Created='" + Day(5) + @"' Author='alice' _ModerationStatus='0' />
    </list>
    <list title='Docs' url='Docs' template='DocumentLibrary'>
      <field name='FileLeafRef' title='Name' type='File' />
      <field name='DocIcon' title='Type' type='Computed' />
      <field name='EncodedAbsUrl' title='Encoded Absolute URL' type='Computed' />
      <field name='ID' type='Counter' />
      <item ID='1' FileLeafRef='report.pdf' />
      <item ID='2' FileLeafRef='notes.txt' />
    </list>
    <list title='Notes' url='Lists/Notes'>
      <field name='Title' type='Text' />
      <field name='Category' type='Choice' choices='Toys' />
      <field name='Plug' type='Text' />
      <field name='Description' type='Note' richtext='true' />
      <field name='ID' type='Counter' />
      <item ID='1' Title='Cable' Category='Toys' Plug='USB &lt;C&gt; to HDMI' Description='&lt;b&gt;As new&lt;/b&gt;' />
    </list>
    <list title='Empty' url='Lists/Empty'>
      <field name='Title' type='Text' />
      <field name='ID' type='Counter' />
    </list>
  </web>
</site>";

        // page name: the web part's attributes
        public static readonly Dictionary<string, string> Pages = new Dictionary<string, string>
        {
            { "list", "Template='Title;Picture;Price;Category;Created;Author;Report' InappropriateAd='abuse@test.example;Report {ID}: {Title}' SearchFilter='Title;@Category/button/reset' TabLayout='Top' Options='myitems=1|emptytext=Nothing here'" },
            { "paged", "Template='Title;Price' PageSize='2' SortBy='Price asc'" },
            { "grouped", "Template='Title;Category;Price' GroupBy='Category' SearchFilter='$Category'" },
            { "filtered", "Template='Title;Price' ExpireDays='10' ShowOnlyApprovedItems='true'" },
            { "tabs", "Template='Title;Category;Price' TabLayout='Top' SearchFilter='@Price' Options='tabsort=Furniture|tabcolor=Boats:#ff0000'" },
            { "lefttabs", "Template='Title;Category' TabLayout='Left' Options='defaulttab=Boats'" },
            { "connected", "Template='Title;Price;Category' SearchFilter='Title;$Category'" },
            { "views", "Template='Title;Price;Created/view=Boats' ViewName='Cheap;Boats'" },
            { "docs", "Template='Type;Name;Encoded Absolute URL' GroupBy='Type'" },
            { "tools", "Template='Title;Created;Author' GroupBy='Category' ExpireDays='10' Options='myitems=1|relist=1'" },
        };

        public HostFixture()
        {
            // Walks up from the test output folder until it finds the solution file. If it never
            // finds one, GetDirectoryName of the root gives null and Path.Combine throws.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "AEClassifiedsWebpart.slnx"))) root = Path.GetDirectoryName(root);
            string example = Path.Combine(root, "example");
            // The "N" format gives 32 hex digits with no hyphens, so concurrent runs get separate
            // folders.
            Site = Path.Combine(Path.GetTempPath(), "aecf-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Site, "bin"));
            Directory.CreateDirectory(Path.Combine(Site, "App_Data"));
            // Copies only the top-level files of example/bin and skips its subfolders.
            foreach (string f in Directory.GetFiles(Path.Combine(example, "bin")))
                File.Copy(f, Path.Combine(Site, "bin", Path.GetFileName(f)));
            File.Copy(Path.Combine(example, "web.config"), Path.Combine(Site, "web.config"));
            // Data is static, so its Day dates are fixed once per test process, when the class is
            // first used.
            File.WriteAllText(Path.Combine(Site, "App_Data", "site.xml"), Data);
            foreach (KeyValuePair<string, string> page in Pages)
            {
                // Only the "connected" page gets two QueryStringFilter controls, both with
                // ConsumerID WP. One maps the query parameter price to "Filter Value {2}", and the
                // other maps cat with no consumer parameter name.
                string filter = page.Key == "connected"
                    ? "<WebPartPages:QueryStringFilter ID='PriceFilter' runat='server' QueryStringParameterName='price' ConsumerParameterName='Filter Value {2}' ConsumerID='WP' />" +
                      "<WebPartPages:QueryStringFilter ID='CategoryField' runat='server' QueryStringParameterName='cat' ConsumerID='WP' />"
                    : "";
                // Each page is named after its key, so "paged" becomes paged.aspx. Each holds one
                // zone with web part WP on list Ads, and the entry's attribute text is pasted
                // verbatim into the tag, so it must use single quotes.
                File.WriteAllText(Path.Combine(Site, page.Key + ".aspx"),
                    "<%@ Page Language='C#' %>\n" +
                    "<%@ Register TagPrefix='WebPartPages' Namespace='SharePointHost' Assembly='SharePointHost' %>\n" +
                    "<%@ Register TagPrefix='AE' Namespace='AEClassifiedsWebpart' Assembly='AEClassifiedsWebpart' %>\n" +
                    "<html><head runat='server'><title>t</title></head><body><form id='f' runat='server'>\n" +
                    "<WebPartPages:WebPartZone ID='Z' runat='server'><AE:AEClassifieds ID='WP' runat='server' Title='Ads' ListName='Ads' " + page.Value + " />" + filter + "</WebPartPages:WebPartZone>\n" +
                    "</form></body></html>");
            }

            // Port 0 lets the OS choose a free port. The listener reads that port and releases it
            // so the host can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            // Both paths are quoted because temporary paths may contain spaces; the port is the
            // third argument.
            host = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(example, "bin", "SharePointHost.exe") + "\" \"" + Site + "\" " + port) { UseShellExecute = false });
            // Tries up to 121 times with 500 ms pauses, about a minute in all. A successful
            // request returns from the constructor.
            for (int i = 0; ; i++)
            {
                try { Get("/list.aspx", null); return; }
                catch (WebException e)
                {
                    // A WebException with a Response means the host answered with an error status,
                    // so it is running but the site fails, and the test stops at once with the
                    // response body. Without a Response, such as on a refused connection, it keeps
                    // waiting until the last attempt.
                    if (e.Response != null || i == 120) throw new Exception("the host did not start: " + (e.Response == null ? e.Message : new StreamReader(e.Response.GetResponseStream()).ReadToEnd()), e);
                    Thread.Sleep(500);
                }
            }
        }

        public string Get(string path, string user)
        {
            // DownloadString throws WebException on a non-success status, and the body is decoded
            // as UTF-8 as set in Client.
            using (WebClient client = Client(user)) return client.DownloadString(BaseUrl + path);
        }

        /// <summary>Posts the form of a page back as its browser would, with the given event and field values.</summary>
        public string PostBack(string path, string html, string user, string target, string argument, Dictionary<string, string> fields = null)
        {
            // html should be the page most recently returned for the same path, since its hidden
            // fields carry the page state.
            NameValueCollection form = new NameValueCollection();
            // Matches only tags written as "<input " with double-quoted attributes. Checkboxes,
            // radios and submit buttons are skipped, so those values must come through fields.
            foreach (Match input in Regex.Matches(html, "<input [^>]*>"))
            {
                string name = Attr(input.Value, "name"), type = Attr(input.Value, "type");
                // Entity-decodes the value, so "&amp;" becomes "&", and a missing value becomes an
                // empty string. A later input with the same name replaces an earlier one.
                if (name != null && (type == "hidden" || type == "text")) form[name] = HttpUtility.HtmlDecode(Attr(input.Value, "value") ?? "");
            }
            // Matches a select only when name is its first attribute. Singleline lets the lazy
            // body span lines and stop at that select's own closing tag.
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                // If no option is marked selected, the field is sent as an empty string.
                Match selected = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                form[select.Groups[1].Value] = selected.Success ? HttpUtility.HtmlDecode(selected.Groups[1].Value) : "";
            }
            // Set after scraping, so these replace any hidden fields of the same names taken from
            // the page.
            form["__EVENTTARGET"] = target;
            form["__EVENTARGUMENT"] = argument;
            // Applied last, so caller values override both scraped fields and the event fields.
            if (fields != null) foreach (KeyValuePair<string, string> f in fields) form[f.Key] = f.Value;
            // UploadValues sends a form-encoded POST and returns raw bytes, which are decoded here
            // as UTF-8.
            using (WebClient client = Client(user)) return Encoding.UTF8.GetString(client.UploadValues(BaseUrl + path, form));
        }

        private static string Attr(string tag, string name)
        {
            // Needs a leading space and double quotes, and the first match wins, so a tag
            // containing ` name="q"` gives "q". The name goes into the pattern unescaped.
            Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static WebClient Client(string user)
        {
            // A new client per request keeps headers from carrying over between logins; the caller
            // disposes it.
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            client.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (X11; Linux x86_64) Chrome/120.0";
            // Sends Basic credentials of the login with the fixed password "x". A null user sends
            // no header, so the request is anonymous.
            if (user != null) client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x"));
            return client;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process has already exited, and that is
            // ignored. Waiting up to five seconds lets the host let go of the site folder before
            // it is deleted.
            try { host.Kill(); host.WaitForExit(5000); } catch (InvalidOperationException) { }
            // Only IOException is ignored; other exceptions from deletion still propagate.
            try { Directory.Delete(Site, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit creates one HostFixture for every test class marked with Collection("host") and
    /// disposes it after the last of them. Tests in that collection do not run in parallel with
    /// each other.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
