/*
 * Runs the AEClassifieds pages of the test site through the shared host fixture and checks the
 * HTML they return. The checks cover page modes, the item grid with its sorting, paging, grouping
 * and filters, the category tabs, search controls, filter connections, views, the my-items toggle
 * and the author's tools. Each test fetches a page with Get, either as a signed-in user or with
 * null for an anonymous one. It may then pass the returned HTML to PostBack with an event target
 * and argument, so each step starts from the page the one before produced. Items are told apart
 * only by the titles in their detail links, which Titles reads in page order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace AEClassifieds.Tests
{
    /// <summary>
    /// The "host" collection makes xUnit hand every test class in it the same HostFixture instance
    /// and run their tests one after another, never in parallel.
    /// </summary>
    [Collection("host")]
    public class AEClassifiedsTests
    {
        private readonly HostFixture host;

        public AEClassifiedsTests(HostFixture host)
        {
            this.host = host;
        }

        // the grid's items in their order, by the titles of their detail links
        private static List<string> Titles(string html)
        {
            // Each item's detail link carries title:'Details - <title>' in its script, so the
            // captured groups list the shown items in page order. A page with no items gives an
            // empty list, which the search test relies on.
            return Regex.Matches(html, "title:'Details - ([^']*)'").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        private static string GridId(string html)
        {
            // The grid's sort links call __doPostBack with the grid's unique id and an argument
            // starting Sort$, with the quotes HTML-encoded as &#39;. The id comes from the first
            // such link and is empty when the page has no sortable header.
            return Regex.Match(html, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;Sort\\$").Groups[1].Value;
        }

        #region start and page modes
        [Fact]
        public void Start_ShowsFilterBarAndPostLinkToSignedInUserOnly()
        {
            string html = host.Get("/list.aspx", "alice");
            Assert.Contains("class=AECFFilter", html);
            Assert.Contains("Post an item", html);
            // The post link opens the list's new form under the site's base URL, as
            // SPFormCollection builds it from the list URL.
            Assert.Contains("url:'" + host.BaseUrl + "/Lists/Ads/NewForm.aspx'", html);

            // Passing null as the user makes an anonymous request. The filter bar still shows but
            // the post link does not.
            string anonymous = host.Get("/list.aspx", null);
            Assert.Contains("class=AECFFilter", anonymous);
            Assert.DoesNotContain("Post an item", anonymous);
        }

        [Fact]
        public void PageModes_DisabledTraceTileToolPaneAndWrongSite()
        {
            Assert.DoesNotContain("AECFFilter", host.Get("/list.aspx?AEdisabled=1", "alice"));
            Assert.Contains("font:8pt Consolas", host.Get("/list.aspx?AEtrace=1", "alice"));
            Assert.Contains("Evaluation Version", host.Get("/list.aspx?wp=1", "alice"));
            // The evaluation notice must come only from wp=1, never on a plain request.
            Assert.DoesNotContain("Evaluation Version", host.Get("/list.aspx", "alice"));
            Assert.Contains("Version 1.2.32", host.Get("/list.aspx?ToolPaneView=2", "alice"));
            // An unknown site name must give the site error and no items; Mountain bike is one of
            // the items a good site shows.
            string wrongSite = host.Get("/list.aspx?site=nosuchweb", "alice");
            Assert.Contains("'Site Name' Error", wrongSite);
            Assert.DoesNotContain("Mountain bike", wrongSite);
        }

        [Fact]
        public void PageUrl_QuotesInTheQueryStayInsideScriptsAndLinks()
        {
            string html = host.Get("/list.aspx?ifr=wp'1&cat=Kid's", "alice");
            Assert.Matches(@"getElementById\('AEIF_wp\\(u0027|')1'\)", html);
            Assert.Matches(@"location\.href = '/list\.aspx\?ifr=wp\\(u0027|')1&cat=Kid\\(u0027|')s';", html);
            Assert.Contains("&Source=/list.aspx?ifr=wp%271%26cat=Kid%27s&list=Ads", html);
        }
        #endregion

        #region list
        [Fact]
        public void List_ShowsItemsWithLinksDatesAuthorsPricesAndThumbnails()
        {
            string html = host.Get("/list.aspx", null);
            Assert.Equal(5, Titles(html).Count);
            // Item 1 must link to its detail page, show its date as relative text, its author as a
            // mail link, its price as currency with two decimals, and its attachment as a 48-high
            // thumbnail under the list's Attachments/1/ folder.
            Assert.Contains("AEClassifiedsDetailView.aspx?id=1&", html);
            Assert.Contains(">1 day ago", html);
            Assert.Contains("<a href='mailto:alice@test.example' style='vertical-align:top'>Alice Miller</a>", html);
            Assert.Contains(">$250.00<", html);
            Assert.Contains("<img src='" + host.BaseUrl + "/Lists/Ads/Attachments/1/bike.jpg' height=48", html);
            Assert.Contains("<a href='mailto:abuse@test.example?subject=Report 1: Mountain bike' title='report inappropriate Ad..'>", html);
        }

        [Fact]
        public void Sorting_HeaderClickSortsAndSecondClickReverses()
        {
            string html = host.Get("/list.aspx", null);
            // GridId is read again from each returned page because the postback must name the grid
            // as rendered in that response. The second Sort$Price on the same column reverses the
            // order, as the two expected lists mirror each other.
            string asc = host.PostBack("/list.aspx", html, null, GridId(html), "Sort$Price");
            Assert.Equal(new[] { "Wardrobe", "Sofa", "Mountain bike", "Kayak", "Road bike" }, Titles(asc));
            string desc = host.PostBack("/list.aspx", asc, null, GridId(asc), "Sort$Price");
            Assert.Equal(new[] { "Road bike", "Kayak", "Mountain bike", "Sofa", "Wardrobe" }, Titles(desc));
        }

        [Fact]
        public void Paging_SecondPageShowsThirdItemOfSortByOrder()
        {
            // paged.aspx shows two items per page, in the same order as list.aspx's ascending
            // price sort, so page 2 starts with the third item of that order.
            string html = host.Get("/paged.aspx", null);
            Assert.Equal(new[] { "Wardrobe", "Sofa" }, Titles(html));
            // The pager link's target is found the same way as in GridId, but by the argument
            // Page$2.
            string page2 = host.PostBack("/paged.aspx", html, null, Regex.Match(html, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;Page\\$2").Groups[1].Value, "Page$2");
            Assert.Equal(new[] { "Mountain bike", "Kayak" }, Titles(page2));
        }

        [Fact]
        public void Grouping_OneHeadingPerCategory()
        {
            string html = host.Get("/grouped.aspx", null);
            // Each heading spans colspan 5, the Cells.Count of its row, which includes the empty
            // leading column SPGridView adds when grouping. Exactly one heading per category is
            // expected, in Bikes, Boats, Furniture order.
            MatchCollection headings = Regex.Matches(html, "<tr class=\"ms-gb\" isexp=\"true\"><td colspan=\"5\"><a title=\"Expand/Collapse\"[^>]*></a>([^<]*)</td>");
            Assert.Equal(new[] { "Category : Bikes", "Category : Boats", "Category : Furniture" }, headings.Cast<Match>().Select(m => m.Groups[1].Value));
            // The titles are compared sorted, so only which items appear is checked, not their
            // order inside the groups.
            Assert.Equal(new[] { "Mountain bike", "Road bike", "Kayak", "Sofa", "Wardrobe" }.OrderBy(t => t), Titles(html).OrderBy(t => t));
        }

        [Fact]
        public void Filters_ExpiredAndUnapprovedItemsAreHidden()
        {
            // Sofa and Road bike are the two items left out; both lists are sorted, so only the
            // set of shown items is checked.
            Assert.Equal(new[] { "Wardrobe", "Mountain bike", "Kayak" }.OrderBy(t => t), Titles(host.Get("/filtered.aspx", null)).OrderBy(t => t));
        }

        [Fact]
        public void DocumentLibrary_FilesLinkToTheirUrlsWithIcons()
        {
            string html = host.Get("/docs.aspx?list=Docs", null);
            // A file links to EncodedAbsUrl, which is the web URL, the list URL and the file name.
            // DocIcon is the extension without its dot, so report.pdf gets icpdf.gif and a text
            // file shows txt.
            Assert.Contains("<a href='" + host.BaseUrl + "/Docs/report.pdf'>report</a>", html);
            Assert.Contains("<img src='/_layouts/15/images/icpdf.gif' />", html);
            Assert.Contains("Type : txt", html);
        }

        [Fact]
        public void TextColumns_PlainTextStaysTextRichTextShowsItsMarkup()
        {
            // The template parameter names the columns to show, separated by ';'. A plain-text
            // value is HTML-encoded (&lt;C&gt;), while a rich-text Note value keeps its tags.
            string html = host.Get("/list.aspx?list=Notes&template=Title;Plug;Description", null);
            Assert.Contains(">USB &lt;C&gt; to HDMI<", html);
            Assert.Contains("><b>As new</b><", html);
        }

        [Fact]
        public void Errors_UnknownListAndEmptyList()
        {
            // An unknown list gives the list error and no grid table.
            string unknown = host.Get("/list.aspx?list=NoSuchList", null);
            Assert.Contains("List Error", unknown);
            Assert.DoesNotContain("<table cellspacing=\"0\"", unknown);
            // An empty list must give the empty message and not an error, even though
            // SPListItemCollection.GetDataTable gives null for it.
            string empty = host.Get("/list.aspx?list=Empty&template=Title", null);
            Assert.Contains("Nothing here", empty);
            Assert.DoesNotContain("List Error", empty);
        }
        #endregion

        #region tabs
        [Fact]
        public void Tabs_CountsTabsAndClickFiltersAndMarksTab()
        {
            string html = host.Get("/list.aspx", null);
            // Each tab label carries its item count.
            Assert.Contains(">Bikes (2)</a>", html);
            Assert.Contains(">Furniture (2)</a>", html);
            Assert.Contains(">Boats (1)</a>", html);
            // A tab click posts back to the page itself (target __Page) with AECFTab_ followed by
            // the category.
            string clicked = host.PostBack("/list.aspx", html, null, "__Page", "AECFTab_Furniture");
            Assert.Equal(new[] { "Sofa", "Wardrobe" }.OrderBy(t => t), Titles(clicked).OrderBy(t => t));
            // The clicked tab's cell gets the highlight background and white text. The Bikes tab
            // must not, so only one tab is marked.
            Assert.Matches("style='[^']*background-color:#0078d7;color:white'><a [^>]*AECFTab_Furniture", clicked);
            Assert.DoesNotMatch("style='[^']*background-color:#0078d7;color:white'><a [^>]*AECFTab_Bikes", clicked);
        }

        [Fact]
        public void Tabs_CategoryKeptOnSortAndDefaultTabOnFirstLoad()
        {
            string html = host.Get("/list.aspx", null);
            string clicked = host.PostBack("/list.aspx", html, null, "__Page", "AECFTab_Bikes");
            // A sort after a tab click must keep the category, leaving only the two bikes in
            // ascending price order.
            string sorted = host.PostBack("/list.aspx", clicked, null, GridId(clicked), "Sort$Price");
            Assert.Equal(new[] { "Mountain bike", "Road bike" }, Titles(sorted));
            // AECFTab_ with an empty category is the all-items tab.
            string all = host.PostBack("/list.aspx", sorted, null, "__Page", "AECFTab_");
            Assert.Equal(5, Titles(all).Count);

            // lefttabs.aspx, loaded fresh, opens on a default tab that shows only Boats.
            Assert.Equal(new[] { "Kayak" }, Titles(host.Get("/lefttabs.aspx", null)));
        }

        [Fact]
        public void Tabs_SortOrderColourAndLeftLayout()
        {
            string tabs = host.Get("/tabs.aspx", null);
            // tabs.aspx orders its tabs Furniture, Bikes, Boats, which is not alphabetical, and
            // gives Boats its own background colour.
            Assert.Matches(">Furniture \\(2\\)</a></td><td[^>]*><a [^>]*>Bikes \\(2\\)</a></td><td class=AECFTab style='[^']*;background-color:#ff0000'><a [^>]*>Boats \\(1\\)", tabs);
            string left = host.Get("/lefttabs.aspx", null);
            // lefttabs.aspx stacks its tabs vertically, one table row each.
            Assert.Matches(">Bikes \\(2\\)</a></td></tr><tr><td[^>]*><a [^>]*>Boats \\(1\\)</a></td></tr><tr>", left);
        }
        #endregion

        #region search and connections
        [Fact]
        public void Search_TextBoxAndDropDownFilterItems()
        {
            string html = host.Get("/list.aspx", null);
            // The control names start with their naming-container prefix, so they are matched by
            // suffix: text box 0, drop-down 1 and the search button.
            string box = Regex.Match(html, "name=\"([^\"]*AECFWPtbox0)\"").Groups[1].Value;
            string combo = Regex.Match(html, "<select name=\"([^\"]*AECFWPcombo1)\"").Groups[1].Value;
            string button = Regex.Match(html, "name=\"([^\"]*FilterButton)\"").Groups[1].Value;
            // The drop-down offers each distinct category once, sorted.
            Assert.Matches("<option value=\"Bikes\">Bikes</option>\\s*<option value=\"Boats\">Boats</option>\\s*<option value=\"Furniture\">Furniture</option>", html);

            // These form posts use an empty event target, so it is the posted button name and
            // value that start the search. BIKE finding both bikes shows the match ignores case.
            string found = host.PostBack("/list.aspx", html, null, "", "", new Dictionary<string, string> { { box, "BIKE" }, { button, "Search" } });
            Assert.Equal(new[] { "Mountain bike", "Road bike" }.OrderBy(t => t), Titles(found).OrderBy(t => t));

            string picked = host.PostBack("/list.aspx", html, null, "", "", new Dictionary<string, string> { { combo, "Boats" }, { button, "Search" } });
            Assert.Equal(new[] { "Kayak" }, Titles(picked));

            // A term that matches nothing leaves no item and shows the empty message.
            string none = host.PostBack("/list.aspx", html, null, "", "", new Dictionary<string, string> { { box, "piano" }, { button, "Search" } });
            Assert.Empty(Titles(none));
            Assert.Contains("Nothing here", none);

            // a drop-down of another column; the tabs count only what it leaves
            string tabs = host.Get("/tabs.aspx", null);
            string price = Regex.Match(tabs, "<select name=\"([^\"]*AECFWPcombo0)\"").Groups[1].Value;
            // The price drop-down lists raw numbers, not the currency text the grid shows.
            Assert.Matches("<option value=\"120\">120</option>\\s*<option value=\"250\">250</option>", tabs);
            // Here the drop-down's own name is the event target, so picking a price posts back
            // without the button. The tabs then count only the one item left, and a tab with no
            // items is not drawn.
            string cheap = host.PostBack("/tabs.aspx", tabs, null, price, "", new Dictionary<string, string> { { price, "120" } });
            Assert.Equal(new[] { "Sofa" }, Titles(cheap));
            Assert.Contains(">Furniture (1)</a>", cheap);
            Assert.DoesNotContain(">Bikes (", cheap);
        }

        [Fact]
        public void Search_ResetScriptServedAsWebResource()
        {
            string html = host.Get("/list.aspx", null);
            // The reset link calls resetAECFfilter with the filter's id.
            Assert.Contains("onclick='resetAECFfilter(\"WP\")'", html);
            bool found = false;
            // The function must come from one of the page's WebResource.axd scripts. Their src is
            // HTML-encoded in the markup, so it is decoded before it is requested.
            foreach (Match src in Regex.Matches(html, "<script src=\"(/WebResource.axd[^\"]*)\""))
                found |= host.Get(WebUtility.HtmlDecode(src.Groups[1].Value), null).Contains("function resetAECFfilter(id)");
            Assert.True(found);
        }

        [Fact]
        public void Connections_FilterValuesAndFieldValueLimitItems()
        {
            // URL filters: price feeds "Filter Value {2}" (Price), cat the field value for "$Category"
            Assert.Equal(5, Titles(host.Get("/connected.aspx", null)).Count);
            Assert.Equal(new[] { "Kayak" }, Titles(host.Get("/connected.aspx?price=700", null)));
            // Two values of price give the items matching either value, so repeated parameters
            // widen the result.
            Assert.Equal(new[] { "Kayak", "Wardrobe" }.OrderBy(t => t), Titles(host.Get("/connected.aspx?price=700&price=80", null)).OrderBy(t => t));
            Assert.Equal(new[] { "Sofa", "Wardrobe" }.OrderBy(t => t), Titles(host.Get("/connected.aspx?cat=Furniture", null)).OrderBy(t => t));
            // with no field provider, "$Category" takes the URL parameter Category
            Assert.Equal(new[] { "Kayak" }, Titles(host.Get("/grouped.aspx?Category=Boats", null)));
        }
        #endregion

        #region views, my items, author's tools
        [Fact]
        public void Views_FirstViewOnLoadAndOtherViewOnChoice()
        {
            // With no choice made, the page uses the first view: three items in its sort order,
            // with one column hidden by a display:none header cell.
            string html = host.Get("/views.aspx", null);
            Assert.Equal(new[] { "Wardrobe", "Sofa", "Mountain bike" }, Titles(html));
            Assert.Matches("<th scope=\"col\" style=\"display:none\">", html);
            string combo = Regex.Match(html, "<select name=\"([^\"]*AEGmdVC)\"").Groups[1].Value;
            // Choosing Boats in the AEGmdVC drop-down posts back with that drop-down as target.
            // That view hides no column and shows its date as 3 days ago.
            string boats = host.PostBack("/views.aspx", html, null, combo, "", new Dictionary<string, string> { { combo, "Boats" } });
            Assert.Equal(new[] { "Kayak" }, Titles(boats));
            Assert.DoesNotMatch("<th scope=\"col\" style=\"display:none\">", boats);
            Assert.Contains(">3 days ago", boats);
        }

        [Fact]
        public void MyItems_ToggleShowsOwnItemsThenAllAgain()
        {
            string html = host.Get("/list.aspx", "alice");
            Assert.Contains("<span>View my items</span>", html);
            // The first AECFMyItems click shows only the signed-in user's three items and relabels
            // the toggle. The second click restores all five items.
            string mine = host.PostBack("/list.aspx", html, "alice", "__Page", "AECFMyItems");
            Assert.Equal(new[] { "Mountain bike", "Sofa", "Wardrobe" }.OrderBy(t => t), Titles(mine).OrderBy(t => t));
            Assert.Contains("<span>View all items</span>", mine);
            string all = host.PostBack("/list.aspx", mine, "alice", "__Page", "AECFMyItems");
            Assert.Equal(5, Titles(all).Count);
            Assert.Contains("<span>View my items</span>", all);
        }

        [Fact]
        public void AuthorTools_EditIconsOnOwnItemsAndRelistOnExpired()
        {
            string html = host.Get("/tools.aspx", "alice");
            // Edit links appear only on the signed-in user's own items (item 1, not item 2) and
            // never on an anonymous request. The attachment link names the list by its id.
            Assert.Contains("/Lists/Ads/EditForm.aspx?ID=1&", html);
            Assert.Contains("/_layouts/AttachFile.aspx?ListId=11111111-2222-3333-4444-555555555555&ItemId=5'", html);
            Assert.DoesNotContain("EditForm.aspx?ID=2&", html);
            Assert.DoesNotContain("EditForm.aspx", host.Get("/tools.aspx", null));

            // My items also lists Sofa (id 3), which alone gets a relist link; item 1 gets none.
            string mine = host.PostBack("/tools.aspx", html, "alice", "__Page", "AECFMyItems");
            Assert.Contains("Sofa", Titles(mine));
            Assert.Contains("AERelist.aspx?list=Ads&id=3'", mine);
            Assert.DoesNotContain("AERelist.aspx?list=Ads&id=1'", mine);
        }
        #endregion
    }
}
