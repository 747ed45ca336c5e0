/*
 * Shows a SharePoint list as a classifieds grid that users can filter, sort, page, tab and group.
 * Editor properties, query-string parameters and a pipe-separated Options string configure it.
 * CreateChildControls builds the filter bar, the post button and an unbound grid. OnPreRender,
 * which runs after the postback events have set the sort, page, tab and filter state, loads the
 * items into a DataTable, filters and sorts them through a DataView and binds the grid. During
 * that bind, gv_RowDataBound rewrites each cell into links, thumbnails, mail icons and edit
 * buttons. RenderContents then writes the category tabs, the dialog helper scripts, the
 * accumulated messages, the styles and, when tracing, the trace list kept in dmp.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Web;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

[assembly: WebResource("AEClassifiedsWebpart.reset.js", "text/javascript")]
[assembly: WebResource("AEClassifiedsWebpart.edit.gif", "image/gif")]
[assembly: WebResource("AEClassifiedsWebpart.report.gif", "image/gif")]

namespace AEClassifiedsWebpart
{
    /// <summary>
    /// A web part whose personalizable properties are edited through the single MyEditor part
    /// returned by CreateEditorParts. Several of them have a query-string counterpart (site, list,
    /// view, template, filter, expires, pagesize, thumbnail, options, footer, tabs) that replaces
    /// the stored value for one request only; the stored property itself is never changed.
    /// </summary>
    public class AEClassifieds : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Count of consumer parameters offered to every filter provider, named "Filter Value {1}"
        /// through "Filter Value {20}". OnPreRender reads the number back out of the connected
        /// parameter name and uses it as a 1-based position in the template's column list, so
        /// parameter n filters the n-th template column.
        /// </summary>
        private const int FilterNumber = 20;
        /// <summary>
        /// Its length is what OnPreRender strips from a provider's ParameterName before trimming
        /// the braces and parsing the number, so it must match the names built in
        /// SetConsumerFilterConnection exactly, including the trailing space.
        /// </summary>
        private const string FilterNamePrefix = "Filter Value ";

        /// <summary>
        /// Empty means the current web. A value starting with "http" opens a separate site
        /// collection and its root web, and anything else is opened as a web path inside the
        /// current site collection (see CreateChildControls). The query parameter "site" replaces
        /// it, and the value is also passed on as site= or AEDVSite= in the detail links.
        /// </summary>
        protected string _SiteName = "";
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the name of the site")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Site Name")]
        public string SiteName
        {
            get { return _SiteName; }
            set { _SiteName = value; }
        }

        /// <summary>
        /// Title of the list looked up in myWeb.Lists. When it is empty, OnPreRender returns before
        /// loading data and no post button is built, so only the filter bar and the messages are
        /// rendered.
        /// </summary>
        protected string _ListName = "";
        [System.Web.UI.WebControls.WebParts.WebDisplayName("List Name")]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the name of the list")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        public string ListName
        {
            get { return _ListName; }
            set { _ListName = value; }
        }

        /// <summary>
        /// One view name, or several separated by semicolons to get a view drop-down. An optional
        /// "|label" suffix sets that drop-down's caption: "All;Mine|Show" gives the views All and
        /// Mine under the label Show. A single name is used directly as the query's list view.
        /// </summary>
        protected string _ViewName = "";
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the name of the List View (optional)")]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("View Name")]
        public string ViewName
        {
            get { return _ViewName; }
            set { _ViewName = value; }
        }

        /// <summary>
        /// Semicolon-separated column titles. Each entry may carry ":style" (commas stand for
        /// semicolons), "/view=name", "/more", "=format" or "|header" modifiers, all parsed in
        /// CreateChildControls. The ID column is always appended as the last entry, and each
        /// entry's position is the index shared by all the per-column arrays.
        /// </summary>
        protected string _Template = "";
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Field Template")]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the List columns (separated by semicolons) to be displayed")]
        public string Template
        {
            get { return _Template; }
            set { _Template = value; }
        }

        /// <summary>
        /// Display name of the grouping column. OnPreRender resolves it to an internal name, turns
        /// on grouping and sorts by it first. Grouping adds a leading cell to every grid row, which
        /// is why every cell lookup in gv_RowDataBound adds one to its index when AllowGrouping is
        /// set.
        /// </summary>
        protected string _GroupBy = "";
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Group By")]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the name of the List column to be used for grouping")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        public string GroupBy
        {
            get { return _GroupBy; }
            set { _GroupBy = value; }
        }

        /// <summary>
        /// Acts only on a first load (not a postback) and only when GroupBy is set, through the
        /// startup script registered in RenderContents.
        /// </summary>
        protected bool _CollapseGroups = false;
        [System.Web.UI.WebControls.WebParts.WebDescription("Show Groups collapsed when opening the page")]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Show Groups collapsed")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        public bool CollapseGroups
        {
            get { return _CollapseGroups; }
            set { _CollapseGroups = value; }
        }

        /// <summary>
        /// Column display name with an optional trailing " asc" or " desc"; "Price desc" sorts by
        /// Price's internal name, descending. Used only when neither a header click in this request
        /// nor a sort kept in ViewState exists.
        /// </summary>
        protected string _SortBy = "";
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the name of the List column to be used for default sorting")]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Sort By")]
        public string SortBy
        {
            get { return _SortBy; }
            set { _SortBy = value; }
        }

        /// <summary>
        /// Top writes the tabs above the grid. Left and Right put them into the vTabCellLeft or
        /// vTabCellRite table cells. None turns category tabs off. The "tabs" query parameter is
        /// matched by capitalizing its first letter, so "left" and "LEFT" both give Left.
        /// </summary>
        public enum TabLayouts
        {
            Top,
            Right,
            Left,
            None
        }

        /// <summary>
        /// Default None: category tabs only appear once a layout is chosen here or through the
        /// "tabs" query parameter.
        /// </summary>
        protected TabLayouts _TabLayout = TabLayouts.None;
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDescription("choose how the category tabs should be positioned")]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Category Tab Layout")]
        public TabLayouts TabLayout
        {
            get { return _TabLayout; }
            set { _TabLayout = value; }
        }

        /// <summary>
        /// An optional leading "!" and trailing "/button[=label]", "/refresh[=label]" and
        /// "/reset[=label]" markers, then semicolon-separated entries of the form
        /// "column|caption:width". A "@" prefix gives a drop-down, a "$" prefix a hidden filter fed
        /// by a connection or the URL, and anything else a text box. The markers must come in that
        /// order, because each one cuts off everything after it.
        /// </summary>
        protected string _SearchFilter = "";
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the List column name(s) for interactive searching")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Search Box")]
        public string SearchFilter
        {
            get { return _SearchFilter; }
            set { _SearchFilter = value; }
        }

        /// <summary>
        /// Items whose date column (Created unless the datecolumn option names another) is older
        /// than this many days are filtered out, except in My items mode, so owners can still see
        /// and relist them. Zero turns this off. With relist=1 the same count decides when the
        /// relist icon appears. The "expires" query parameter replaces it.
        /// </summary>
        protected int _ExpireDays = 0;
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the number of days for which an item will be shown. Enter '0' to disable this option")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Expires after n days")]
        public int ExpireDays
        {
            get
            {
                return _ExpireDays;
            }
            set
            {
                _ExpireDays = value;
            }
        }

        /// <summary>
        /// Zero or less leaves paging off. A positive value turns on grid paging with that many
        /// rows per page and is stored again on every page change. The "pagesize" query parameter
        /// replaces it.
        /// </summary>
        protected int _PageSize = 0;
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Rows per page")]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the number of rows per page")]
        public int PageSize
        {
            get
            {
                return _PageSize;
            }
            set
            {
                _PageSize = value;
            }
        }

        /// <summary>
        /// Pixel height for attachment thumbnails, linked images and the default picture wrapper.
        /// Zero omits the height attribute, and a thumbnailwidth option takes precedence over it.
        /// The "thumbnail" query parameter replaces it.
        /// </summary>
        protected int _ThumbnailHeight = 48;
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the height of the User's thumbnail image in pixels (0=default size)")]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Image Height")]
        public int ThumbnailHeight
        {
            get { return _ThumbnailHeight; }
            set { _ThumbnailHeight = value; }
        }

        /// <summary>
        /// An image URL ending in .jpg, .gif or .png becomes a CSS background-image; anything else
        /// is used as a CSS background value such as a colour. When set, the web part title is
        /// written inside a banner div styled in RenderContents.
        /// </summary>
        protected string _Banner = "";
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the optional banner image URL or color")]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Webpart Banner")]
        public string Banner
        {
            get { return _Banner; }
            set { _Banner = value; }
        }

        /// <summary>
        /// Copied into headerText in OnPreRender; RenderContents may append the bids-closed message
        /// before placing the result in the headText literal above the grid.
        /// </summary>
        protected string _HeaderText = "";
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the optional header text")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Header Text")]
        public string HeaderText
        {
            get { return _HeaderText; }
            set { _HeaderText = value; }
        }

        /// <summary>
        /// Written as-is after the scripts. The "footer" query parameter replaces it, but only
        /// after HTML-encoding.
        /// </summary>
        protected string _FooterText = "";
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the optional footer text")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Footer Text")]
        public string FooterText
        {
            get { return _FooterText; }
            set { _FooterText = value; }
        }

        /// <summary>
        /// Split at ";" in CreateChildControls into the report recipient and a subject template
        /// that may use {ID} and {Title}; the subject defaults to "Report Ad {ID}:". When empty,
        /// the Report column renders blank. Its raw value is also passed on as report= in the
        /// detail links.
        /// </summary>
        protected string _InappropriateAd = "";
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the email address and mail subject")]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Report inappropriate Ad")]
        public string InappropriateAd
        {
            get { return _InappropriateAd; }
            set { _InappropriateAd = value; }
        }

        protected bool _ShowHeader = true;
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDescription("Turn column headers (column titles) on or off")]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Show Column Headers")]
        public bool ShowHeader
        {
            get { return _ShowHeader; }
            set { _ShowHeader = value; }
        }

        /// <summary>
        /// When true, OnPreRender adds a "[_ModerationStatus] = 0" row filter, so only items whose
        /// moderation status is 0 (the value the Approval Status column shows as Approved) remain.
        /// </summary>
        protected bool _ShowOnlyApprovedItems = false;
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Show only approved items")]
        [System.Web.UI.WebControls.WebParts.WebDescription("display/or suppress posts that have not yet been approved")]
        public bool ShowOnlyApprovedItems
        {
            get { return _ShowOnlyApprovedItems; }
            set { _ShowOnlyApprovedItems = value; }
        }

        /// <summary>
        /// Adds an online-status icon in front of the Author cell. The markup depends on SPVersion,
        /// and the icon is keyed to the author's e-mail address, which stays empty unless the
        /// expanded user value carries more than three parts and no mailTo template is set.
        /// </summary>
        protected bool _ShowPresence = false;
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Show Presence Icon")]
        [System.Web.UI.WebControls.WebParts.WebDescription("Show or hide the Author's presence icon")]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        public bool ShowPresence
        {
            get { return _ShowPresence; }
            set { _ShowPresence = value; }
        }

        /// <summary>
        /// True renders Created and Modified as a relative time through
        /// SPUtility.TimeDeltaAsString; false renders them in the month-day pattern. Both forms get
        /// the "new" icon while the item is recent.
        /// </summary>
        protected bool _ShowTimeDelta = true;
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Display published Date as string")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebDescription("either display the published Date as a date or a string")]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        public bool ShowTimeDelta
        {
            get { return _ShowTimeDelta; }
            set { _ShowTimeDelta = value; }
        }

        /// <summary>
        /// Pipe-separated "name=value" pairs such as "trace=1|currency=$|morewords=20", parsed in
        /// CreateChildControls. The "options" query parameter replaces the whole string for one
        /// request.
        /// </summary>
        protected string _Options = "";
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Options")]
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter additional web part options as needed")]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        public string Options
        {
            get { return _Options; }
            set { _Options = value; }
        }

        protected string _LicenseKey = "";
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter your Product License Key")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("License Key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }

        protected DateTime _InstallDate;
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        [System.Web.UI.WebControls.WebParts.WebDisplayName("Install Date")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }

        public static string licenseInfo = "";
        private string lic = "";
        private string lit = "";
        /// <summary>
        /// Both arrays are indexed by an entry's position in sFilter, and only one of the two slots
        /// is filled for each entry, so the search filter can hold at most ten entries.
        /// </summary>
        private TextBox[] tbox = new TextBox[10];
        private DropDownList[] combo = new DropDownList[10];
        private ArrayList ColumnNames = new ArrayList();
        /// <summary>
        /// Set by gv_Sorting while postback events are handled and read by OnPreRender when it
        /// builds the DataView sort; they are empty on requests without a header click.
        /// </summary>
        private string sortExp = "";
        private string sortDir = "";
        /// <summary>
        /// Parallel lists filled in tab display order: category name, item count and
        /// background-colour style. They are filled in OnPreRender, but the tab HTML itself is
        /// built there directly into filterTabs.
        /// </summary>
        private ArrayList Categories = new ArrayList();
        private ArrayList CatCounter = new ArrayList();
        private ArrayList CatColours = new ArrayList();
        /// <summary>
        /// Index in sFilter of the search entry that acts as the category drop-down, or -1 when
        /// there is none. Its selection picks the category, and it is excluded from the ordinary
        /// combo filters so the category filter is applied only once.
        /// </summary>
        private int categoryCombo = -1;
        private System.Web.UI.WebControls.LinkButton newEntryButton = new System.Web.UI.WebControls.LinkButton();
        /// <summary>
        /// Created fresh in every CreateChildControls with view state off, so its columns and data
        /// are rebuilt and rebound in every OnPreRender.
        /// </summary>
        private MySPGridView gv;
        /// <summary>
        /// Becomes true only after a successful bind. RenderContents draws the tabs, the grid and
        /// the dialog scripts only then; otherwise it writes just the collected messages, footer
        /// and styles.
        /// </summary>
        private bool gvOK = false;
        /// <summary>
        /// Turned on by AEtrace=1 or the trace option. Every stage then appends notes to dmp, which
        /// RenderContents writes as a list at the very end.
        /// </summary>
        private bool trace = false;
        private System.Web.UI.LiteralControl headText;
        private string selCategory = "";
        /// <summary>
        /// The login of the request user with any claims prefix up to "|" removed. It is compared
        /// case-insensitively with the login part of each Author value to decide who sees the edit
        /// icons.
        /// </summary>
        private string userName = "";
        /// <summary>
        /// Ends with "?ID=", so each row appends its item ID to reach the edit form for that item.
        /// </summary>
        private string editURL = "";
        /// <summary>
        /// Appended to every template, so the last column of each row always carries the item ID
        /// that gv_RowDataBound reads as viewId.
        /// </summary>
        private string idColumn = "ID";
        /// <summary>
        /// Full URLs of all attachments of the queried items. A cell finds its own by looking for
        /// "/{id}/" in the path, because the attachment URL prefix ends in a folder named after the
        /// item ID.
        /// </summary>
        private System.Collections.ArrayList Attachments = new System.Collections.ArrayList();
        private string detailViewUrl = "";
        /// <summary>
        /// Display names of the template columns whose field type is Currency; those cells are
        /// right-aligned and formatted with two decimals.
        /// </summary>
        private System.Collections.ArrayList Currency = new System.Collections.ArrayList();
        private string inappropTo = "";
        private string inappropSubject = "";
        /// <summary>
        /// Default age in days for the "new" icon; the AE_NewFlag appSetting replaces it with an
        /// integer.
        /// </summary>
        private int newFlagDays = 3;
        /// <summary>
        /// The active list view. Template entries tagged "/view=name" with another name are hidden
        /// in both the header and the data rows.
        /// </summary>
        private string selViewName = "";
        /// <summary>
        /// These arrays all come from the same split of the template and share one index per
        /// column, with the ID column last. columns holds display names, headers holds the header
        /// captions, and the others hold per-column modifiers and field metadata.
        /// </summary>
        private string[] columns;
        private string[] headers;
        private string[] styles;
        private string[] hiddens;
        private string[] formats;
        private string[] hasmore;
        private string[] colType;
        private bool[] richText;
        private string[] columnInternalNames;
        private string[] viewcol;
        private string pageURL;
        /// <summary>
        /// HTML trace buffer, appended to throughout the request and written only when trace is on.
        /// </summary>
        private string dmp = "";
        private string filterTabs = "";
        private Microsoft.SharePoint.SPSite mySite;
        private SPWeb myWeb;
        /// <summary>
        /// Set by the AE_TimeDelta appSetting. Relative times are then measured against the web's
        /// server time instead of the web server's local clock.
        /// </summary>
        private bool serverTimeDelta = false;
        private DropDownList ViewCombo;
        /// <summary>
        /// Placed on either side of the content cell in the layout table. They render as table
        /// cells only when RenderContents gives them text for a Left or Right tab layout.
        /// </summary>
        private Label vTabCellLeft = new Label();
        private Label vTabCellRite = new Label();
        /// <summary>
        /// Base inline style of every tab. Vertical layouts replace it, and the tabcss option
        /// appends to it.
        /// </summary>
        private string tabCss = "padding:6px;color:inherit;width:125px;border-right:3px solid white;text-align:center;";
        private string tabLinkStyle = "style='text-decoration:none;color:inherit'";
        private string cssStyle = "";
        private string activeTabCss = "background-color:#0078d7;color:white";
        private string backgroundStyle = "";
        private string attachURL = "";
        private string relistURL = "";
        private string imagePath = "";
        private string sendEmailUrl = "";
        private string userMail = "";
        private bool hasViewCombo = false;
        private string[] Vnames;
        /// <summary>
        /// Major farm build version: 14 and up use modal dialogs, 15 and up use the 15-hive image
        /// paths and the newer presence markup. The spversion option can override it after it is
        /// read.
        /// </summary>
        private int SPVersion;
        /// <summary>
        /// "default" opens the list's display form in a dialog. A name ending in .aspx becomes
        /// detailViewUrl and is then cleared. Any other non-empty value opens AEDetailView.aspx
        /// with that value as its template. Empty uses the standard detail page.
        /// </summary>
        private string detailViewTemplate = "";
        /// <summary>
        /// One ArrayList per search entry, added in the same order as sFilter, so index i always
        /// belongs to combo[i].
        /// </summary>
        private ArrayList comboValues = new ArrayList();
        /// <summary>
        /// Template index of the Report pseudo-column, or -1 when the template has none.
        /// </summary>
        private int reportColumn = -1;
        /// <summary>
        /// Incremented for every presence icon so that each image gets its own id on the page.
        /// </summary>
        private int pawnID = 0;
        private bool useSPMail = false;

        /// <summary>
        /// Search entries stripped of captions and widths, but still carrying their "@" or "$"
        /// prefix. OnPreRender trims the prefix to find the field.
        /// </summary>
        private string[] sFilter;
        private int currentLCID = 1033;
        private bool fulltrace = false;
        private bool externalSite = false;
        private bool hiliteViewAll;
        private bool emptyTabSelected = false;
        private bool userIsAnonymous = false;
        private bool hasError = false;
        private bool relist = false;
        private bool sp2007 = false;
        private bool isDisabled = false;
        private bool suppressGroupCount = false;
        private int listType = 0;
        private bool isPictureLibrary = false;
        private bool isDocumentLibrary = false;
        private bool includeViewFields = false;
        private bool hasTabs;
        /// <summary>
        /// Holds the selected category across postbacks, because the grid keeps no view state. It
        /// is read when a postback came from neither a tab nor the category drop-down.
        /// </summary>
        private HiddenField currentTab;
        private bool useThumbnails = false;
        private bool relistAlways = false;
        private Label viewLabel;
        private bool showEmptyTabs;
        private int nbrFilterConnections = 0;
        /// <summary>
        /// Tooltips and dialog titles taken from the tooltips option, split at ";". Index 0 is
        /// edit, 1 upload, 2 mail, 3 view picture, 5 relist and 6 archive, so a replacement must
        /// keep at least seven entries in that order.
        /// </summary>
        private string[] localeTooltips;
        private bool viewAllTabOnTop = false;
        private bool showOnBehalfUser = false;
        private Button FilterButton;
        private bool chromeBrowser;
        private bool hideAuthor;
        private string linkTarget = "";
        private string visitCaption = "visit";
        private bool archiveButton;
        private string mailTo = "";
        private string currencySymbol = "";
        private string rowCssStyle = "border-bottom:1px solid #ddd";
        private int SPBuild;
        /// <summary>
        /// Caption of the tab that clears the category. The value "none" removes that tab.
        /// </summary>
        private string emptyTab = "View all";
        private string categoryField = "Category";
        private string onBehalfColumn = "";
        /// <summary>
        /// The "Picture" entry in the template is replaced by this column, with pictureColumnName
        /// as its header.
        /// </summary>
        private string attachmentColumn = "Attachments";
        private string activeValue = "active";
        private string pictureColumnName = "Picture";
        private string postAnItem = "Post an item";
        private string tabSortOrder = "";
        private string tabColors = "";
        /// <summary>
        /// Word limit applied to "/more" columns before the ellipsis.
        /// </summary>
        private int nbrMoreWords = 10;
        private string defaultTab = "";
        private string hideColumns = "";
        private string mailSubject = "";
        private string useContentTypes = "";
        private string newItemURL = "";
        private string spImgPath = "/_layouts/images/";
        private string currentUser = "";
        private string tabIcons = "";
        private DateTime bidsClosedDate;
        private string mailIcon = "";
        /// <summary>
        /// In document and picture libraries, the column whose cell becomes a link to the file
        /// itself.
        /// </summary>
        private string nameField = "Name";
        private string internalListName = "";
        private string thumbnailWidth = "";
        private SPList myList;
        private string googleApiKey = "";
        private int mapZoom = 11;
        private string thumbnailClick = "";
        private bool uploadPicture = true;
        /// <summary>
        /// Column whose date drives both expiry and the relist icon. The relist check needs it to
        /// appear in the template.
        /// </summary>
        private string itemDateColumn = "Created";
        private string headerText = "";
        private string tabWidth = "125";
        private bool isTile = false;
        private int Licensed = 0;
        private bool isSPFx = false;
        private TabLayouts tabLayout;
        private bool externalUser = false;
        private string editPrice = "";
        private string placeBid = "place bid..";
        private string lastBidder = "Last Bidder";
        private string popupTitle = "Details";
        private string myItemsButton = "";
        private string viewAllItems = "View all items";
        private string viewMyItems = "View my items";
        private string statusField = "Status";
        /// <summary>
        /// Only nine filter connections are recorded; further providers are skipped in OnPreRender.
        /// </summary>
        private string[] filterConnectionValues = new string[9];
        private string[] filterConnectionColumn = new string[9];
        private string refreshButton = "";
        private string archiveURL = "";
        private int pageSize = 0;
        private int expireDays = 0;
        private string pagerStyle = "";
        private string pagerActiveStyle = "";
        private int pageButtonCount = 10;
        private string pictureTitle = "Picture";
        private string picWrapStyle = "";
        private bool openDialog = true;
        private int maxImageWidth = 128;
        /// <summary>
        /// Cleared when the bidsclosed option date is already past. Price links are then no longer
        /// built, and the closed message is appended to the header.
        /// </summary>
        private bool bidsOpen = true;
        private string bidsClosedMessage = "";
        private bool showAll = true;
        /// <summary>
        /// Dialog width and height used when a document link opens a .pdf file in a popup.
        /// </summary>
        private uint pdfPopW = 640;
        private uint pdfPopH = 800;
        private string listName = "";
        private string template = "";
        private string referrerUrl = "";
        private string viewName = "";
        private string siteName = "";
        private string groupBy = "";
        private string searchFilter = "";
        private int thumbnailHeight = 48;
        private bool hideApprovalColumns;
        private bool useCreatedByMail;
        private string viewURL = "";
        /// <summary>
        /// Last value received from the field connection. While myProvider is set, "$" search
        /// entries use it instead of the URL parameter.
        /// </summary>
        private string myConnField = "";
        private IWebPartField myProvider;
        /// <summary>
        /// Every connected filter provider, in connection order. OnPreRender turns each one that
        /// has values into one OR group of the row filter.
        /// </summary>
        private List<IFilterValues> filterProviders = new List<IFilterValues>();

        /// <summary>
        /// Callback handed to the provider's GetFieldValue. A null value is ignored and leaves
        /// myConnField empty; any other value is cast to string, so a non-string value throws.
        /// </summary>
        private void ReceiveField(object objField)
        {
            if (objField != null)
            {
                myConnField = (string)objField;
                dmp += "<li>Value received=" + myConnField;
            }
        }

        /// <summary>
        /// Consumer endpoint for a single field value. Keeping the provider is what makes "$"
        /// hidden filters prefer the connected value over the query string.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;
            provider.GetFieldValue(ReceiveField);
        }

        /// <summary>
        /// Accepts any number of filter providers and offers each the twenty "Filter Value {n}"
        /// parameters, which support single, multiple and all values. The provider is stored before
        /// the null check, so the list keeps every connection in order.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.ConnectionConsumer("Filter Values", "AEListSearchFilterValuesProvider", AllowsMultipleConnections = true)]
        public void SetConsumerFilterConnection(IFilterValues filterProvider)
        {
            dmp += "<li>Set Consumer Filter Connection, Set Consumer Parameters (IFilterValues)";
            filterProviders.Add(filterProvider);

            if (filterProvider != null)
            {
                List<ConsumerParameter> consumerParameters = new List<ConsumerParameter>();
                for (int index = 1; index <= FilterNumber; index++)
                {
                    consumerParameters.Add(new Microsoft.SharePoint.WebPartPages.ConsumerParameter(
                        FilterNamePrefix + "{" + index + "}",
                        ConsumerParameterCapabilities.SupportsAllValue | ConsumerParameterCapabilities.SupportsMultipleValues | ConsumerParameterCapabilities.SupportsSingleValue
                    ));
                }
                filterProvider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(consumerParameters));
            }
        }

        /// <summary>
        /// Returns only the custom editor part. Its ID is derived from this web part's ID so that
        /// several instances on one page get distinct editor IDs.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList EditorPartsArray = new ArrayList();
            MyEditor MyEditorPart = new MyEditor();
            MyEditorPart.ID = this.ID + "_editorPart";
            EditorPartsArray.Add(MyEditorPart);
            return new EditorPartCollection(EditorPartsArray);
        }

        #region Events
        /// <summary>
        /// Toggles the direction when the same column header is clicked again and starts at
        /// ascending for a new column. Clicking Price gives asc, clicking it again desc, then asc
        /// again. The choice is kept in the web part's ViewState, because the grid's own view state
        /// is off, and it is also copied to sortExp and sortDir for this request's OnPreRender.
        /// </summary>
        void gv_Sorting(object sender, System.Web.UI.WebControls.GridViewSortEventArgs e)
        {
			if (trace)
			{
				dmp += "<li>sorting: " + e.SortExpression;
			}
            //get the old sort expression
            try
            {
                string oldSortExpression = "";
                if (this.ViewState["SortExpression"] != null)
                    oldSortExpression = this.ViewState["SortExpression"].ToString();

                //get old sort direction
                string oldSortDirection = "asc";
                if (this.ViewState["SortDirection"] != null)
                    oldSortDirection = this.ViewState["SortDirection"].ToString();

                //determine new sort direction        
                string newSortDirection = "asc";
                // Only a repeat click on the remembered expression flips the direction; any other
                // column resets to ascending.
                if (e.SortExpression == oldSortExpression)
                {
                    newSortDirection = oldSortDirection == "asc" ? "desc" : "asc";
                }

                if (trace)
                {
                    dmp += "/" + newSortDirection;
                }

                //save the new sort expression in the ViewState
                this.ViewState["SortExpression"] = e.SortExpression;
                this.ViewState["SortDirection"] = newSortDirection;

                //sort the gridview
                sortExp = e.SortExpression;
                sortDir = newSortDirection;
            }
            catch (Exception x)
            {
                lit += "<br>Sort Error: " + x.Message;
            }
        }

        /// <summary>
        /// Runs during postback event handling, before OnPreRender binds the data, so the new index
        /// is already in place when the rebuilt grid is bound. PageSize is set again because the
        /// grid is recreated on each request.
        /// </summary>
        protected void gv_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            if (trace) { dmp += "<li>PageIndexChanging=" + e.NewPageIndex; }
            // Set the new page number into the grid's PageIndex property
            gv.PageIndex = e.NewPageIndex;
            gv.PageSize = pageSize;
        }

        /// <summary>
        /// Called for every grid row during the DataBind in OnPreRender, after columns and their
        /// metadata arrays have been filled. Header rows only get hidden and aligned. Data rows are
        /// formatted in three passes: capture the raw cell texts, rewrite each cell by column kind,
        /// then apply "=" format templates that may combine the already formatted cells.
        /// </summary>
        protected void gv_RowDataBound(Object sender, GridViewRowEventArgs e)
        {
            //
            // Header Styles
            //
            if (e.Row.RowType == DataControlRowType.Header)
            {
                // Template index i maps to cell iCol; grouping adds one leading cell, so every
                // index shifts by one.
                for (int i = 0; i < columns.Length; i++)
                {
                    int iCol = i;
                    if (gv.AllowGrouping) iCol++;

                    // hide non-default views
                    if (!string.IsNullOrEmpty(viewcol[i]))
                    {
                        // Columns tagged for another view are hidden rather than removed, so the
                        // cell positions stay aligned with the template.
                        if (viewcol[i] != selViewName) e.Row.Cells[iCol].Attributes.Add("style", "display:none");
                    }

                    // right-align currency columns
                    if (Currency.IndexOf(columns[i]) >= 0 && SPVersion >= 14)
                    {
                        e.Row.Cells[iCol].HorizontalAlign = HorizontalAlign.Right;
                        e.Row.Cells[iCol].Style.Add("text-align", "right");
                        e.Row.Cells[iCol].Style.Add("padding-right", "7px");
                    }
                }
            }

            //
            // Data Row Styles
            //
            else if (e.Row.RowType == DataControlRowType.DataRow)
            {
                string title = "";
                string userEmail = "";
                string mailBody = "";
                string createdBy = "";
                string authorMail = "";
                string authorValue = "";
                bool isAuthor = false;
                bool hasEditColumn = false;
                // Raw cell texts captured before any cell is rewritten. The relist check reads its
                // date from here because the formatted cell no longer holds a parseable date. Only
                // the first 50 template columns fit.
                string[] vals = new string[50];

                // First pass: note the Author value and whether a separate Edit column exists, so
                // the Edit column and the edit icons work whatever order the columns come in.
                for (int i = 0; i < columns.Length; i++)
                {
                    int iCol = i;
                    if (gv.AllowGrouping) iCol++;

                    vals[i] = e.Row.Cells[iCol].Text;
                    if (columnInternalNames[i] == "Author") authorValue = vals[i];
                    else if (columnInternalNames[i] == "Edit") hasEditColumn = true;
                }

                // now format the columns
                for (int i = 0; i < columns.Length; i++)
                {
                    try
                    {
                        int iCol = i;

                        // The ID is always the last template column. With grouping it sits one
                        // cell further right, at columns.Length.
                        string viewId = e.Row.Cells[columns.Length - 1].Text;
                        string imgCell = "";
                        if (gv.AllowGrouping)
                        {
                            iCol = i + 1;
                            viewId = e.Row.Cells[columns.Length].Text;
                        }

                        // hide non-default views
                        if (!string.IsNullOrEmpty(viewcol[i]))
                        {
                            // Cells of another view are hidden and skip all formatting, including
                            // styles and the word limit.
                            if (viewcol[i] != selViewName)
                            {
                                e.Row.Cells[iCol].Attributes.Add("style", "display:none");
                                continue;
                            }
                        }

                        if (i == 0 && trace) { dmp += "<li><b>ID=" + viewId + "</b>"; }

                        // are we ready to replace content ?
                        string val = e.Row.Cells[iCol].Text;
                        if (fulltrace)
                        {
                            dmp += "<br><b>" + columns[i] + "</b>=" + val + "|type=" + colType[i] + "|format=" + formats[i] + "|name=" + columnInternalNames[i];
                        }
                        //
                        if (!string.IsNullOrEmpty(val))
                        {
                            // The grid HTML-encodes bound values, so "&amp;" is turned back into
                            // "&" before the value is matched or placed into links.
                            val = val.Replace("&amp;", "&");

                            // if 'on behalf', save the column value
                            if (columns[i] == onBehalfColumn) { userEmail = val; }

                            string picWrap = "<div class=AECFpicture style='" + picWrapStyle + "'>";
                            //
                            // check for document library
                            //
                            if ( isDocumentLibrary || isPictureLibrary)
                            {
                                int itemId = int.Parse(viewId);
                                SPListItem item = myList.GetItemById(itemId);
                                imgCell = item["EncodedAbsUrl"].ToString();
                            }

                            //
                            // check for Name column
                            //
                            if (columnInternalNames[i] == "Title")
                            {
                                title = val;
                                string rep = "";
                                // Extra parameters for the detail page: the report recipient and
                                // subject, the on-behalf column and, with the usermail option,
                                // usermail=1.
                                if (!string.IsNullOrEmpty(_InappropriateAd)) rep = "&report=" + _InappropriateAd;
                                if (!string.IsNullOrEmpty(onBehalfColumn)) rep += "&onbehalf=" + onBehalfColumn;
                                if (useCreatedByMail) rep += "&usermail=1";

                                string site = "";
                                //
                                // popup details
                                //
                                if (detailViewTemplate == "default")
                                {
                                    string jscript = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + viewURL + viewId + "', title:'" + popupTitle + "', dialogReturnValueCallback:AECFRefreshCallback})}tdql1();";
                                    e.Row.Cells[iCol].Text = "<a href='#' onclick=\"" + jscript + "\">" + val + "</a>";
                                }
                                //
                                // open template
                                //
                                else if (!string.IsNullOrEmpty(detailViewTemplate))
                                {
                                    if (!string.IsNullOrEmpty(siteName)) site = "&AEDVSite=" + siteName;
                                    string jscript = SPContext.Current.Web.Url + "/_layouts/AEDetailViewWebpart/AEDetailView.aspx?AEDVList=" + listName + site + rep + "&AEDVId={id}&AEDVTemplate={template}";
                                    string prepLink = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + jscript + "', title:'" + popupTitle + "'})}tdql1();\" href=\"#\">";
                                    string href = prepLink.Replace("{id}", viewId);
                                    string dv = detailViewTemplate;
                                    // From version 14 on the page opens in a modal dialog; before
                                    // that it is a plain link using the target option.
                                    if (SPVersion >= 14)
                                    {
                                        e.Row.Cells[iCol].Text = "<a " + href.Replace("{template}", dv) + val + "</a>";
                                    }
                                    else
                                    {
                                        jscript = jscript.Replace("{id}", viewId);
                                        jscript = jscript.Replace("{template}", dv);
                                        e.Row.Cells[iCol].Text = "<a href='" + jscript + "'" + linkTarget + ">" + val + "</a>";
                                    }
                                }
                                //
                                // open page
                                //
                                else
                                {
                                    if (!string.IsNullOrEmpty(siteName)) site = "&site=" + siteName;
                                    // For item 7 of list Ads this gives
                                    // detailViewUrl?id=7&Source=<encoded page>&list=Ads, followed
                                    // by the optional site, report and currency parameters.
                                    string fLink = detailViewUrl + "?id=" + viewId + "&Source=" + referrerUrl + "&list=" + listName + site + rep;
                                    if (!string.IsNullOrEmpty(currencySymbol)) fLink += "&currency=" + currencySymbol;
                                    if (SPVersion >= 14)
                                    {
                                        // Single quotes in the title, raw or as the &#39; entity,
                                        // are backslash-escaped because the title ends up inside a
                                        // single-quoted script string.
                                        string escapedTitle = val.Replace("'", "\\'");
                                        escapedTitle = escapedTitle.Replace("&#39;", "\\'");
                                        string href = "";
                                        // Inside a framed page (isSPFx) the details open in a new
                                        // window instead of a dialog.
                                        if (isSPFx)
                                        {
                                            e.Row.Cells[iCol].Text = "<a href='" + fLink + "&IsSPFx=1&isDlg=1' target=_blank>" + val + "</a>";
                                        }
                                        else
                                        {
                                            href = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + fLink + "', title:'" + popupTitle + " - " + escapedTitle + "', dialogReturnValueCallback:AECFRefreshCallback})}tdql1();";
                                            e.Row.Cells[iCol].Text = "<a href='#' onclick=\"" + href + "\">" + val + "</a>";
                                        }
                                    }
                                    else
                                        e.Row.Cells[iCol].Text = "<a href='" + fLink + "'" + linkTarget + ">" + val + "</a>";
                                }
                            }

                            //
                            // Attachments column
                            //
                            else if (columnInternalNames[i] == "Attachments" || columns[i] == "Picture" || columns[i] == "Attachments")
                            {
                                if (val == "True")
                                {
                                    bool foundIt = false;
                                    if (trace) { dmp += "<br>Check Attachments:"; }
                                    foreach (string s in Attachments)
                                    {
                                        if (trace) { dmp += "<br>- " + s; }
                                        string t = s.ToLower();
                                        // Only these five extensions, compared in lower case,
                                        // count as images for thumbnails.
                                        if (t.EndsWith(".jpg") || t.EndsWith(".jpeg") || t.EndsWith(".gif") || t.EndsWith(".png") || t.EndsWith(".bmp"))
                                        {
                                            // Matches the attachment path segment named after this
                                            // item's ID, for example "/7/" for item 7.
                                            if (t.Contains("/" + viewId + "/"))
                                            {
                                                string thWidth = "";
                                                // A thumbnailwidth option takes precedence over the
                                                // height; with neither, the image keeps its natural
                                                // size.
                                                if (!string.IsNullOrEmpty(thumbnailWidth)) thWidth = " width=" + thumbnailWidth;
                                                else if (thumbnailHeight != 0) thWidth = " height=" + thumbnailHeight;
                                                string link = s;
                                                // thumbnailClick "detailview" links the thumbnail to
                                                // the detail page, "0" shows it without a link, and
                                                // any other value links to the image itself.
                                                if (thumbnailClick == "detailview")
                                                {
                                                    string rep = "";
                                                    if (!string.IsNullOrEmpty(_InappropriateAd)) rep = "&report=" + _InappropriateAd;
                                                    if (!string.IsNullOrEmpty(onBehalfColumn)) rep += "&onbehalf=" + onBehalfColumn;
                                                    string site = "";
                                                    if (!string.IsNullOrEmpty(siteName)) site = "&site=" + siteName;
                                                    link = detailViewUrl + "?id=" + viewId + "&Source=" + referrerUrl + "&list=" + listName + site + rep;
                                                    if (!string.IsNullOrEmpty(currencySymbol)) link += "&currency=" + currencySymbol;
                                                }
                                                if (thumbnailClick == "0")
                                                {
                                                    e.Row.Cells[iCol].Text = picWrap + "<img src='" + s + "'" + thWidth + " border=0></div>";
                                                }
                                                else
                                                {
                                                    string attrs;
                                                    if (isSPFx)
                                                    {
                                                        attrs = "href='" + link + "' target=_blank";
                                                    }
                                                    else if (SPVersion >= 14)
                                                        attrs = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + link + "', title:'" + pictureTitle + "'})}tdql1();\" href=\"#\"";
                                                    else
                                                        attrs = "href='" + link + "' target=_blank";

                                                    e.Row.Cells[iCol].Text = picWrap + "<a " + attrs + " title='" + localeTooltips[3] + "..'><img src='" + s + "'" + thWidth + " border=0></a></div>";
                                                }
                                                foundIt = true;
                                                break;
                                            }
                                        }
                                    }
                                    // Fallback for non-image attachments: a 32-pixel file-type
                                    // icon from SPUtility.MapToIcon, linking to the file in a new
                                    // window.
                                    if (!foundIt)
                                    {
                                        foreach (string s in Attachments)
                                        {
                                            if (s.Contains("/" + viewId + "/"))
                                            {
                                                if (trace) { dmp += "<br>Attachment=" + s; }
                                                string icon = spImgPath + SPUtility.MapToIcon(SPContext.Current.Web, s, string.Empty, IconSize.Size32);
                                                e.Row.Cells[iCol].Text = "<a href='" + s + "' target=_blank title='open file..'><img border=0 style='margin-top:3px;padding:2px' src='" + icon + "'></a>";
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No attachments: the default image with the same thumbnail
                                    // sizing.
                                    string thWidth = "";
                                    if (!string.IsNullOrEmpty(thumbnailWidth)) thWidth = " width=" + thumbnailWidth;
                                    else if (thumbnailHeight != 0) thWidth = " height=" + thumbnailHeight;
                                    e.Row.Cells[iCol].Text = picWrap + "<img src='" + imagePath + "AEDefault.gif'" + thWidth + " border=0></div>";
                                }
                            }

                            //
                            // Created, Modified
                            //
                            else if (columnInternalNames[i] == "Created" || columnInternalNames[i] == "Modified" || columnInternalNames[i] == "Last_x0020_Modified")
                            {
                                DateTime dt = DateTime.Parse(e.Row.Cells[iCol].Text);
                                string newFlag = "";
                                // The icon path uses the current UI culture ID taken in
                                // CreateChildControls.
                                if (dt.AddDays(newFlagDays) >= DateTime.Today) newFlag = "<img src='/_layouts/" + currentLCID + "/images/new.gif' alt='New' title='New' class='ms-newgif' />";

                                //
                                // relative timestamp
                                //
                                if (_ShowTimeDelta)
                                {
                                    DateTime now = DateTime.Now;
                                    // With the AE_TimeDelta setting, "now" is the web's server
                                    // time instead of the local clock.
                                    if (serverTimeDelta) now = SPUtility.GetServerNow(myWeb);
                                    string dtn = SPUtility.TimeDeltaAsString(dt, now);
                                    if (trace) dmp += "<br>Created: " + dt.ToString() + "|" + now.ToString() + "|" + DateTime.Now.ToString();
                                    // When TimeDeltaAsString returns "No Date", the cell shows
                                    // "Today" instead.
                                    if (dtn == "No Date") dtn = "Today";
                                    e.Row.Cells[iCol].Text = dtn + newFlag;
                                }

                                //
                                // date string
                                //
                                else
                                {
                                    // "{0:M}" gives the culture's month-day pattern without the
                                    // year.
                                    e.Row.Cells[iCol].Text = string.Format("{0:M}", dt) + newFlag;
                                }
                            }

                            //
                            // Author/Editor lookup column
                            //
                            else if (columnInternalNames[i] == "Author")
                            {
                                // check if behalf of someone else
                                bool isValidUser = false;
                                // A fixed placeholder, so the edit check below only matches
                                // through userLogin once the on-behalf branch replaces it with the
                                // adder's login.
                                string userLogin = "$nix";
                                // On-behalf handling: the person in the on-behalf column may edit
                                // the item. With showOnBehalfUser, or when that person is the
                                // current user, the cell shows that person instead of the adder,
                                // and the adder keeps the edit rights through userLogin.
                                if (!string.IsNullOrEmpty(onBehalfColumn))
                                {
                                    // if not saved above, get from the row
                                    if (string.IsNullOrEmpty(userEmail))
                                    {
                                        // The column is looked up by display name; grouping again
                                        // shifts the cell by one.
                                        for (int k = 0; k < columns.Length; k++)
                                        {
                                            if (columns[k] == onBehalfColumn)
                                            {
                                                int iCol2 = k;
                                                if (gv.AllowGrouping) iCol2++;
                                                userEmail = e.Row.Cells[iCol2].Text;
                                                break;
                                            }
                                        }
                                    }
                                    // An empty person cell arrives as "&nbsp;" and is treated like
                                    // no on-behalf value.
                                    if (!string.IsNullOrEmpty(userEmail) && userEmail != "&nbsp;")
                                    {
                                        if (trace) { dmp += "<br>On behalf of:" + userEmail; }

                                        string bhalf = userEmail;
                                        // Same parsing as the Author value: drop the text up to
                                        // ";#", take the login part, and strip any claims prefix
                                        // up to "|".
                                        int lx = userEmail.IndexOf(";");
                                        if (lx >= 0) userEmail = userEmail.Substring(lx + 2);
                                        string[] accountsOB = Regex.Split(userEmail, ",#");
                                        userEmail = accountsOB[1];
                                        if (userEmail.Contains("|"))
                                        {
                                            lx = userEmail.IndexOf("|");
                                            userEmail = userEmail.Substring(lx + 1);
                                            userEmail = userEmail.Trim();
                                        }
                                        if (trace) { dmp += "|?=" + userEmail; }

                                        // is it the current user?
                                        isValidUser = (userName.ToLower() == userEmail.ToLower());
                                        // Display and rights swap only for the named user or when
                                        // showOnBehalfUser is set. The original Author text is
                                        // then parsed for the adder's login.
                                        if (isValidUser || showOnBehalfUser)
                                        {
                                            // we have a "behalf of" user
                                            string addedBy = val;
                                            // The cell now shows the on-behalf person; the parsing
                                            // further down works on that value.
                                            val = bhalf;
                                            lx = addedBy.IndexOf(";");
                                            if (lx >= 0) addedBy = addedBy.Substring(lx + 2);

                                            string[] accountsAB = Regex.Split(addedBy, ",#");
                                            userLogin = accountsAB[1];
                                            if (userLogin.Contains("|"))
                                            {
                                                lx = userLogin.IndexOf("|");
                                                userLogin = userLogin.Substring(lx + 1);
                                                userLogin = userLogin.Trim();
                                            }
                                            if (trace) { dmp += "<br>CreatedBy Username=:" + userLogin; }
                                        }

                                        // check if user is member of group
                                        if (!isValidUser)
                                        {
                                            // If the on-behalf value names a group rather than the
                                            // current user, membership of the current user in a
                                            // group with that name also grants the edit icons. Any
                                            // failure in the lookup is caught and leaves
                                            // isValidUser false.
                                            try
                                            {
                                                SPUser user = SPContext.Current.Web.CurrentUser;
                                                if (user != null)
                                                {
                                                    isValidUser = (user.Groups[userEmail] != null);
                                                }
                                                if (trace) { dmp += "<br>Group check:" + userEmail + "=" + isValidUser; }
                                            }
                                            catch (Exception groupex)
                                            {
                                                if (trace) { dmp += "<br>Group check error:" + userEmail + "=" + groupex.Message; }
                                            }
                                        }
                                        if (trace) { dmp += "|" + isValidUser; }
                                    }
                                }
                                if (trace) { dmp += "<br>Created by: " + val; }

                                // add mail link if available
                                int li = val.IndexOf(";");
                                // The offset of 2 skips the ";#" after the item ID.
                                if (li >= 0) val = val.Substring(li + 2);

                                string[] accounts = Regex.Split(val, ",#");
                                if (trace)
                                {
                                    for (int j = 0; j < accounts.Length; j++)
                                    {
                                        dmp += "<br>acc " + j + "=" + accounts[j];
                                    }
                                }

                                // check mail address
                                string eAddr = "";
                                // Doubled commas in the display name are collapsed. createdBy is
                                // the name with quotes removed, for use in script strings.
                                string auth = accounts[0];
                                auth = auth.Replace(",,", ",");
                                createdBy = auth.Replace("'", "");
                                // The name becomes a mailto link only when the expanded value has
                                // more than three parts and no mailTo web-mail template is set.
                                // authorMail is kept for an empty E-Mail cell later in the row.
                                if (accounts.Length > 3 && string.IsNullOrEmpty(mailTo))
                                {
                                    eAddr = accounts[2];
                                    authorMail = eAddr;
                                    auth = "<a href='mailto:" + eAddr + "' style='vertical-align:top'>" + auth + "</a>";
                                }

                                // check username
                                string accountName = accounts[1];
                                // Claims logins keep only the part after "|", trimmed, to match
                                // userName.
                                if (accountName.Contains("|"))
                                {
                                    li = accountName.IndexOf("|");
                                    accountName = accountName.Substring(li + 1);
                                    accountName = accountName.Trim();
                                }
                                if (trace) { dmp += "<br>Username=:" + accountName; }

                                // hide author
                                if (hideAuthor) auth = "";

                                // add edit link
                                if (!hasEditColumn && !userIsAnonymous)
                                {
                                    // After hideAuthor blanks the name, the edit, upload and
                                    // relist icons are still appended when there is no separate
                                    // Edit column, the user is not anonymous, and the user is the
                                    // author, the adder of an on-behalf item, or the on-behalf
                                    // user or group member.
                                    if (userName.ToLower() == accountName.ToLower() || userName.ToLower() == userLogin.ToLower() || isValidUser)
                                    {
                                        isAuthor = true;
                                        if (SPVersion >= 14)
                                        {
                                            if (openDialog)
                                            {
                                                string escapedTitle = title.Replace("'", "\\'");
                                                escapedTitle = escapedTitle.Replace("&#39;", "\\'");
                                                string href = "";
                                                if (isSPFx)
                                                {
                                                    // Inside a frame, openItem (written by
                                                    // RenderContents) enlarges the parent iframe and
                                                    // navigates in place, returning to this web and page
                                                    // through Source.
                                                    href = "onclick=\"openItem('" + editURL + viewId + "&Source=" + myWeb.Url + referrerUrl + "');\" href='#'>";
                                                }
                                                else
                                                {
                                                    // Elsewhere the edit form opens in a dialog that
                                                    // refreshes the page when it returns an OK result.
                                                    href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + editURL + viewId + "&Source=" + pageURL + "', title:'Edit - " + escapedTitle + "', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\" href=\"#\">";
                                                }

                                                auth += "&nbsp;<a " + href + "<img src='" + imagePath + "edit.gif' border=0 title='" + localeTooltips[0] + "..'></a>";
                                            }
                                            else
                                                auth += "&nbsp;<a href='" + editURL + viewId + "&Source=" + pageURL + "'><img src='" + imagePath + "edit.gif' border=0 title='" + localeTooltips[0] + "..'></a>";
                                            // The upload icon opens the list's AttachFile page for
                                            // this item; its dialog reloads through
                                            // AECFRefreshCallback.
                                            if (uploadPicture)
                                            {
                                                string href = "";
                                                if (isSPFx)
                                                {
                                                    href = "onclick=\"openModal('" + attachURL + viewId + "');\" href='#'>";
                                                }
                                                else
                                                {
                                                    href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + attachURL + viewId + "', title:'" + localeTooltips[1] + "', dialogReturnValueCallback:AECFRefreshCallback})}tdql1();\" href='#'>";
                                                }
                                                auth += "&nbsp;<a " + href + "<img src='" + imagePath + "upload.gif' border=0 title='" + localeTooltips[1] + "..'></a>";
                                            }
                                        }
                                        else
                                            auth += "&nbsp;<a href='" + editURL + viewId + "&Source=" + pageURL + "'><img src='" + this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "AEClassifiedsWebpart.edit.gif") + "' border=0 title='" + localeTooltips[0] + "..'></a>";

                                        // relist=1 shows the relist icon once an item is older
                                        // than expireDays; relist=2 shows it always. It appears
                                        // only when itemDateColumn is one of the template columns.
                                        if ((relist && expireDays > 0) || relistAlways)
                                        {
                                            for (int j = 0; j < columns.Length; j++)
                                            {
                                                if (columns[j] == itemDateColumn)
                                                {
                                                    if (trace) dmp += "<br>Created=" + vals[j];
                                                    // The raw text captured in the first pass, because
                                                    // the date cell itself may already read as a
                                                    // relative time.
                                                    DateTime ix = DateTime.Parse(vals[j]);
                                                    // With expireDays 30, an item dated 40 days ago
                                                    // passes: its date plus 30 is already before today.
                                                    if (DateTime.Today > ix.AddDays(expireDays) || relistAlways)
                                                    {
                                                        if (SPVersion >= 14)
                                                        {
                                                            string href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + relistURL + viewId + "', title:'" + localeTooltips[5] + "', dialogReturnValueCallback:AECFRefreshCallback})}tdql1();\" href=\"#\">";
                                                            auth += "&nbsp;<a " + href + "<img src='" + imagePath + "refresh.png' border=0 title='" + localeTooltips[5] + "..'></a>";
                                                        }
                                                        else
                                                            auth += "&nbsp;<a href='" + relistURL + viewId + "&Source=" + pageURL + "'><img src='" + imagePath + "refresh.png' border=0 title='" + localeTooltips[5] + "..'></a>";
                                                    }
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // add presence info
                                string pi = "";
                                // The presence icon is keyed to eAddr, which is empty unless the
                                // mail part was found above. Version 15 and up use the spimn
                                // markup with an id numbered by pawnID.
                                if (_ShowPresence)
                                {
                                    pi = "<span><img style='vertical-align:top' border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('" + eAddr + "')\" ShowOfflinePawn=\"1\" alt=\"presence info\" id=\"AECFWP_pawn_" + eAddr + "\" >&nbsp;</span>";
                                    if (SPVersion >= 15)
                                    {
                                        pawnID++;
                                        pi = "<span class='ms-imnSpan'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='imn_" + pawnID + ",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip='" + eAddr + "' showofflinepawn='1'></span></a></span>";
                                    }

                                    auth = pi + "&nbsp;" + auth;
                                }

                                // nobr keeps the name and its icons on one line.
                                e.Row.Cells[iCol].Text = "<nobr>" + auth + "</nobr>";
                            }

                            //
                            // Edit column
                            //
                            else if (columnInternalNames[i] == "Edit")
                            {
                                // The Edit cell is bound to the ID field, so the owner comes from
                                // the captured Author value, not from this cell.
                                val = authorValue;
                                if (trace) { dmp += "<br>Edit: " + val; }

                                int la = val.IndexOf(";");
                                if (la >= 0) val = val.Substring(la + 2);

                                string[] accounts = Regex.Split(val, ",#");
                                if (trace)
                                {
                                    for (int j = 0; j < accounts.Length; j++)
                                    {
                                        dmp += "<br>acc " + j + "=" + accounts[j];
                                    }
                                }

                                // check username
                                string accountName = accounts[1];
                                if (accountName.Contains("|"))
                                {
                                    la = accountName.IndexOf("|");
                                    accountName = accountName.Substring(la + 1);
                                    accountName = accountName.Trim();
                                }
                                if (trace) { dmp += "<br>Username=:" + accountName; }

                                // add edit/upload icon
                                string editIcons = "";
                                // Unlike the Author branch, only the author qualifies here;
                                // on-behalf users and groups do not.
                                if (!userIsAnonymous && userName.ToLower() == accountName.ToLower())
                                {
                                    if (SPVersion >= 14)
                                    {
                                        if (openDialog)
                                        {
                                            string escapedTitle = title.Replace("'", "\\'");
                                            escapedTitle = escapedTitle.Replace("&#39;", "\\'");
                                            string href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + editURL + viewId + "&Source=" + pageURL + "', title:'Edit - " + escapedTitle + "', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\" href=\"#\">";

                                            editIcons = "&nbsp;<a " + href + "<img src='" + imagePath + "edit.gif' border=0 title='" + localeTooltips[0] + "..'></a>";
                                        }
                                        else
                                            editIcons = "&nbsp;<a href='" + editURL + viewId + "&Source=" + pageURL + "'><img src='" + imagePath + "edit.gif' border=0 title='" + localeTooltips[0] + "..'></a>";

                                        if (uploadPicture)
                                        {
                                            string href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + attachURL + viewId + "', title:'" + localeTooltips[1] + "', dialogReturnValueCallback:AECFRefreshCallback})}tdql1();\" href=\"#\">";
                                            editIcons += "&nbsp;<a " + href + "<img src='" + imagePath + "upload.gif' border=0 title='" + localeTooltips[1] + "..'></a>";
                                        }
                                    }
                                    else
                                        editIcons = "&nbsp;<a href='" + editURL + viewId + "&Source=" + pageURL + "'><img src='" + this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "AEClassifiedsWebpart.edit.gif") + "' border=0 title='" + localeTooltips[0] + "..'></a>";
                                }
                                e.Row.Cells[iCol].Text = "<nobr>" + editIcons + "</nobr>";
                            }

                            //
                            // other lookup columns ..................
                            //
                            else
                            {
                                //
                                // downloadable file
                                //
                                if (columns[i] == nameField && (isDocumentLibrary || isPictureLibrary))
                                {
                                    string linkval = val;
                                    if (trace) { dmp += "<br>File:" + linkval; }

                                    string ctx = linkTarget;
                                    // z > 0 keeps names that start with a dot unchanged.
                                    int z = val.LastIndexOf(".");
                                    if (z > 0) linkval = linkval.Remove(z);

                                    // An "Encoded Absolute URL" template column, when present,
                                    // supplies the link instead of the URL fetched from the item.
                                    for (int add = 0; add < columns.Length; add++)
                                    {
                                        if (columns[add] == "Encoded Absolute URL")
                                        {
                                            imgCell = e.Row.Cells[gv.AllowGrouping ? add + 1 : add].Text;
                                            break;
                                        }
                                    }

                                    // strip folder
                                    z = linkval.LastIndexOf("/");
                                    // Only the part after the last "/" is shown.
                                    if (z > 0) linkval = linkval.Substring(z + 1);

                                    //
                                    // determine target
                                    //
                                    if (ctx.EndsWith("popup'"))
                                    {
                                        // A target option of "popup" opens the file in a modal
                                        // dialog titled with its name; a .pdf also gets the fixed
                                        // dialog size and may be maximized.
                                        string addPar = "";
                                        if (imgCell.EndsWith(".pdf"))
                                        {
                                            addPar = ", width:'" + pdfPopW + "', height:'" + pdfPopH + "', allowMaximize:true";
                                        }
                                        string href = "onclick=\"function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + imgCell + "', title:'" + linkval + "'" + addPar + "})}tdql1();\" href='#'>";
                                        e.Row.Cells[iCol].Text = "<a " + href + linkval + "</a>";
                                    }
                                    else
                                    {
                                        // The href delimiter switches to double quotes when the
                                        // URL contains a single quote.
                                        if (imgCell.Contains("'"))
                                            e.Row.Cells[iCol].Text = "<a href=\"" + imgCell + "\"" + ctx + ">" + linkval + "</a>";
                                        else
                                            e.Row.Cells[iCol].Text = "<a href='" + imgCell + "'" + ctx + ">" + linkval + "</a>";
                                    }
                                }

                                //
                                // document icon
                                //
                                else if (columns[i] == "Type" && (isDocumentLibrary || isPictureLibrary))
                                {
                                    string icon = spImgPath + SPUtility.MapToIcon(SPContext.Current.Web, imgCell, string.Empty, IconSize.Size16);
                                    e.Row.Cells[iCol].Text = "<img src='" + icon + "' />";
                                }

                                //
                                // report inappropriate
                                //
                                else if (i == reportColumn)
                                {
                                    if (string.IsNullOrEmpty(_InappropriateAd))
                                        e.Row.Cells[iCol].Text = "";
                                    else
                                    {
                                        // Plain mailto by default. A mailTo web-mail prefix
                                        // instead opens a new window and uses "&su=" as its
                                        // subject separator.
                                        string mp = "mailto:";
                                        string ax = "";
                                        string rs = "?subject=";
                                        if (!string.IsNullOrEmpty(mailTo) && mailTo != "0")
                                        {
                                            mp = mailTo;
                                            ax = " target=_blank";
                                            rs = "&su=";
                                        }

                                        string hrefimg = "";
                                        // Versions above 14 use the deployed 15-hive image; older
                                        // versions use the embedded report.gif resource.
                                        if (SPVersion > 14)
                                            hrefimg = "/_layouts/15/images/AEClassifiedsWebpart/report.gif";
                                        else
                                            hrefimg = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "AEClassifiedsWebpart.report.gif");
                                    
                                        string img = "<img src='" + hrefimg + "' hspace=2 border=0>";

                                        // {ID} and {Title} in the subject template become this
                                        // item's ID and the title captured earlier in the row.
                                        string putsub = inappropSubject.Replace("{ID}", val);
                                        putsub = putsub.Replace("{Title}", title);
                                        e.Row.Cells[iCol].Text = "<a href='" + mp + inappropTo + rs + putsub + "' title='report inappropriate Ad..'" + ax + ">" + img + "</a>";
                                    }
                                }

                                //
                                // URL
                                //
                                else if (val.Length > 7 && (val.Substring(0, 7) == "http://" || val.Substring(0, 8) == "https://"))
                                {
                                    string cap = "";
                                    // Only the first comma splits, so a description containing
                                    // commas stays whole.
                                    int flg = val.IndexOf(",");
                                    if (flg >= 0)
                                    {
                                        cap = val.Substring(flg + 2);
                                        val = val.Substring(0, flg);
                                    }

                                    string v = val.ToLower();
                                    // Image URLs render as pictures that open full size, in a
                                    // dialog from version 14 on.
                                    if (v.EndsWith(".gif") || v.EndsWith(".jpg") || v.EndsWith(".png") || v.EndsWith(".bmp"))
                                    {
                                        string imgHeight = "";
                                        if (thumbnailHeight != 0) imgHeight = " height=" + thumbnailHeight;
                                        string href = "";
                                        string lnkImg = val;
                                        string lnkURL = val;
                                        // useThumbnails switches to picture-library renditions. A
                                        // URL ending /lib/photo.jpg shows /lib/_t/photo_jpg.jpg
                                        // and opens /lib/_w/photo_jpg.jpg.
                                        if (useThumbnails)
                                        {
                                            int z = val.LastIndexOf(".");
                                            lnkImg = val.Substring(0, z) + "_" + val.Substring(z + 1);
                                            z = lnkImg.LastIndexOf("/");
                                            lnkImg = lnkImg.Substring(0, z) + "/_t" + lnkImg.Substring(z) + ".jpg";
                                            lnkURL = lnkImg.Replace("/_t", "/_w");
                                        }
                                        if (SPVersion >= 14)
                                            href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + lnkURL + "', title:'Picture'})}tdql1();\" href=\"#\"";
                                        else
                                            href = "href='" + lnkURL + "' target=_blank";
                                        e.Row.Cells[iCol].Text = "<a " + href + " title='" + localeTooltips[3] + "..'><img src='" + lnkImg + "'" + imgHeight + " border=0></a>";
                                    }
                                    else
                                    {
                                        // visitCaption may be an image (.gif, .jpg or .png) or
                                        // text; text gets an ellipsis, and the link description
                                        // replaces it when it differs from the URL.
                                        string s = visitCaption;
                                        if (s.EndsWith(".gif") || s.EndsWith(".jpg") || s.EndsWith(".png")) s = "<img src='" + s + "' border=0 title='visit..'>";
                                        else
                                        {
                                            s = s + "&hellip;";
                                            // When the description equals the URL, the default
                                            // caption stays.
                                            if (!string.IsNullOrEmpty(cap) && cap != val) s = cap;
                                        }
                                        e.Row.Cells[iCol].Text = "<a href='" + val + "'" + linkTarget + " title='" + val + "'>" + s + "</a>";
                                    }
                                }

                                //
                                // active column
                                //
                                else if (columns[i] == statusField && archiveButton)
                                {
                                    // The icon shows only to the item's author while the status
                                    // equals activeValue, from version 14 on. isAuthor is set
                                    // while the Author cell is formatted, so the Author column
                                    // must come earlier in the template.
                                    if (isAuthor && val == activeValue && SPVersion >= 14)
                                    {
                                        string href, iax;
                                        href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + archiveURL + viewId + "', title:'" + localeTooltips[6] + "', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\" href=\"#\">";

                                        iax = "<img src='" + imagePath + "archive.png' border=0 title='" + localeTooltips[6] + "..'>";
                                        e.Row.Cells[iCol].Text = "<a " + href + iax + "</a>";        
                                    }
                                    else
                                        e.Row.Cells[iCol].Text = "";
                                }

                                //
                                // LastBidder request
                                //
                                else if (val.Contains(",#"))
                                {
                                    if (trace) { dmp += "<br>Person:" + columnInternalNames[i] + "=" + val; }

                                    int l = val.IndexOf(";");
                                    if (l >= 0) val = val.Substring(l + 2);

                                    string[] accounts = Regex.Split(val, ",#");
                                    string auth = accounts[0];
                                    auth = auth.Replace(",,", ",");

                                    // check username
                                    string accountName = accounts[1];
                                    if (accountName.Contains("|"))
                                    {
                                        l = accountName.IndexOf("|");
                                        accountName = accountName.Substring(l + 1);
                                        accountName = accountName.Trim();
                                    }
                                    // The lastBidder column stays blank for everyone except the
                                    // bidder named in it.
                                    if (columns[i] == lastBidder && userName.ToLower() != accountName.ToLower())
                                    {
                                        e.Row.Cells[iCol].Text = "";
                                    }
                                    else
                                    {
                                        e.Row.Cells[iCol].Text = "<nobr>" + auth + "</nobr>";
                                    }
                                }

                                //
                                // email
                                //
                                else if (columns[i] == "E-Mail" || (val.Contains("@") && val.Contains(".") && !val.Contains(" ") && val.Length < 50))
                                {
                                    // An empty cell falls back to the author's address parsed from
                                    // the Author cell, so that column must come earlier in the
                                    // row.
                                    if (val == "&nbsp;") val = authorMail;
                                    if (!string.IsNullOrEmpty(val))
                                        if (useSPMail)
                                        {
                                            // sp email
                                            if (!string.IsNullOrEmpty(userMail))
                                            {
                                                // With usespmail, the AESendMail page opens in a
                                                // dialog with sender, item, list and author name. It
                                                // needs the current user's own address; without it
                                                // the cell stays empty.
                                                string href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + sendEmailUrl + "?to=" + val + "&from=" + userMail + "&item=" + viewId + "&list=" + listName + "&name=" + createdBy + "', title:'Send Mail to " + createdBy + "'})}tdql1();\" href=\"#\">";
                                                e.Row.Cells[iCol].Text = "<a " + href + "<img src='" + mailIcon + "' title='" + localeTooltips[2] + "..' hspace=9 border=0></a>";
                                            }
                                            else
                                                e.Row.Cells[iCol].Text = "";
                                        }
                                        else
                                        {
                                            // user mail
                                            string su = "";
                                            string tmp2 = "";
                                            // The subject option may use {Title} and any {Column}.
                                            // Those are filled from the row's current cell text
                                            // with tags stripped, so columns formatted earlier
                                            // contribute their visible text.
                                            if (!string.IsNullOrEmpty(mailSubject))
                                            {
                                                su = "?subject=";
                                                tmp2 = mailSubject.Replace("{Title}", title);
                                                if (tmp2.Contains("{"))
                                                {
                                                    for (int tmpi = 0; tmpi < columns.Length; tmpi++)
                                                    {
                                                        if (tmp2.Contains("{" + columns[tmpi] + "}"))
                                                        {
                                                            if (trace) { dmp += "<br>Mail Template:" + columns[tmpi] + "="; }
                                                            int ix = tmpi;
                                                            if (gv.AllowGrouping) ix++;
                                                            mailBody = e.Row.Cells[ix].Text;
                                                            if (trace) { dmp += mailBody; }
                                                            mailBody = Regex.Replace(mailBody, "<[^>]*>", string.Empty);
                                                            tmp2 = tmp2.Replace("{" + columns[tmpi] + "}", mailBody);
                                                        }
                                                    }
                                                }
                                                // Quotes become %27 because the href is
                                                // single-quoted. The "¬" character becomes %0D, so a
                                                // template can carry line breaks.
                                                tmp2 = tmp2.Replace("'", "%27");
                                                tmp2 = tmp2.Replace("\u00ac", "%0D");
                                            }
                                            string ax = "", mp = "mailto:";
                                            // A mailTo template replaces "[to]" with the address.
                                            // A template containing "google" uses "&su=", one
                                            // containing "/owa" uses "&subject=", and any other
                                            // keeps "?subject=" from above when a subject is set.
                                            if (!string.IsNullOrEmpty(mailTo) && mailTo != "0")
                                            {
                                                mp = mailTo.Replace("[to]", val);
                                                ax = " target=_blank";
                                                if (mailTo.Contains("google"))
                                                    su = "&su=";
                                                else if (mailTo.Contains("/owa"))
                                                    su = "&subject=";
                                            }
                                            e.Row.Cells[iCol].Text = "<a href='" + mp + val + su + tmp2 + "'" + ax + "><img src='" + mailIcon + "' hspace=9 border=0 title='" + localeTooltips[2] + "..'></a>";
                                        }
                                }

                                //
                                // choices column
                                //
                                else if (colType[i] == "Lookup" || colType[i] == "Calculated")
                                {
                                    e.Row.Cells[iCol].Text = val.Substring(val.IndexOf(";#") + 2);
                                }
                                else if (colType[i] == "MultiChoice")
                                {
                                    // A multi-choice value ";#Red;#Blue;#" becomes "Red, Blue".
                                    string sep = ", ";
                                    val = val.Replace(";#", "|");
                                    val = val.Trim('|');
                                    val = val.Replace("|", sep);
                                    e.Row.Cells[iCol].Text = val;
                                }

                                //
                                // Google maps
                                //
                                else if (columns[i] == "Latitude")
                                {
                                    if (val != "&nbsp;")
                                    {
                                        string img = "<img src='" + imagePath + "marker.png' border=0 title='Google Map..'>";
                                        string lat = val;
                                        string lon = "";
                                        // The loop counter itself is shifted for grouping, and the
                                        // loop ends right after the cell is read.
                                        for (int lg = 0; lg < columns.Length; lg++)
                                        {
                                            if (columns[lg] == "Longitude")
                                            {
                                                if (gv.AllowGrouping) lg++;
                                                lon = e.Row.Cells[lg].Text;
                                                break;
                                            }
                                        }
                                        string lkc = "";
                                        // With a googlekey option an embedded interactive map is
                                        // shown; without one, a 400×400 static map image. The
                                        // dialog is 50 pixels taller than the image.
                                        if (!string.IsNullOrEmpty(googleApiKey))
                                        {
                                            string apiKey = "&key=" + googleApiKey;
                                            val = "<iframe width='600' height='450' frameborder='0' style='border:0' src='https://www.google.com/maps/embed/v1/view?center=" + lat + "," + lon + apiKey + "&zoom=" + mapZoom + "'></iframe>";
                                            lkc = "onclick=\"javascript:openAEDetailsDialog('" + val.Replace("'", "&quot;") + "');\" href='#'>";
                                        }
                                        else
                                        {
                                            // Single quotes become &quot; because the map HTML
                                            // travels as a single-quoted argument to
                                            // openAEDetailsDialog.
                                            int xw = 400, xh = 400;
                                            val = "<img src='https://maps.google.com/maps/api/staticmap";
                                            val = val + "?center=" + lat + "," + lon;
                                            val = val + "&zoom=" + mapZoom + "&size=" + xw + "x" + xh;
                                            val = val + "&markers=color:red|label:.|" + lat + "," + lon;
                                            val = val + "&maptype=roadmap";
                                            val = val + "&sensor=false' border=0 vspace=1 hspace=3 />";
                                            lkc = "onclick=\"javascript:openAEDetailsDialog('" + val.Replace("'", "&quot;") + "'," + (xh + 50) + ");\" href='#'>";
                                        }
                                        e.Row.Cells[iCol].Text = "<a " + lkc + img + "</a>";
                                    }
                                }

                                //
                                // moderation column
                                //
                                else if (columns[i] == "Approval Status")
                                {
                                    if (val == "0") val = "Approved";
                                    else if (val == "1") val = "Rejected";
                                    else if (val == "2") val = "Pending";
                                    e.Row.Cells[iCol].Text = val;
                                }

                                else if (colType[i] == "DateTime")
                                {
                                    // Other date-time fields are shown in the culture's short date
                                    // pattern.
                                    DateTime dtx = DateTime.Parse(e.Row.Cells[iCol].Text);
                                    e.Row.Cells[iCol].Text = string.Format("{0:d}", dtx);
                                }

                                //
                                // viewId col
                                //
                                else if (i == columns.Length - 1)
                                {
                                    e.Row.Cells[iCol].Text = "";
                                }

                                //
                                // currency
                                //
                                else if (Currency.IndexOf(columns[i]) >= 0)
                                {
                                    string pval = "";
                                    double dax;
                                    // An unparsable or empty price leaves pval empty, which
                                    // bidding turns into the placeBid caption.
                                    if (double.TryParse(val, out dax))
                                    {
                                        if (!string.IsNullOrEmpty(currencySymbol))
                                            pval = currencySymbol + string.Format("{0:N2}", dax);
                                        else
                                            pval = string.Format("{0:c2}", dax);
                                    }

                                    // bidding
                                    if (!string.IsNullOrEmpty(editPrice) && bidsOpen)
                                    {
                                        // With editprice set and bids open, the price becomes a
                                        // link to the AEForm EditField dialog for this item. The
                                        // ">" in editPrice is sent as "|>0" when there is no price
                                        // yet and as "|>preset" otherwise.
                                        string origEP = editPrice;
                                        if (string.IsNullOrEmpty(pval))
                                        {
                                            origEP = editPrice.Replace(">", "|>0");
                                            pval = placeBid;
                                        }
                                        else
                                            origEP = editPrice.Replace(">", "|>preset");

                                        // The field, its edit setting, the item ID and the list
                                        // are passed in the URL; the dialog refreshes the page
                                        // when it returns.
                                        string jscx = myWeb.Url + "/_layouts/AEFormWebpart/AEForm.aspx?AEFormDialog=EditField.txt&Field=" + columns[i] + "=" + origEP + "&AEQFId=" + viewId + "&List=" + listName;
                                        string href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + jscx + "', title:'Edit " + columns[i] + "', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\" href='#'";

                                        pval = "<a title='" + placeBid + "' " + href + ">" + pval + "</a>";

                                    }
                                    e.Row.Cells[iCol].Text = pval;
                                    if (SPVersion >= 14)
                                        e.Row.Cells[iCol].HorizontalAlign = HorizontalAlign.Right;
                                }

                                //
                                // meta columns (ex DataRightsManagement)
                                //
                                else if (val.Contains("|"))
                                {
                                    int meta = val.IndexOf("|");
                                    if (trace) dmp += "<br>meta check:" + (val.Length - meta);

                                    // The difference counts the pipe plus the characters after it.
                                    if (val.Length - meta == 37)
                                    {
                                        e.Row.Cells[iCol].Text = val.Substring(0, meta);
                                    }
                                }

                                else
                                {
                                    // check for INFOPATH html (rich text columns only: plain text stays encoded)
                                    if (richText[i] && val.Contains("&lt;"))
                                    {
                                        // Only rich-text fields get their entities decoded into
                                        // markup; plain text stays encoded, so any markup in it
                                        // shows literally.
                                        if (trace) { dmp += "<br>RowBound HTML=" + val; }
                                        val = val.Replace("&lt;", "<");
                                        val = val.Replace("&gt;", ">");
                                        val = val.Replace("&amp;", "&");
                                        val = val.Replace("&quot;", "\"");
                                    }
                                    // Line breaks of every kind become <br> so multi-line text
                                    // keeps its lines.
                                    val = val.Replace("\r\n", "<br>");
                                    val = val.Replace("\r", "<br>");
                                    val = val.Replace("\n", "<br>");
                                    e.Row.Cells[iCol].Text = val;
                                }
                            }

                            //
                            // check word limit of column
                            //
                            if (hasmore[i] == "1")
                            {

                                // "/more" columns are cut to nbrMoreWords words. The count works
                                // on val with nbsp and tags removed and double spaces collapsed,
                                // so a formatted cell is replaced by plain text when cut.
                                if (trace) { dmp += "<br>More=" + nbrMoreWords; }
                                string s = val.Replace("&nbsp;", " ");
                                s = s.Replace("  ", " ");
                                s = Regex.Replace(s, "<[^>]*>", string.Empty);
                                string[] a = s.Split(' ');
                                // With the default of 10, a 14-word text shows its first 10 words
                                // and an ellipsis; 10 words or fewer leave the cell as formatted.
                                if (a.Length > nbrMoreWords)
                                {
                                    s = "";
                                    for (int j = 0; j < nbrMoreWords; j++)
                                    {
                                        s += a[j];
                                        if (j < nbrMoreWords - 1) s += " ";
                                    }
                                    e.Row.Cells[iCol].Text = s + "&hellip;";
                                }
                            }

                            //
                            // Column Styles apply to all cells
                            //
                            if (!string.IsNullOrEmpty(styles[i]))
                            {
                                // Column styles from the template apply to every data cell of the
                                // column. {v} becomes the cell's own value, and {Column} becomes
                                // that column's current cell text.
                                string style = styles[i];
                                if (trace) dmp += "<br>Style=" + style;
                                style = style.Replace("{v}", val);
                                if (style.Contains("{"))
                                {
                                    for (int h = 0; h < columns.Length; h++)
                                    {
                                        if (style.Contains("{" + columns[h] + "}"))
                                        {
                                            int iColh = h;
                                            if (gv.AllowGrouping) iColh++;
                                            string colval = e.Row.Cells[iColh].Text;
                                            // Lookup prefixes are dropped, so "3;#Red" contributes
                                            // "Red" to the style.
                                            if (colval.Contains(";#"))
                                            {
                                                colval = colval.Substring(colval.IndexOf(";#") + 2);
                                            }
                                            style = style.Replace("{" + columns[h] + "}", colval);
                                        }
                                    }
                                }
                                if (trace) dmp += "|" + style;
                                // Setting the style attribute here replaces any style attribute
                                // added earlier for the cell.
                                e.Row.Cells[iCol].Attributes.Add("style", style);
                            }
                        }
                    }
                    catch (Exception rowEx)
                    {
                        // An error in one cell is listed and the loop continues with the next
                        // column, so one bad value never blanks the whole row.
                        lit += "<br>Row Error in column " + i + ": " + rowEx.Message;
                        if (trace) dmp += "<li>" + rowEx.StackTrace;
                    }
                }
                // Third pass: "=" formats replace the cell with a template filled from the row's
                // already formatted cells. "Price=from {Price}" shows "from " plus the formatted
                // price, and the ¦ character in a template stands for the ";" that separates
                // template entries.
                for (int i = 0; i < columns.Length; i++)
                {
                    if (formats[i].StartsWith("="))
                    {
                        if (trace) dmp += "<br>Format=" + formats[i];
                        int iCol = i;
                        if (gv.AllowGrouping) iCol = i + 1;
                        // The leading "=" is dropped; the rest is the output text with
                        // placeholders.
                        string finalVal = formats[i].Substring(1);
                        string style = finalVal;
                        for (int h = 0; h < columns.Length; h++)
                        {
                            if (finalVal.Contains("{" + columns[h] + "}"))
                            {
                                if (trace) dmp += "<br> -replacing {" + columns[h] + "}..";
                                int iColh = h;
                                if (gv.AllowGrouping) iColh++;
                                string colval = e.Row.Cells[iColh].Text;
                                // Encoded markup from another cell is decoded so it renders;
                                // &quot; becomes a single quote here.
                                if (colval.Contains("&lt;"))
                                {
                                    colval = colval.Replace("&lt;", "<");
                                    colval = colval.Replace("&gt;", ">");
                                    colval = colval.Replace("&amp;", "&");
                                    colval = colval.Replace("&quot;", "'");
                                }
                                // A Description cell wrapped in a div loses the outer tags, so its
                                // content can sit inline in the template.
                                if (columns[h] == "Description" && colval.StartsWith("<div"))
                                {
                                    int dvLen = colval.IndexOf(">");
                                    if (dvLen > 0)
                                    {
                                        colval = colval.Substring(dvLen + 1);
                                        if (colval.EndsWith("</div>")) colval = colval.Substring(0, colval.Length - 6);
                                    }
                                }
                                style = style.Replace("{" + columns[h] + "}", colval);
                            }
                        }
                        // The template result replaces whatever the earlier passes wrote into this
                        // cell.
                        e.Row.Cells[iCol].Text = style;                    
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the drop-down's postback, and OnPreRender also calls it directly so the
        /// selection is read on every request with a view drop-down.
        /// </summary>
        private void ViewCombo_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            selViewName = ViewCombo.SelectedValue;
            // A choice named "all" clears the view: the query uses no list view, and every column
            // tagged "/view=" is hidden.
            if (selViewName == "all") selViewName = "";
        }

        /// <summary>
        /// The button only causes the postback; OnPreRender reads the posted text boxes and
        /// drop-downs to filter.
        /// </summary>
        protected void FilterButton_Click(object sender, System.EventArgs e)
        {
            dmp += "<li><b>FilterButtonClicked</b>";
        }

        #endregion

        #region Build UI
        /// <summary>
        /// Builds the controls in this order: options, user, web, template layout, layout table,
        /// filter bar, post button, header literal, grid, closing cells. Any early return leaves
        /// OnPreRender and RenderContents with fewer controls but their guards still hold.
        /// </summary>
        protected override void CreateChildControls()
        {
            // AEdisabled=1 in the URL or a title ending in "/disabled" skips all work. OnPreRender
            // and RenderContents check the same flag and render nothing.
            isDisabled = ((this.Page.Request.QueryString["AEdisabled"] == "1") || this.Title.EndsWith("/disabled"));
            if (isDisabled) return;
            dmp += "<li><b>CreateChildControls</b>";
            base.CreateChildControls();

            // AEtrace=1 turns tracing on; a trace option parsed below can still override it.
            trace = (this.Page.Request.QueryString["AEtrace"] == "1");

            // The UI culture ID goes into the "new" icon path, and the web's own language is only
            // traced.
            currentLCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
            dmp += "<li>Current Locale=" + currentLCID;
            int lcid = (int)Microsoft.SharePoint.SPContext.Current.Web.Language;
            dmp += "<br>Default Locale=" + lcid;

            // native 2013 or using 2007 ?
            SPVersion = Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Major;
            SPBuild = Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Build;
            dmp += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;
            // For example, a farm version 15 gives the /_layouts/15/images paths.
            if (SPVersion >= 15)
            {
                imagePath = "/_layouts/15/images/AEClassifiedsWebpart/";
                spImgPath = "/_layouts/15/images/";
                mailIcon = "_layouts/images/msg16.gif";
            }
            else
                imagePath = "/_layouts/images/AEClassifiedsWebpart/";

            // Both version branches end up with the mail icon taken from the web part's own image
            // folder.
            mailIcon = imagePath + "email.png";

            //
            // check visualization
            //
            isTile = (this.Page.Request.QueryString["wp"] != null);

            //
            // check SPFx
            //
            isSPFx = (!String.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]));

            //
            // initialize
            //
            string tmp = "";
            string wpCssClass = "";
            // Working copy of the layout; the "tabs" parameter below may replace it for this
            // request only.
            tabLayout = _TabLayout;

            // "tabs=left" becomes "Left" and parses into the enum; an unknown name adds an error
            // message and keeps the property's layout.
            if (System.Web.HttpContext.Current.Request.QueryString["tabs"] != null)
            {
                tmp = System.Web.HttpContext.Current.Request.QueryString["tabs"];
                try
                {
                    tmp = char.ToUpper(tmp[0]) + tmp.Substring(1).ToLower();
                    tabLayout = (TabLayouts)Enum.Parse(typeof(TabLayouts), tmp);
                }
                catch (Exception eTabs)
                {
                    lit += "<p style='color:red'>Tabs Error: " + eTabs.Message + "</p>";
                }
            }
            if (trace) dmp += "<li>TabLayout=" + tabLayout;
            // Vertical layouts use a narrower, taller tab style with a bottom border.
            if (tabLayout == TabLayouts.Right || tabLayout == TabLayouts.Left)
                tabCss = "padding:2px;color:#444;width:125px;height:26px;border-bottom:2px solid white;text-align:center;";

            bool pButtonVisible = true;
            // Default tooltips and dialog titles in the order that localeTooltips is indexed by;
            // the tooltips option replaces them.
            string allowPostButtons = "edit post;Upload Picture;Send Mail;view picture;select category;Relist item;Archive item";
            bool submitBehavior = false;
            string ajaxPagerPos = "";
            string pagerPos = "";
            string pagerButtons = "";
            string pagerCaptions = "&laquo;,<,>,&raquo;";
            string emptyTabText = "";
            // The "expires" query parameter must be an integer; int.Parse throws otherwise.
            expireDays = _ExpireDays;
            if (System.Web.HttpContext.Current.Request.QueryString["expires"] != null)
            {
                expireDays = int.Parse(System.Web.HttpContext.Current.Request.QueryString["expires"]);
            }
            bool nintexPostBack = false;

            // CSS style over-ride
            if (System.Web.HttpContext.Current.Request.QueryString["css"] != null)
            {
                // Each "<" is replaced by the CSS escape "\3c ", so the value stays inside the
                // <style> element written at render.
                cssStyle = System.Web.HttpContext.Current.Request.QueryString["css"].Replace("<", "\\3c ");
            }

            //
            // OPTIONS
            //
            string options = _Options;
            // Options from the URL are HTML-encoded before parsing, so values arrive with &, <, >
            // and quotes as entities.
            if (System.Web.HttpContext.Current.Request.QueryString["options"] != null)
            {
                options = System.Web.HttpUtility.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString["options"]);
            }

            // Each entry is split at its first "=", so "subject=Re: {Title}" keeps everything
            // after the first "=" as the value. Names are matched case-insensitively; unknown
            // names are ignored but still traced; an entry without "=" gets an empty value.
            string[] optionList = options.Split('|');
            string opt;
            string val;
            int equalsPos;

            foreach (string s in optionList)
            {
                opt = s;
                val = "";
                // equalsPos > 0 also leaves an entry that starts with "=" whole, with an empty
                // value.
                equalsPos = opt.IndexOf("=");
                if (equalsPos > 0)
                {
                    val = opt.Substring(equalsPos + 1);
                    opt = opt.Substring(0, equalsPos);
                }
                switch (opt.ToLower())
                {
                    case "trace":
                        // 1 gives trace, 2 gives full trace (which includes trace), and anything
                        // else turns both off.
                        trace = (val == "1");
                        fulltrace = (val == "2");
                        if (fulltrace) trace = true;
                        break;
                    case "background":
                        backgroundStyle = val;
                        break;
                    case "css":
                        // A name ending in .css is registered as a stylesheet; anything else
                        // replaces the inline CSS, including one taken from the "css" parameter.
                        if (val.EndsWith(".css"))
                        {
                            Microsoft.SharePoint.WebControls.CssRegistration.Register(val);
                        }
                        else
                            cssStyle = val;
                        break;

                    case "tabcss":
                        tabCss += val;
                        break;
                    case "activetab":
                        activeTabCss = val;
                        break;
                    case "viewall":
                        emptyTab = val;
                        break;

                    case "hiliteviewall":
                        hiliteViewAll = (val == "1");
                        break;

                    case "usespmail":
                        useSPMail = (val == "1");
                        break;

                    case "detailview":
                        detailViewTemplate = val;
                        break;
                    case "target":
                        // Stored as a ready-made attribute. The value "popup" also makes document
                        // links open in a dialog.
                        linkTarget = " target='" + val + "'";
                        break;
                    case "visit":
                        visitCaption = val;
                        break;

                    case "mailto":
                        mailTo = val;
                        break;
                    case "currency":
                        currencySymbol = val;
                        break;
                    case "rowcss":
                        rowCssStyle = val;
                        break;
                    case "category":
                        categoryField = val;
                        break;
                    case "tabsort":
                        tabSortOrder = val;
                        break;
                    case "tabcolor":
                        tabColors = val;
                        break;
                    case "active":
                        activeValue = val;
                        break;
                    case "onbehalf":
                        onBehalfColumn = val;
                        break;
                    case "attachments":
                        attachmentColumn = val;
                        break;
                    case "picture":
                        pictureColumnName = val;
                        break;
                    case "postitem":
                        postAnItem = val;
                        break;
                    case "morewords":
                        // morewords, zoom, pagerbuttoncount and maximagewidth must be integers;
                        // int.Parse throws otherwise.
                        nbrMoreWords = int.Parse(val);
                        break;
                    case "defaulttab":
                        defaultTab = val;
                        break;
                    case "hide":
                        hideColumns = val;
                        break;
                    case "subject":
                        mailSubject = val;
                        break;
                    case "contenttypes":
                        useContentTypes = val;
                        break;
                    case "spversion":
                        // Overrides the farm version read above; the image paths chosen earlier
                        // stay as they were.
                        SPVersion = int.Parse(val);
                        break;

                    case "relist":
                        // 1 relists only after expiry, 2 always offers relisting.
                        relist = (val == "1");
                        relistAlways = (val == "2");
                        break;
                    case "newform":
                        newItemURL = val;
                        break;
                    case "sp2007":
                        sp2007 = (val == "1");
                        break;
                    case "tabicon":
                        tabIcons = val;
                        break;
                    case "thumbnailwidth":
                        thumbnailWidth = val;
                        break;
                    case "viewfields":
                        includeViewFields = (val == "1");
                        break;
                    case "thumbnailclick":
                        thumbnailClick = val;
                        break;
                    case "googlekey":
                        googleApiKey = val;
                        break;
                    case "zoom":
                        mapZoom = int.Parse(val);
                        break;
                    case "upload":
                        uploadPicture = (val == "1");
                        break;
                    case "wpclass":
                        wpCssClass = val;
                        break;
                    case "datecolumn":
                        itemDateColumn = val;
                        break;
                    case "tabwidth":
                        tabWidth = val;
                        break;
                    case "postbutton":
                        // Only "postbutton=1" keeps the post button; any other value hides it.
                        pButtonVisible = (val == "1");
                        break;
                    case "editprice":
                        editPrice = val;
                        break;
                    case "placebid":
                        placeBid = val;
                        break;
                    case "lastbidder":
                        lastBidder = val;
                        break;
                    case "usethumbnails":
                        useThumbnails = (val == "1");
                        break;
                    case "details":
                        popupTitle = val;
                        break;
                    case "myitems":
                        myItemsButton = val;
                        break;
                    case "showemptytabs":
                        showEmptyTabs = (val == "1");
                        break;
                    case "status":
                        statusField = val;
                        break;
                    case "tooltips":
                        // A replacement must keep the seven positions described for
                        // localeTooltips.
                        allowPostButtons = val;
                        break;
                    case "viewallontop":
                        viewAllTabOnTop = (val == "1");
                        break;
                    case "showonbehalf":
                        showOnBehalfUser = (val == "1");
                        break;
                    case "submitbehavior":
                        submitBehavior = (val == "1");
                        break;
                    case "hideauthor":
                        hideAuthor = (val == "1");
                        break;
                    case "archive":
                        archiveButton = (val == "1");
                        break;
                    case "pager":
                        pagerButtons = val;
                        break;
                    case "pageralign":
                        ajaxPagerPos = val;
                        break;
                    case "pagerposition":
                        pagerPos = val;
                        break;
                    case "pagerbuttons":
                        pagerCaptions = val;
                        break;
                    case "pagerstyle":
                        pagerStyle = val;
                        break;
                    case "pageractive":
                        pagerActiveStyle = val;
                        break;
                    case "pagerbuttoncount":
                        pageButtonCount = int.Parse(val);
                        break;
                    case "emptytext":
                        emptyTabText = val;
                        break;
                    case "picturetitle":
                        pictureTitle = val;
                        break;
                    case "picturestyle":
                        picWrapStyle = val;
                        break;
                    case "dialogs":
                        openDialog = (val == "1");
                        break;
                    case "maximagewidth":
                        maxImageWidth = int.Parse(val);
                        break;
                    case "bidsclosed":
                        // Parsed with the current culture. Bidding stays open while the date is
                        // now or later, and closes once now has passed it.
                        bidsClosedDate = DateTime.Parse(val);
                        bidsOpen = DateTime.Compare(bidsClosedDate, DateTime.Now) >= 0;
                        break;
                    case "closedmessage":
                        bidsClosedMessage = val;
                        break;
                    case "showall":
                        showAll = (val == "1");
                        break;
                    case "hideapprovalcolumns":
                        hideApprovalColumns = (val == "1");
                        break;
                    case "usermail":
                        useCreatedByMail = (val == "1");
                        break;
                    case "nintex":
                        nintexPostBack = (val == "1");
                        break;
                }
                // Every entry is traced, recognised or not.
                dmp += "<li>Option " + opt + "=" + val;
            }

            // check thumnail height
            thumbnailHeight = _ThumbnailHeight;
            if (System.Web.HttpContext.Current.Request.QueryString["thumbnail"] != null)
            {
                // The "thumbnail" query parameter must be an integer.
                thumbnailHeight = int.Parse(System.Web.HttpContext.Current.Request.QueryString["thumbnail"]);
            }

            // Without a picturestyle option, thumbnails sit in a grey centred box, for example
            // max-width 128px and height 48px with the defaults.
            if (string.IsNullOrEmpty(picWrapStyle)) picWrapStyle = "overflow:hidden;max-width:" + maxImageWidth + "px;margin:0 auto;text-align:center;background:#777;height:" + thumbnailHeight + "px";

            //
            // ADD ATTRIBUTES ..........................
            //
            string userAgent = System.Web.HttpContext.Current.Request.UserAgent.ToLower();
            // A "useragent" query parameter replaces the browser's string, for testing.
            string ua = System.Web.HttpContext.Current.Request.QueryString["useragent"];
            if (!string.IsNullOrEmpty(ua))
                userAgent = ua;
            // In Chrome the filter button becomes the form's default button, so Enter in a search
            // box triggers it.
            chromeBrowser = userAgent.Contains("chrome/");
            if (trace) { dmp += "<li>UserAgent=" + userAgent + "|Chrome=" + chromeBrowser; }

            //
            // check for refresh
            //
            if (trace) { dmp += "<li>Postback=" + this.Page.IsPostBack; }

            {
                //
                // check for anonymous user
                //
                try
                {
                    // A claims login such as "prefix|domain\name" keeps only the part after "|".
                    userName = System.Web.HttpContext.Current.User.Identity.Name.ToString();
                    if (userName.Contains("|"))
                    {
                        int z = userName.IndexOf("|");
                        userName = userName.Substring(z + 1);
                        userName = userName.Trim();
                    }
                    if (trace) { dmp += "<li>UserName=" + userName; }
                }
                catch (Exception nouser)
                {
                    // Any failure reading the identity marks the user anonymous, which hides the
                    // edit and Edit-column icons.
                    userIsAnonymous = true;
                    if (trace) { dmp += "<li>UserName Error: " + nouser.Message; }
                }

                //
                // check current user
                //
                userMail = "";
                try
                {
                    // Name and e-mail are read only when there is a current user. The address is
                    // what the usespmail dialog needs as its sender.
                    SPUser me = SPContext.Current.Web.CurrentUser;

                    if (me != null)
                    {
                        currentUser = me.Name;
                        if (trace) dmp += "<li>CurrentUser=" + currentUser + "|" + me.LoginName + "|" + me.Email;
                        userMail = me.Email;
                    }
                }
                catch (Exception meerr)
                {
                    if (trace) { dmp += "<li>User Info Error: " + meerr.Message; }
                }

                //
                // check list details
                pageURL = System.Web.HttpContext.Current.Request.Url.PathAndQuery.Replace("'", "%27");
                siteName = _SiteName;
                if (System.Web.HttpContext.Current.Request.QueryString["site"] != null)
                {
                    siteName = System.Web.HttpContext.Current.Request.QueryString["site"];
                }
                // A name starting with "http" opens its own site collection; otherwise it is a web
                // path inside the current one.
                if (!string.IsNullOrEmpty(siteName))
                {
                    try
                    {
                        if (siteName.StartsWith("http"))
                        {
                            // open external web
                            externalSite = true;
                            mySite = new SPSite(siteName);
                            myWeb = mySite.OpenWeb();
                        }
                        else
                            myWeb = Microsoft.SharePoint.SPContext.Current.Site.OpenWeb(siteName);
                    }
                    catch (Exception siteEx)
                    {
                        // A bad site name sets hasError and stops here, before any control is
                        // added. OnPreRender then skips loading, and the message is rendered from
                        // lit.
                        lit = "'Site Name' Error: " + siteEx.Message;
                        hasError = true;
                        return;
                    }
                }
                else
                    myWeb = Microsoft.SharePoint.SPContext.Current.Web;

                if (trace) dmp += "<li>Web URL=" + myWeb.Url;
                //
                // detail view page
                //
                if (!string.IsNullOrEmpty(detailViewTemplate) && detailViewTemplate.EndsWith(".aspx"))
                {
                    // A name ending in .aspx is a custom detail page in the layouts folder;
                    // clearing detailViewTemplate makes the Title link take the detail-page
                    // branch.
                    detailViewUrl = myWeb.Url + "/_layouts/AEClassifiedsWebpart/" + detailViewTemplate;
                    detailViewTemplate = "";
                }
                else
                    if (detailViewTemplate != "default")
                        detailViewUrl = myWeb.Url + "/_layouts/AEClassifiedsWebpart/AEClassifiedsDetailView.aspx";

                // Like pageURL, but with "&" encoded as well, so the whole page URL can ride as
                // one Source value inside another URL.
                referrerUrl = System.Web.HttpContext.Current.Request.Url.PathAndQuery.Replace("&", "%26").Replace("'", "%27");

                // Taken after the tooltips option has been applied.
                localeTooltips = allowPostButtons.Split(';');

                //
                // new email ??
                //
                sendEmailUrl = myWeb.Url + "/_layouts/AEClassifiedsWebpart/AESendMail.aspx";

                //
                // reporting inappropriate ad
                //
                string iad = _InappropriateAd;
                // "recipient;subject" becomes the report recipient and subject. Without a ";", the
                // default subject "Report Ad {ID}:" applies.
                string[] ias = iad.Split(';');
                if (ias.Length > 0) inappropTo = ias[0];
                inappropSubject = "Report Ad {ID}:";
                if (ias.Length > 1) inappropSubject = ias[1];

                //
                // server time
                //
                string td = System.Configuration.ConfigurationSettings.AppSettings["AE_TimeDelta"];
                // Only the exact value "1" turns on server time.
                if (td == "1")
                {
                    serverTimeDelta = true;
                }

                //
                // check new days
                //
                newFlagDays = 3;
                string nw = System.Configuration.ConfigurationSettings.AppSettings["AE_NewFlag"];
                // A non-empty AE_NewFlag value must be an integer.
                if (!String.IsNullOrEmpty(nw)) newFlagDays = int.Parse(nw);

                //
                // check for views
                //
                viewName = _ViewName;
                // The "view" query parameter replaces the ViewName property.
                if (System.Web.HttpContext.Current.Request.QueryString["view"] != null)
                {
                    viewName = System.Web.HttpContext.Current.Request.QueryString["view"];
                }
                string ViewLabel = "View";

                // A "|label" suffix is split off before the names, so "All;Mine|Show" yields the
                // label Show and the names All and Mine.
                if (!string.IsNullOrEmpty(viewName))
                {
                    if (viewName.Contains("|"))
                    {
                        int b = viewName.IndexOf("|");
                        ViewLabel = viewName.Substring(b + 1);
                        viewName = viewName.Substring(0, b);
                    }
                    Vnames = viewName.Split(';');
                    // Only two or more names create the drop-down; a single name is used directly.
                    hasViewCombo = Vnames.Length > 1;
                }

                //
                // check for special template
                //
                template = _Template;
                // The "template" query parameter replaces the Template property.
                if (System.Web.HttpContext.Current.Request.QueryString["template"] != null)
                {
                    template = System.Web.HttpContext.Current.Request.QueryString["template"];
                }
                if (trace) dmp += "<li>Template=" + template;

                //
                // create layout
                //
                string defMap = template + ";" + idColumn;
                // Each array starts as a copy of the raw entries and is then narrowed to its own
                // role. The appended ID makes the last index always the ID column.
                columns = defMap.Split(';');
                headers = defMap.Split(';');
                styles = defMap.Split(';');
                hiddens = defMap.Split(';');
                formats = defMap.Split(';');
                hasmore = defMap.Split(';');
                colType = defMap.Split(';');
                viewcol = defMap.Split(';');
                columnInternalNames = defMap.Split(';');

                // Modifiers are stripped in a fixed order: style, "!", "/view=", "/more",
                // "=format", "|header", then the Picture alias.
                for (int i = 0; i < columns.Length; i++)
                {
                    // check for inline styles
                    if (styles[i].Contains(":") && !styles[i].Contains(":\\\\") && !styles[i].Contains("://"))
                    {
                        // "Title:color:red,font-weight:bold" gives column Title and style
                        // "color:red;font-weight:bold". The check before this skips colons that
                        // belong to ":\\" paths or "://" URLs.
                        int j = styles[i].IndexOf(":");
                        styles[i] = styles[i].Substring(j + 1);
                        styles[i] = styles[i].Replace(",", ";");
                        columns[i] = columns[i].Substring(0, j);
                        headers[i] = headers[i].Substring(0, j);
                    }
                    else
                        styles[i] = "";

                    columns[i] = columns[i].Trim();
                    // A leading "!" is accepted and dropped.
                    if (columns[i].StartsWith("!"))
                        columns[i] = columns[i].TrimStart('!');

                    //
                    // check for separate views
                    //
                    viewcol[i] = "";
                    // "Price/view=Details" gives column Price, shown only while the Details view
                    // is selected.
                    if (columns[i].Contains("/view="))
                    {
                        int j = columns[i].IndexOf("/view=");
                        formats[i] = columns[i].Substring(0, j);
                        headers[i] = columns[i].Substring(0, j);
                        viewcol[i] = columns[i].Substring(j + 6);
                        columns[i] = columns[i].Substring(0, j);
                    }

                    //
                    // personal /more  word limit
                    //
                    hasmore[i] = "";
                    // "Description/more" gives column Description with the word limit. The format
                    // slot keeps "/more", which never starts with "=".
                    if (columns[i].ToLower().EndsWith("/more"))
                    {
                        int j = columns[i].IndexOf("/more");
                        formats[i] = columns[i].Substring(j);
                        headers[i] = columns[i].Substring(0, j);
                        columns[i] = columns[i].Substring(0, j);
                        hasmore[i] = "1";
                    }

                    //
                    // check for special column title formatting
                    // 
                    if (columns[i].Contains("="))
                    {
                        // "Price=from {Price}" gives column and header Price and the format "=from
                        // {Price}", with ¦ turned into ";".
                        int j = columns[i].IndexOf("=");
                        formats[i] = formats[i].Substring(j).Replace("\u00a6", ";");
                        headers[i] = columns[i].Substring(0, j);
                        columns[i] = columns[i].Substring(0, j);
                    }

                    if (columns[i].Contains("|"))
                    {
                        // "Title|Ad" keeps Title as the field and shows "Ad" as the column header.
                        int j = columns[i].IndexOf("|");
                        headers[i] = columns[i].Substring(j + 1);
                        columns[i] = columns[i].Substring(0, j);
                    }

                    columns[i] = columns[i].Trim();
                    // "Picture" is an alias for the attachments column, shown under the picture
                    // caption.
                    if (columns[i] == "Picture")
                    {
                        columns[i] = attachmentColumn;
                        headers[i] = pictureColumnName;
                    }
                }

                //
                // optional CSS stylesheet
                //
                if (!string.IsNullOrEmpty(wpCssClass))
                {
                    // The wpclass option replaces the default AECF class, which custom CSS can
                    // target.
                    this.CssClass = wpCssClass;
                }
                else
                    this.CssClass = "AECF";

                //
                // OPTIONAL UI TABS (each list column used as tab, using comma separator)
                //
                hasTabs = (tabLayout != TabLayouts.None);

                //
                // prepare event hidden field
                currentTab = new HiddenField();
                // Added first, so it exists on every postback before the tab selection is read.
                currentTab.EnableViewState = true;
                this.Controls.Add(currentTab);
                // Layout table: left tab cell, content cell, right tab cell. The tab labels stay
                // empty unless RenderContents fills them for a vertical layout.
                this.Controls.Add(new LiteralControl("<table border=0 cellpadding=0 width=100%'><tr>"));

                // left category tab
                this.Controls.Add(vTabCellLeft);

                // content
                this.Controls.Add(new LiteralControl("<td width=99% valign=top>"));

                //
                // optional FILTER BAR (may be interactive SEARCH BOX or MENU) and INFO BAR
                //
                this.Controls.Add(new LiteralControl("<table class=AECFFilter cellpadding=4 style='border-bottom:1px solid silver;width:100%'><tr><td style='padding-top:5px'>"));

                //
                // check view combo
                //
                searchFilter = _SearchFilter;
                // The "filter" query parameter replaces the SearchFilter property.
                if (System.Web.HttpContext.Current.Request.QueryString["filter"] != null)
                {
                    searchFilter = System.Web.HttpContext.Current.Request.QueryString["filter"];
                }

                bool createButton = false;
                // The filter bar gets controls only for a view list or a search filter.
                if (!String.IsNullOrEmpty(searchFilter) || hasViewCombo)
                {
                    if (hasViewCombo)
                    {
                        #region add view combo
                        Label vs = new Label();
                        vs.Text = vs.Text + ViewLabel + ":&nbsp;";
                        this.Controls.Add(vs);
                        // Items are added on every request, so the posted selection can be
                        // restored; AutoPostBack reloads on each change.
                        ViewCombo = new DropDownList();
                        ViewCombo.ID = "AEGmdVC";
                        for (int i = 0; i <= Vnames.Length - 1; i++)
                        {
                            ViewCombo.Items.Add(new ListItem(Vnames[i], Vnames[i]));
                        }
                        ViewCombo.AutoPostBack = true;
                        ViewCombo.SelectedIndexChanged += new System.EventHandler(ViewCombo_SelectedIndexChanged);
                        this.Controls.Add(ViewCombo);
                        this.Controls.Add(new LiteralControl("&nbsp;"));

                        #endregion
                    }

                    //
                    // check SearchFilter
                    //
                    if (!string.IsNullOrEmpty(searchFilter))
                    {
                        #region add filter combos
                        //
                        // supports column:width;column2:127..
                        //
                        string sF = searchFilter;
                        bool hadButton = false;
                        bool liveFilter = false;
                        // A leading "!" makes the filter button the form's default button.
                        if (sF.StartsWith("!")) { liveFilter = true; sF = sF.Substring(1); }
                        string buttonLabel = "Search";
                        string resetLabel = "";
                        // Markers are cut from the end in the order /reset, /refresh, /button.
                        // "Title;@Category/button=Go/reset=Clear" gives the entries
                        // "Title;@Category", a Go button and a Clear reset.
                        if (sF.Contains("/reset")) 
                        { 
                            int p = sF.IndexOf("/reset"); 
                            string sf = sF.Substring(p); 
                            sF = sF.Substring(0, p);
                            resetLabel = "Reset";
                            if (sf.Contains("="))
                            {
                                p = sf.IndexOf("=");
                                resetLabel = sf.Substring(p + 1);
                            }
                        }
                        // "/refresh" adds a reload button whose script RenderContents writes.
                        if (sF.Contains("/refresh"))
                        {
                            int p = sF.IndexOf("/refresh");
                            string sf = sF.Substring(p);
                            sF = sF.Substring(0, p);
                            refreshButton = "Refresh";
                            if (sf.Contains("="))
                            {
                                p = sf.IndexOf("=");
                                refreshButton = sf.Substring(p + 1);
                            }
                        }
                        // "/button" stops the controls from posting back on every change, unless
                        // there is only one entry.
                        if (sF.Contains("/button")) 
                        {
                            int q = sF.IndexOf("/button");
                            string sf = sF.Substring(q);
                            sF = sF.Substring(0, q); 
                            hadButton = true; 
                            if (sf.Contains("="))
                            {
                                q = sf.IndexOf("=");
                                buttonLabel = sf.Substring(q + 1);
                            }
                        }

                        // Each entry gets a label and then a drop-down or a text box at its own
                        // index in combo or tbox.
                        sFilter = sF.Split(';');
                        for (int i = 0; i < sFilter.Length; i++)
                        {
                            Label sx = new Label();
                            if (i > 0) sx.Text = "&nbsp;&nbsp;";

                            string gb = sFilter[i];
                            string wi = "";
                            //
                            // check for ":width"
                            //
                            if (gb.Contains(":"))
                            {
                                // "@Category|Kind:150" gives the width 150, then the column
                                // "@Category" and the caption "Kind".
                                int s = gb.IndexOf(":");
                                wi = gb.Substring(s + 1);
                                gb = gb.Substring(0, s);
                            }

                            string cN = gb;
                            // Without "|" the caption is the column name itself, prefix included
                            // until it is stripped below.
                            if (cN.Contains("|"))
                            {
                                int s = cN.IndexOf("|");
                                gb = cN.Substring(0, s);
                                cN = cN.Substring(s + 1);
                            }

                            // A plain "category" entry, in any case, becomes the category
                            // drop-down, as does "@" plus the category option's field name.
                            if (gb.ToLower() == "category")
                            {
                                gb = "@" + gb;
                                categoryCombo = i;
                            }
                            else
                                if (gb == "@" + categoryField)
                                {
                                    categoryCombo = i;
                                }
                            sFilter[i] = gb;

                            // Two captions get a space inserted for display.
                            if (cN.ToLower() == "firstname") cN = "First Name";
                            if (cN.ToLower() == "lastname") cN = "Last Name";
                            if (cN.StartsWith("@")) cN = cN.Substring(1);
                            sx.Text = sx.Text + cN + ":&nbsp;";
                            // "$" entries are hidden filters: no label and no control.
                            if (!gb.StartsWith("$")) this.Controls.Add(sx);

                            //
                            // check column for choice/lookup/people type
                            //
                            comboValues.Add(new ArrayList());
                            // One list per entry keeps comboValues aligned with sFilter.
                            if (gb.StartsWith("@"))
                            {
                                combo[i] = new DropDownList();
                                combo[i].ID = "AECF" + this.ID + "combo" + i;
                                // A single entry, or a bar without a button, posts back on every
                                // change.
                                combo[i].AutoPostBack = (sFilter.Length == 1 || !hadButton);
                                if (wi != "") combo[i].Width = int.Parse(wi);
                                combo[i].EnableViewState = true;

                                gb = gb.Substring(1);
                                // A URL parameter named after the column preselects it;
                                // OnPreRender reads the same parameter again once the choices
                                // exist.
                                if (System.Web.HttpContext.Current.Request.QueryString[gb] != null)
                                {
                                    combo[i].SelectedValue = System.Web.HttpContext.Current.Request.QueryString[gb];
                                }

                                this.Controls.Add(combo[i]);
                                createButton = true;
                            }
                            else

                                //
                                // or a simple textbox
                                //
                                if (!gb.StartsWith("$"))
                                {
                                    tbox[i] = new TextBox();
                                    tbox[i].ID = "AECF" + this.ID + "tbox" + i;
                                    // Same postback rule as the drop-downs.
                                    tbox[i].AutoPostBack = (sFilter.Length == 1 || !hadButton);
                                    tbox[i].CssClass = "ms-input";
                                    tbox[i].Columns = 16;
                                    if (wi != "") tbox[i].Width = int.Parse(wi);
                                    this.Controls.Add(tbox[i]);
                                    createButton = true;
                                }
                        }

                        // finish search bar
                        try
                        {
                            // Buttons are only added when at least one visible control was created
                            // and "/button" was given.
                            if (createButton)
                            {
                                if (hadButton)
                                {
                                    // replaced UI.Button with standard html
                                    if (hadButton)
                                    {
                                        this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                                        FilterButton = new Button();
                                        FilterButton.ID = "FilterButton";
                                        FilterButton.Text = buttonLabel;
                                        FilterButton.CssClass = "UserButton AECFButton";
                                        FilterButton.Click += new System.EventHandler(FilterButton_Click);
                                        // With submitbehavior=1, the button posts back through
                                        // script instead of submitting the form.
                                        if (submitBehavior)
                                        {
                                            FilterButton.UseSubmitBehavior = false;
                                        }
                                        FilterButton.ValidationGroup = this.ID.ToString();
                                        this.Controls.Add(FilterButton);
                                        // A live filter or Chrome makes Enter in the form press
                                        // this button.
                                        if (liveFilter || chromeBrowser)
                                        {
                                            this.Page.Form.DefaultButton = FilterButton.UniqueID;
                                        }
                                    }

                                    // add reset button
                                    if (!string.IsNullOrEmpty(resetLabel))
                                    {
                                        // resetAECFfilter comes from the embedded reset.js
                                        // registered here and receives this web part's ID.
                                        this.Controls.Add(new LiteralControl("&nbsp;<input class='UserButton AECFButton' type='button' onclick='resetAECFfilter(\"" + this.ID + "\")' value='" + resetLabel + "' />"));
                                        this.Page.ClientScript.RegisterClientScriptResource(this.GetType(), "AEClassifiedsWebpart.reset.js");
                                    }

                                    // add refresh button
                                    if (!string.IsNullOrEmpty(refreshButton))
                                    {
                                        // refreshAECFpage is defined in the script RenderContents
                                        // adds to lit.
                                        this.Controls.Add(new LiteralControl("&nbsp;<input class='UserButton AECFButton' type='button' onclick='refreshAECFpage()' value='" + refreshButton + "' />"));
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            lit += "<br>Search Filter Buttons Create Error: " + e.Message;
                        }
                    }
                    #endregion
                }

                #region add post buttons
                //
                // add options button
                //
                if (!string.IsNullOrEmpty(myItemsButton))
                {
                    // Posts back with target __Page and argument AECFMyItems; OnPreRender reads
                    // those to toggle My items.
                    string jscp = " ONCLICK=\"javascript:__doPostBack('__Page', 'AECFMyItems');javascript:return false;\"";
                    this.Controls.Add(new LiteralControl("</td><td align=right><a href='#'" + jscp + "><img src='" + imagePath + "Avatar.png' border=0>&nbsp;"));
                    viewLabel = new Label();
                    viewLabel.Text = viewMyItems;
                    this.Controls.Add(viewLabel);
                    this.Controls.Add(new LiteralControl("&nbsp;</a>"));
                }

                //
                // check for list name
                //
                listName = _ListName;
                // The "list" query parameter replaces the ListName property.
                if (System.Web.HttpContext.Current.Request.QueryString["list"] != null)
                {
                    listName = System.Web.HttpContext.Current.Request.QueryString["list"];
                }
                bool accessDenied = false;

                string newFrameSty = "";
                //
                // NEW ITEM
                //
                if (!string.IsNullOrEmpty(listName))
                {
                    // The post button appears only with a list name and postbutton left on.
                    if (pButtonVisible)
                    {
                        try
                        {
                            // This local shadows the myList field; OnPreRender opens the list
                            // again.
                            SPList myList = myWeb.Lists[listName];
                            // The post link appears only for users allowed to add items, and this
                            // flag (used below for framed pages) records that they are.
                            if (myList.DoesUserHavePermissions(SPBasePermissions.AddListItems))
                            {
                                accessDenied = true;
                                // A newform option names an AEForm dialog; otherwise the list's
                                // own new form is used.
                                if (!string.IsNullOrEmpty(newItemURL))
                                    newItemURL = myWeb.Url + "/_layouts/AEFormWebpart/AEForm.aspx?AEFormDialog=" + newItemURL;
                                else
                                    newItemURL = myWeb.Url + "/" + myList.Forms[PAGETYPE.PAGE_NEWFORM].Url;

                                // With contenttypes set and content types enabled, a picker of all
                                // types except Folder is offered; AENewItemSelect opens the new
                                // form for the chosen type.
                                if (!string.IsNullOrEmpty(useContentTypes) && myList.ContentTypesEnabled)
                                {
                                    //content type list
                                    tmp = "</td><td align=right>";
                                    tmp += "<a href='#' onclick='AENewItemSelect()'><img src='" + imagePath + "NewItem.gif' border=0>" + useContentTypes + "</a>";
                                    tmp += "<select id='AECFnewItemCombo' name='AECFnewItemCombo'>";
                                    foreach (SPContentType ct in myList.ContentTypes)
                                    {
                                        if (trace) dmp += "<li>Content Type=" + ct.Name + "|" + ct.Id;
                                        // The picker option value is the content type ID, which
                                        // AENewItemSelect passes on as ContentTypeId.
                                        if (ct.Name != "Folder") tmp += "<option value='" + ct.Id + "'>" + ct.Name + "</option>";
                                    }
                                    tmp += "</select>";

                                    this.Controls.Add(new LiteralControl(tmp));
                                }
                                else
                                {
                                    if (SPVersion >= 14)
                                    {
                                        // From version 14 on, the new form opens in a dialog that
                                        // refreshes the page when it returns an OK result.
                                        newFrameSty = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + newItemURL + "', title:'New Post', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
                                        if (this.isSPFx)
                                        {
                                            // Inside a frame, openItem navigates in place and
                                            // returns through Source; with nintexPostBack the form
                                            // also gets IsDlg=1.
                                            if ( nintexPostBack)
                                                newFrameSty = "onclick=\"openItem('" + newItemURL + "?IsDlg=1&Source=" + myWeb.Url + referrerUrl + "');\"";
                                            else
                                                newFrameSty = "onclick=\"openItem('" + newItemURL + "?Source=" + myWeb.Url + referrerUrl + "');\"";
                                        }
                        
                                        // The href becomes "#" so only the onclick acts. The
                                        // content-type path above keeps the real URL, which
                                        // AENewItemSelect needs.
                                        newItemURL = "#";
                                    }
                                    else
                                        newItemURL = newItemURL + "?Source=" + pageURL;

                                    // Outside a frame the link sits at the right of the filter
                                    // bar; framed pages get it below the bar.
                                    if (!this.isSPFx)
                                        this.Controls.Add(new LiteralControl("</td><td align=right><a href='" + newItemURL + "' " + newFrameSty + "><img src='" + imagePath + "NewItem.gif' border=0>" + postAnItem + "&nbsp;</a>"));
                                }
                            }
                        }
                        catch (Exception eL)
                        {
                            lit += "<br>List Error: " + eL.Message;
                            dmp += "<br><font color=red>List Error: " + eL.Message + "</font><br>" + eL.StackTrace;
                        }
                    }
                }
                this.Controls.Add(new LiteralControl("</td></tr></table>"));

                if (this.isSPFx)
                {
                    // Set above only when the user may add items.
                    if (accessDenied)
                    {
                        this.Controls.Add(new LiteralControl("<span class=AECFpostbutton style='display:inline-block;padding:0 0 10px 6px'><a class=AECFpostlink href='" + newItemURL + "' " + newFrameSty + "><img src='" + imagePath + "NewItem.gif' border=0>" + postAnItem + "&nbsp;</a></span>"));
                    }
                }

                // Filled in RenderContents before the children render, with the header text and
                // any bids-closed message.
                headText = new System.Web.UI.LiteralControl();
                this.Controls.Add(headText);

                //
                // gridView
                //
                try
                {
                    // View state is off, so the grid keeps nothing between requests; columns and
                    // data come from OnPreRender each time.
                    gv = new MySPGridView();

                    gv.EnableViewState = false;
                    gv.AutoGenerateColumns = false;

                    // sorting
                    gv.AllowSorting = true;

                    // The Sorting handler must be attached here, before postback events run, so
                    // the click reaches gv_Sorting.
                    gv.Sorting += new GridViewSortEventHandler(gv_Sorting);

                    if (!string.IsNullOrEmpty(emptyTabText))
                    {
                        gv.EmptyDataText = emptyTabText;
                    }

                    //
                    // paging
                    pageSize = _PageSize;
                    // The "pagesize" query parameter must be an integer.
                    if (System.Web.HttpContext.Current.Request.QueryString["pagesize"] != null)
                    {
                        pageSize = int.Parse(System.Web.HttpContext.Current.Request.QueryString["pagesize"]);
                    }
                    // Paging is on only for a positive page size.
                    if (pageSize > 0)
                    {
                        gv.AllowPaging = true;
                        gv.PageSize = pageSize;
                        // "1" puts the pager on top, "2" on top and bottom; anything else keeps
                        // the default bottom pager.
                        if (pagerPos == "1") gv.PagerSettings.Position = PagerPosition.Top;
                        else if (pagerPos == "2") gv.PagerSettings.Position = PagerPosition.TopAndBottom;
                        gv.PagerStyle.CssClass = "AECFpager";
                        if (ajaxPagerPos == "center")
                            gv.PagerStyle.HorizontalAlign = HorizontalAlign.Center;
                        else
                            if (ajaxPagerPos == "right")
                                gv.PagerStyle.HorizontalAlign = HorizontalAlign.Right;

                        if (!string.IsNullOrEmpty(pagerButtons))
                        {
                            // "1" next/previous, "2" adds first/last, "3" numeric with first/last;
                            // any other value gives numeric.
                            switch (pagerButtons)
                            {
                                case "1":
                                    gv.PagerSettings.Mode = PagerButtons.NextPrevious;
                                    break;
                                case "2":
                                    gv.PagerSettings.Mode = PagerButtons.NextPreviousFirstLast;
                                    break;
                                case "3":
                                    gv.PagerSettings.Mode = PagerButtons.NumericFirstLast;
                                    break;
                                default:
                                    gv.PagerSettings.Mode = PagerButtons.Numeric;
                                    break;
                            }
                            gv.PagerSettings.PageButtonCount = pageButtonCount;
                            // Four comma-separated captions for first, previous, next and last, so
                            // a replacement needs all four. Names ending in .gif become images
                            // from the web part's image folder.
                            string[] pagerLabels = pagerCaptions.Split(',');
                            if (pagerLabels[0].EndsWith(".gif"))
                                gv.PagerSettings.FirstPageText = "<img src='" + imagePath + "/" + pagerLabels[0] + "' border=0>";
                            else
                                gv.PagerSettings.FirstPageText = pagerLabels[0];

                            if (pagerLabels[1].EndsWith(".gif"))
                                gv.PagerSettings.PreviousPageText = "<img src='" + imagePath + "/" + pagerLabels[1] + "' border=0>";
                            else
                                gv.PagerSettings.PreviousPageText = pagerLabels[1];

                            if (pagerLabels[2].EndsWith(".gif"))
                                gv.PagerSettings.NextPageText = "<img src='" + imagePath + "/" + pagerLabels[2] + "' border=0>";
                            else
                                gv.PagerSettings.NextPageText = pagerLabels[2];

                            if (pagerLabels[3].EndsWith(".gif"))
                                gv.PagerSettings.LastPageText = "<img src='" + imagePath + "/" + pagerLabels[3] + "' border=0>";
                            else
                                gv.PagerSettings.LastPageText = pagerLabels[3];
                        }
                        // The page-change handler exists only when paging is on.
                        gv.PageIndexChanging += new GridViewPageEventHandler(gv_PageIndexChanging);
                    }
                    gv.RowDataBound += new GridViewRowEventHandler(gv_RowDataBound);

                    // header visibility
                    if (!_ShowHeader)
                    {
                        gv.ShowHeader = false;
                    }
                    // Added inside the content cell, after the header literal.
                    this.Controls.Add(gv);

                    // reset pager template
                    if (pageSize > 0)
                    {
                        // With paging on, the pager template is cleared after the grid is added.
                        gv.PagerTemplate = null;
                    }
                }
                catch (Exception eGV)
                {
                    lit += "<br>GridView Create Error: " + eGV.Message;
                }

                // right category tab
                this.Controls.Add(new LiteralControl("</td>"));
                // Closes the content cell, adds the right tab cell, and closes the layout table.
                this.Controls.Add(vTabCellRite);
                this.Controls.Add(new LiteralControl("</td></tr></table>"));
                #endregion
            }
        }
        #endregion

        #region Load Data
        /// <summary>
        /// Runs after all postback events, so the sort, page index, my-items, tab and filter inputs
        /// of this request are known. It loads the items, builds one row filter, prepares the tabs
        /// and binds the grid, which fires gv_RowDataBound for each row.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Makes sure the controls and the parsed template exist even when nothing else has
            // created them yet.
            this.EnsureChildControls();
            // Nothing to load when disabled, when the site could not be opened, or without a list
            // name.
            if (isDisabled || hasError || string.IsNullOrEmpty(listName)) return;
            if (trace) dmp += "<li><b>Load Data</b>";

            try
            {
                //
                // open list
                //
                myList = myWeb.Lists[listName];
                // Document and picture libraries switch on file links, type icons and the per-row
                // EncodedAbsUrl lookup.
                isDocumentLibrary = (myList.BaseType == SPBaseType.DocumentLibrary);
                isPictureLibrary = (myList.BaseTemplate == SPListTemplateType.PictureLibrary);
                if (trace) dmp += "<li>List=" + listName + "|DocLib=" + isDocumentLibrary + "|PicLib=" + isPictureLibrary;

                //
                // item pages
                //
                string site = "";
                if (!string.IsNullOrEmpty(siteName)) site = "&site=" + siteName;
                // Form and page URLs end in "?ID=", "&ItemId=" or "&id=", so rows append their
                // item ID.
                editURL = myWeb.Url + "/" + myList.Forms[PAGETYPE.PAGE_EDITFORM].Url + "?ID=";
                viewURL = myWeb.Url + "/" + myList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=";
                attachURL = myWeb.Url + "/_layouts/AttachFile.aspx?ListId=" + myList.ID + "&ItemId=";
                relistURL = myWeb.Url + "/_layouts/AEClassifiedsWebpart/AERelist.aspx?list=" + listName + site + "&id=";
                archiveURL = myWeb.Url + "/_layouts/AEClassifiedsWebpart/AEArchive.aspx?list=" + listName + site + "&id=";

                //
                // columns: internal names and types
                //
                richText = new bool[columns.Length];
                // Fills the internal name, type and rich-text flag for each template column by
                // display name.
                for (int i = 0; i < columns.Length; i++)
                {
                    // Report and Edit are no list fields. Their cells carry the ID, and an empty
                    // type marks them when the grid columns are built.
                    if (columns[i] == "Report" || columns[i] == "Edit")
                    {
                        // no list field: the cells carry the item's ID
                        columnInternalNames[i] = columns[i];
                        colType[i] = "";
                        if (columns[i] == "Report") reportColumn = i;
                        continue;
                    }
                    // An unknown column name throws; the catch below turns it into a List Error
                    // and nothing is bound.
                    SPField field = myList.Fields.GetField(columns[i]);
                    columnInternalNames[i] = field.InternalName;
                    colType[i] = field.TypeAsString;
                    // Only rich-text multi-line fields have their markup decoded in the row
                    // formatting.
                    richText[i] = field is SPFieldMultiLineText && ((SPFieldMultiLineText)field).RichText;
                    // Currency columns get two-decimal formatting and right alignment.
                    if (colType[i] == "Currency") Currency.Add(columns[i]);
                    if (trace) dmp += "<li>Column " + columns[i] + "=" + columnInternalNames[i] + "|" + colType[i];
                }

                //
                // list view
                //
                if (hasViewCombo)
                    ViewCombo_SelectedIndexChanged(this, EventArgs.Empty);
                else
                    selViewName = viewName;
                SPQuery query = new SPQuery();
                if (!string.IsNullOrEmpty(selViewName))
                {
                    try
                    {
                        // An unknown view name keeps the plain query over all items.
                        query = new SPQuery(myList.Views[selViewName]);
                    }
                    catch (ArgumentException)
                    {
                        if (trace) dmp += "<li>No list view " + selViewName;
                    }
                }
                if (trace) dmp += "<li>View=" + selViewName;

                //
                // items and their attachments
                //
                query.ExpandUserField = true;
                // Expanded user fields carry login and mail in the Author value, which the row
                // parsing and the My items filter rely on.
                SPListItemCollection items = myList.GetItems(query);
                // Attachments are collected for every queried item before any filtering.
                foreach (SPListItem item in items)
                {
                    foreach (string fileName in item.Attachments)
                    {
                        Attachments.Add(item.Attachments.UrlPrefix + fileName);
                    }
                }
                // A query with no items gives no table; that case is handled below.
                DataTable table = items.GetDataTable();
                if (trace) dmp += "<li>Items=" + items.Count + "|Attachments=" + Attachments.Count;

                //
                // grid columns
                //
                string[] hide = hideColumns.Split(';');
                // Columns are rebuilt on every request, in template order, so cell indexes match
                // the template.
                gv.Columns.Clear();
                for (int i = 0; i < columns.Length; i++)
                {
                    BoundField bf = new BoundField();
                    // Pseudo-columns bind to ID; all others bind to the internal name, which is
                    // also the sort expression a header click sends.
                    bf.DataField = (colType[i] == "") ? idColumn : columnInternalNames[i];
                    bf.SortExpression = bf.DataField;
                    // The trailing ID column gets no header text.
                    bf.HeaderText = (i == columns.Length - 1) ? "" : headers[i];
                    // Hidden columns stay in the grid with Visible false, so each row still has a
                    // cell for them and the index arithmetic keeps working.
                    if (Array.IndexOf(hide, columns[i]) >= 0 || (hideApprovalColumns && columns[i] == "Approval Status")) bf.Visible = false;
                    gv.Columns.Add(bf);
                }
                headerText = _HeaderText;

                // An empty list binds an empty source, so the grid shows its EmptyDataText.
                if (table == null)
                {
                    // no item: the grid shows its EmptyDataText
                    gv.DataSource = new object[0];
                    gv.DataBind();
                    gvOK = true;
                    return;
                }

                //
                // filters
                //
                List<string> filters = new List<string>();
                // __doPostBack posts these two fields; target __Page with argument AECFMyItems or
                // AECFTab_name comes from this web part's links.
                string eventTarget = this.Page.Request.Form["__EVENTTARGET"];
                string eventArgument = this.Page.Request.Form["__EVENTARGUMENT"] ?? "";

                // my items
                bool myItems = false;
                if (!string.IsNullOrEmpty(myItemsButton))
                {
                    // The My items state lives in ViewState, and the link's postback flips it.
                    myItems = (this.ViewState["AECFMyItems"] != null && (bool)this.ViewState["AECFMyItems"]);
                    if (eventTarget == "__Page" && eventArgument == "AECFMyItems")
                    {
                        myItems = !myItems;
                        this.ViewState["AECFMyItems"] = myItems;
                    }
                    // Matches rows whose Author text contains ",#login,#", with quotes and
                    // wildcards in the login escaped.
                    if (myItems) filters.Add("Convert([Author], 'System.String') LIKE '*,#" + LikeEscape(userName) + ",#*'");
                    viewLabel.Text = myItems ? viewAllItems : viewMyItems;
                    if (trace) dmp += "<li>My items=" + myItems;
                }

                // expired items (shown in My items, to be relisted)
                if (expireDays > 0 && !myItems)
                {
                    // The date field is resolved by display name; the date is written as an
                    // invariant MM/dd/yyyy literal between # signs, as DataView expressions
                    // expect. With 30 days, only items dated 30 days before today or later remain.
                    string dateField = myList.Fields.GetField(itemDateColumn).InternalName;
                    filters.Add("[" + dateField + "] >= #" + DateTime.Today.AddDays(-expireDays).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#");
                }

                // approved items
                if (_ShowOnlyApprovedItems) filters.Add("[_ModerationStatus] = 0");

                // search bar
                if (sFilter != null)
                {
                    // Each search entry adds at most one condition, all joined later with AND.
                    for (int i = 0; i < sFilter.Length; i++)
                    {
                        // The "@" or "$" prefix is trimmed to find the field.
                        string field = myList.Fields.GetField(sFilter[i].TrimStart('@', '$')).InternalName;
                        if (tbox[i] != null)
                        {
                            // Text boxes match as a substring of the value converted to text.
                            if (!string.IsNullOrEmpty(tbox[i].Text))
                                filters.Add("Convert([" + field + "], 'System.String') LIKE '*" + LikeEscape(tbox[i].Text) + "*'");
                        }
                        else if (combo[i] != null)
                        {
                            // Drop-down choices are the distinct values of the whole table, before
                            // any filter, sorted, with a blank choice first.
                            ArrayList values = (ArrayList)comboValues[i];
                            foreach (DataRow row in table.Rows)
                            {
                                string v = LookupValue(row[field].ToString());
                                if (v != "" && !values.Contains(v)) values.Add(v);
                            }
                            values.Sort();
                            string sel = combo[i].SelectedValue;
                            // On a first load an empty selection may come from a URL parameter
                            // named after the column.
                            if (string.IsNullOrEmpty(sel) && !this.Page.IsPostBack) sel = this.Page.Request.QueryString[sFilter[i].Substring(1)] ?? "";
                            combo[i].Items.Clear();
                            combo[i].Items.Add(new ListItem("", ""));
                            foreach (string v in values) combo[i].Items.Add(new ListItem(v, v));
                            // A selection that is no longer among the choices is dropped from the
                            // control.
                            if (values.Contains(sel)) combo[i].SelectedValue = sel;
                            // The category drop-down is skipped here; the category block below
                            // adds its condition.
                            if (i != categoryCombo && sel != "") filters.Add(EqualsFilter(field, sel));
                        }
                        else if (sFilter[i].StartsWith("$"))
                        {
                            // hidden filter: the connected field value, else the URL parameter
                            string v = (myProvider != null) ? myConnField : this.Page.Request.QueryString[sFilter[i].Substring(1)];
                            // Hidden entries take the connected field value while a field
                            // connection exists, otherwise the URL parameter named after the
                            // column.
                            if (!string.IsNullOrEmpty(v)) filters.Add(EqualsFilter(field, v));
                        }
                    }
                }

                // filter connections: "Filter Value {n}" stands for the n-th column
                foreach (IFilterValues provider in filterProviders)
                {
                    // Providers without values or beyond the nine recorded slots are skipped.
                    if (provider.ParameterValues == null || provider.ParameterValues.Count == 0 || nbrFilterConnections >= filterConnectionColumn.Length) continue;
                    // "Filter Value {3}" gives 3, so the third template column's internal name is
                    // the field.
                    int n = int.Parse(provider.ParameterName.Substring(FilterNamePrefix.Length).Trim('{', '}'));
                    filterConnectionColumn[nbrFilterConnections] = columnInternalNames[n - 1];
                    filterConnectionValues[nbrFilterConnections] = string.Join(";", provider.ParameterValues);
                    List<string> any = new List<string>();
                    foreach (string v in provider.ParameterValues) any.Add(EqualsFilter(columnInternalNames[n - 1], v));
                    // Multiple values of one provider are alternatives joined with OR, wrapped in
                    // parentheses so the group ANDs with the rest.
                    filters.Add("(" + string.Join(" OR ", any) + ")");
                    if (trace) dmp += "<li>Filter connection " + filterConnectionColumn[nbrFilterConnections] + "=" + filterConnectionValues[nbrFilterConnections];
                    nbrFilterConnections++;
                }

                //
                // category tabs and category drop-down
                //
                if (hasTabs || categoryCombo >= 0)
                {
                    // The category field comes from the category option, default "Category", and
                    // is resolved by display name.
                    SPField catField = myList.Fields.GetField(categoryField);
                    // The category comes from, in order: a tab click, the category drop-down, the
                    // posted hidden field, and on first load the defaulttab option.
                    if (eventTarget == "__Page" && eventArgument.StartsWith("AECFTab_"))
                        selCategory = eventArgument.Substring(8);
                    else if (categoryCombo >= 0)
                        selCategory = combo[categoryCombo].SelectedValue;
                    else if (this.Page.IsPostBack)
                        selCategory = currentTab.Value;
                    else
                        selCategory = defaultTab;
                    // Stored back into the hidden field so the next postback keeps it.
                    currentTab.Value = selCategory;
                    if (categoryCombo >= 0 && combo[categoryCombo].Items.FindByValue(selCategory) != null) combo[categoryCombo].SelectedValue = selCategory;
                    // An empty category means the "View all" tab.
                    emptyTabSelected = (selCategory == "");
                    if (trace) dmp += "<li>Category=" + selCategory;

                    if (hasTabs)
                    {
                        // count the items that pass every other filter
                        Dictionary<string, int> counts = new Dictionary<string, int>();
                        // With showemptytabs and a choice field, every choice starts at zero so
                        // tabs without items still appear.
                        if (showEmptyTabs && catField is SPFieldMultiChoice)
                        {
                            foreach (string c in ((SPFieldMultiChoice)catField).Choices) counts[c] = 0;
                        }
                        // Counts use every filter except the category, so each tab shows how many
                        // items it would list.
                        foreach (DataRowView row in new DataView(table, string.Join(" AND ", filters), "", DataViewRowState.CurrentRows))
                        {
                            string c = LookupValue(row[catField.InternalName].ToString());
                            if (c == "") continue;
                            counts[c] = counts.ContainsKey(c) ? counts[c] + 1 : 1;
                        }

                        // tabsort names first, the others in alphabetical order
                        List<string> order = new List<string>();
                        // Names in tabsort come first in their given order, then the rest
                        // alphabetically: tabsort "Cars,Bikes" with Bikes, Boats and Cars gives
                        // Cars, Bikes, Boats. Names without items are skipped.
                        foreach (string c in tabSortOrder.Split(','))
                        {
                            if (counts.ContainsKey(c.Trim()) && !order.Contains(c.Trim())) order.Add(c.Trim());
                        }
                        // The remaining names are sorted alphabetically and appended.
                        List<string> rest = new List<string>(counts.Keys);
                        rest.Sort();
                        foreach (string c in rest)
                        {
                            if (!order.Contains(c)) order.Add(c);
                        }

                        // Vertical layouts put each tab in its own row. viewAllTabOnTop puts the
                        // break before each tab, so the "View all" tab prepended at render stays
                        // in line.
                        string rowBreak = (tabLayout == TabLayouts.Left || tabLayout == TabLayouts.Right) ? "</tr><tr>" : "";
                        foreach (string c in order)
                        {
                            Categories.Add(c);
                            CatCounter.Add(counts[c]);
                            string colour = TabSetting(tabColors, c);
                            if (colour != "") colour = ";background-color:" + colour;
                            CatColours.Add(colour);
                            string icon = TabSetting(tabIcons, c);
                            if (icon != "") icon = "<img src='" + icon + "' border=0>&nbsp;";
                            string tab = tabCss + colour;
                            if (c == selCategory) tab += ";" + activeTabCss;
                            // The name is escaped for the script string and attribute-encoded, and
                            // posted back as "AECFTab_name".
                            string onclick = " ONCLICK=\"javascript:__doPostBack('__Page', 'AECFTab_" + HttpUtility.HtmlAttributeEncode(c.Replace("'", "\\'")) + "');javascript:return false;\"";
                            string td = "<td class=AECFTab style='" + tab + "'><a " + tabLinkStyle + onclick + " href='#'>" + icon + HttpUtility.HtmlEncode(c) + " (" + counts[c] + ")</a></td>";
                            // Tabs are appended in order; RenderContents adds the "View all" tab
                            // at the start or the end.
                            filterTabs += viewAllTabOnTop ? rowBreak + td : td + rowBreak;
                        }
                    }

                    // The category filter is added last, after the counts were taken.
                    if (selCategory != "") filters.Add(EqualsFilter(catField.InternalName, selCategory));
                }

                //
                // sort: header click, then the kept sort, then SortBy
                //
                string sort = "";
                // Sort priority: this request's header click, then the sort kept in ViewState,
                // then SortBy.
                if (!string.IsNullOrEmpty(sortExp))
                    sort = "[" + sortExp + "] " + sortDir;
                else if (this.ViewState["SortExpression"] != null)
                    sort = "[" + this.ViewState["SortExpression"] + "] " + this.ViewState["SortDirection"];
                else if (!string.IsNullOrEmpty(_SortBy))
                {
                    // "Price desc" splits into the field Price and the direction desc; without a
                    // suffix the direction is asc.
                    string sortBy = _SortBy.Trim();
                    string dir = "asc";
                    // Only a trailing " asc" or " desc", in any case, is read as the direction.
                    if (sortBy.ToLower().EndsWith(" desc") || sortBy.ToLower().EndsWith(" asc"))
                    {
                        dir = sortBy.Substring(sortBy.LastIndexOf(' ') + 1).ToLower();
                        sortBy = sortBy.Substring(0, sortBy.LastIndexOf(' ')).Trim();
                    }
                    // The display name is resolved to its internal name in brackets.
                    sort = "[" + myList.Fields.GetField(sortBy).InternalName + "] " + dir;
                }

                //
                // grouping
                //
                groupBy = _GroupBy;
                // Grouping needs the rows ordered by the group field first.
                if (!string.IsNullOrEmpty(groupBy))
                {
                    gv.AllowGrouping = true;
                    gv.GroupField = myList.Fields.GetField(groupBy).InternalName;
                    gv.GroupFieldDisplayName = groupBy;
                    gv.DisplayGroupFieldName = true;
                    // With GroupBy Category and a Price sort, the result is "[<Category internal>]
                    // asc, [<Price internal>] desc".
                    sort = "[" + gv.GroupField + "] asc" + (sort != "" ? ", " + sort : "");
                }

                DataView dv = new DataView(table);
                // All filters are ANDed; with none, every row is shown.
                dv.RowFilter = string.Join(" AND ", filters);
                dv.Sort = sort;
                if (trace) dmp += "<li>RowFilter=" + HttpUtility.HtmlEncode(dv.RowFilter) + "<li>Sort=" + sort + "|Rows=" + dv.Count;

                gv.DataSource = dv;
                // DataBind fires gv_RowDataBound for each row, using the metadata arrays filled
                // above.
                gv.DataBind();
                gvOK = true;
            }
            catch (Exception eL)
            {
                // A failure leaves gvOK false, so RenderContents writes only the collected
                // messages.
                lit += "<br>List Error: " + eL.Message;
                if (trace) dmp += "<br><font color=red>List Error: " + eL.Message + "</font><br>" + eL.StackTrace;
            }
        }

        // a category's value in a "Category:value,Category:value" option; empty when it has none
        private static string TabSetting(string option, string category)
        {
            // Reads "Name:value" pairs separated by commas, comparing the trimmed name exactly.
            // When a name appears twice the last match wins, and entries without a colon, or
            // starting with one, are ignored. "Cars:red,Bikes:#0a0" gives "#0a0" for Bikes.
            string found = "";
            foreach (string s in option.Split(','))
            {
                int stx = s.IndexOf(":");
                // Only the name is trimmed; the value after the first colon is kept as written.
                if (stx > 0 && s.Substring(0, stx).Trim() == category) found = s.Substring(stx + 1);
            }
            return found;
        }

        // a lookup's "id;#value" as its value
        private static string LookupValue(string value)
        {
            // "5;#Cars" gives "Cars"; a value without ";#" comes back unchanged.
            int l = value.IndexOf(";#");
            return (l >= 0) ? value.Substring(l + 2) : value;
        }

        // a value inside a RowFilter LIKE pattern: quotes doubled, wildcards and brackets taken literally
        private static string LikeEscape(string value)
        {
            // Single quotes are doubled for the string literal, and [, ], * and % are each wrapped
            // in brackets so LIKE takes them literally: "50%*" becomes "50[%][*]".
            return Regex.Replace(value.Replace("'", "''"), @"[\[\]\*%]", "[$0]");
        }

        // RowFilter: the column equals the value, or holds it as a lookup ("id;#value")
        private static string EqualsFilter(string field, string value)
        {
            // Both sides compare as text, so numbers and lookups match alike.
            string col = "Convert([" + field + "], 'System.String')";
            // Category "Cars" matches either the text "Cars" or a lookup ending in ";#Cars", such
            // as "3;#Cars".
            return "(" + col + " = '" + value.Replace("'", "''") + "' OR " + col + " LIKE '*;#" + LikeEscape(value) + "')";
        }
        #endregion

        #region render
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Disabled parts render nothing at all.
            if (isDisabled) return;
            if (trace)
            {
                dmp += "<li><b>RENDER</b>";
                dmp += "<br>Current userName:" + userName;
                dmp += "<br>Page URL:" + pageURL;
                dmp += "<br>Host:" + System.Web.HttpContext.Current.Request.Url.Host;
            }

            // Appended before the header literal is filled below, so the message shows with the
            // header text.
            if (!bidsOpen && !string.IsNullOrEmpty(bidsClosedMessage)) headerText += bidsClosedMessage;
            string bg = _Banner;
            // The banner needs its CSS, which is added at the end of this method.
            if (!string.IsNullOrEmpty(bg))
            {
                writer.Write("<div class=AECFbanner><div class=AECFbannertext>" + this.Title + "</div></div>");
            }
            // headText renders with the children below, so it must be set before RenderChildren.
            if (!string.IsNullOrEmpty(headerText)) headText.Text = "<p style='margin-top:2px; margin-bottom:3px'>" + headerText + "</p>";

            // Tabs, the grid and the dialog scripts render only after a successful bind.
            if (gvOK)
            {

                //
                // Category tabs
                //
                if (tabLayout != TabLayouts.None)
                {
                    //
                    // view "ALL" ALWAYS
                    //
                    if (emptyTab != "none")
                    {
                        // The "View all" tab posts an empty category.
                        string vAPb = " ONCLICK=\"javascript:__doPostBack('__Page', 'AECFTab_');javascript:return false;\"";

                        string tab = tabCss;

                        // Its colour comes from the first tabcolor entry containing the tab's
                        // caption.
                        if (!string.IsNullOrEmpty(tabColors))
                        {
                            String[] tabC = tabColors.Split(',');
                            for (int st = 0; st < tabC.Length; st++)
                            {
                                if (tabC[st].Contains(emptyTab))
                                {
                                    int stx = tabC[st].IndexOf(":");
                                    tab += ";background-color:" + tabC[st].Substring(stx + 1);
                                    break;
                                }
                            }
                        }
                        // With hiliteviewall, the tab is highlighted on a first load, or on a
                        // postback with no category selected.
                        if (hiliteViewAll)
                        {
                            // && binds before ||, so this reads (postback and empty) or first
                            // load.
                            if (this.Page.IsPostBack && emptyTabSelected || !this.Page.IsPostBack)
                                tab = tab + ";" + activeTabCss;
                        }

                        // 
                        // add postback event
                        //
                        string emptytab = "<td class=AECFTab style='" + tab + "'><a id='aeCFTabId' " + tabLinkStyle + vAPb + " href='#'>" + emptyTab + "</a></td>";
                        // viewallontop puts the tab first; otherwise it comes last.
                        if (viewAllTabOnTop)
                        {
                            filterTabs = emptytab + filterTabs;
                        }
                        else
                            filterTabs += emptytab;
                    }

                    string borderStyle = "height:25px;background-color:#e7e7e7";

                    // Vertical layouts fill the side cells, which are among the children rendered
                    // below; the top layout is written here, above them.
                    if (tabLayout == TabLayouts.Right || tabLayout == TabLayouts.Left)
                    {
                        if (tabLayout == TabLayouts.Left)
                            vTabCellLeft.Text = "<td width=1% valign=top style='border-right:3px solid white;width:" + tabWidth + "px;min-width:" + tabWidth + "px'><table class=AECFCategories style='" + borderStyle + "'><tr>" + filterTabs + "</tr></table></td>";
                        else
                            if (tabLayout == TabLayouts.Right)
                                vTabCellRite.Text = "<td width=1% valign=top style='border-left:3px solid white;width:" + tabWidth + "px;min-width:" + tabWidth + "px'><table class=AECFCategories style='" + borderStyle + "'><tr>" + filterTabs + "</tr></table></td>";
                    }
                    else
                        writer.Write("<table class=AECFCategories style='border-collapse:collapse;" + borderStyle + "'><tr>" + filterTabs + "</tr></table><div style='height:1px;width:100%;border-top:1px solid #ccc;margin-top:2px;margin-bottom:5px'></div>");
                }

                // Children render after the side tab cells were filled, which is why those cells
                // appear.
                this.EnsureChildControls();

                //
                // output filter bar & table controls
                //
                this.RenderChildren(writer);

                //
                // jscript to count group rows
                //
                if (!string.IsNullOrEmpty(groupBy) && !suppressGroupCount)
                {
                    // The user agent is only traced here.
                    string userAgent = System.Web.HttpContext.Current.Request.UserAgent.ToLower();
                    if (trace) { dmp += "<li>User Agent=" + userAgent; }

                    // The client script appends "(n)" to each group header row with class ms-gb,
                    // counting the following rows up to the next header.
                    string scr = "<script type='text/javascript'>\r\n" +
                    "                    //var aeIE8 = (navigator.userAgent.toLowerCase().indexOf('msie 8') > -1 || navigator.userAgent.toLowerCase().indexOf('msie 7') > -1);\r\n" +
                    "                    var rows = document.getElementsByTagName('TR');\r\n" +
                    "                    for (var i = 0; i < rows.length; i++) {\r\n" +
                    "                        if (rows[i].className == 'ms-gb')\r\n" +
                    "                        {\r\n" +
                    "                            if (rows[i].nextElementSibling)\r\n" +
                    "                            {\r\n" +
                    "            \t                var count = 0;\r\n" +
                    "\t                            var el = rows[i].nextElementSibling;\r\n" +
                    "\t                            while (el) {\r\n" +
                    "\t                                if (el.className != 'ms-gb')\r\n" +
                    "\t                                    count++;\r\n" +
                    "\t                                else\r\n" +
                    "\t                                    break;\r\n" +
                    "\t                                el = el.nextElementSibling;\r\n" +
                    "\t                                }\r\n" +
                    "                            }\r\n" +
                    "                            else\r\n" +
                    "                            {\r\n" +
                    "            \t                var count = 0;\r\n" +
                    "\t                            var el = rows[i].nextSibling;\r\n" +
                    "\t                            while (el) {\r\n" +
                    "\t                                if (el.className != 'ms-gb')\r\n" +
                    "\t                                    count++;\r\n" +
                    "\t                                else\r\n" +
                    "\t                                    break;\r\n" +
                    "\t                                el = el.nextSibling;\r\n" +
                    "\t                                }\r\n" +
                    "                            }\r\n" +
                    "                            rows[i].children[0].innerHTML += ' <span dir=ltr>(' + count + ')</span>';\r\n" +
                    "                        }\r\n" +
                    "                    }\r\n" +
                    "                    </script>";

                    // Registered under one fixed key, so several instances add the script only
                    // once.
                    this.Page.ClientScript.RegisterStartupScript(typeof(string), "AECFgroupCount", scr);
                }

                // ** reload with cache buster
                if (!string.IsNullOrEmpty(refreshButton))
                {
                    // refreshAECFpage adds AErefresh=1 once, so the reload URL differs from the
                    // cached one.
                    lit += "<script type='text/javascript'>";
                    lit += "function refreshAECFpage() {\n";
                    lit += "  u = location.href;";
                    lit += "  if (u.indexOf('AErefresh=1') <= 0) {\n";
                    lit += "    if (u.indexOf('?') > 0) {\n";
                    lit += "      u += '&AErefresh=1';\n";
                    lit += "    }\n";
                    lit += "    else {\n";
                    lit += "      u += '?AErefresh=1';\n";
                    lit += "    }\n";
                    lit += "  }\n";
                    lit += "  location.href = u;\n";
                    lit += "}\n";
                    lit += "</script>";
                }

                //
                // collapse groups on startup
                //
                if (!string.IsNullOrEmpty(groupBy) && !this.Page.IsPostBack && _CollapseGroups)
                {
                    // The collapse script runs only on a first load with grouping and
                    // CollapseGroups set.
                    string cG = "";
                    if (SPVersion >= 14)
                    {
                        // From version 14 on, expanded group rows (isexp true) have their
                        // expand/collapse link clicked.
                        cG = "<script type='text/javascript'>\r\n" +
                        "                        var rows = document.getElementsByTagName('tr');\r\n" +
                        "                        var numRows = rows.length;\r\n" +
                        "                        for (var i = 0; i < numRows; ++i)\r\n" +
                        "                        {\r\n" +
                        "                            if (rows[i].getAttribute('isexp') != null && rows[i].getAttribute('isexp').toLowerCase() == 'true')\r\n" +
                        "                            {\r\n" +
                        "                                  var tag = rows[i].firstChild.firstChild;\r\n" +
                        "                                  if (tag != null && tag.tagName.toLowerCase() == 'a')\r\n" +
                        "                                  {\r\n" +
                        "                                      if (tag.title.substring(0,15).toLowerCase() == 'expand/collapse')\r\n" +
                        "                                      {\r\n" +
                        "                                            tag.fireEvent('onclick');\r\n" +
                        "                                      }\r\n" +
                        "                                  }\r\n" +
                        "                            }\r\n" +
                        "                        }\r\n" +
                        "                        </script>";
                    }
                    else
                    {
                        // Older versions click every link titled expand/collapse.
                        cG = "<script type='text/javascript'>\r\n" +
                        "                        var aeRows = document.getElementsByTagName('a');\r\n" +
                        "                        var numRows = aeRows.length;\r\n" +
                        "                        for (var i=0; i<numRows; ++i) {\r\n" +
                        "                          if (aeRows[i].title.toLowerCase() == 'expand/collapse') aeRows[i].fireEvent('onclick');\r\n" +
                        "                        }</script>";
                    }
                    // Registered once per page under a fixed key.
                    this.Page.ClientScript.RegisterStartupScript(typeof(string), "collapseGroups", cG);
                }

                //
                // for popup dialogs
                //
                if (SPVersion > 14)
                {
                    // Versions above 14 load the dialog script on demand so showModalDialog exists
                    // when a link is clicked.
                    lit += "<script type=\"text/javascript\">\n";
                    lit += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
                    lit += "</script>\n";
                }

                if (SPVersion >= 14)
                {
                    //
                    // After closing new item dialog
                    //
                    string csDlg = "";
                    // AECFRefreshCallback reloads the page when a dialog returns OK with a
                    // non-zero value; inside a frame it reloads in any case.
                    csDlg += "<script type=\"text/javascript\">\n";
                    csDlg += "function AECFRefreshCallback(dialogResult, returnValue) {\n";
                    if ( trace)
                    {
                        csDlg += "alert(dialogResult + '|' + returnValue);";
                    }
                    // The path is script-string encoded because it is placed in a quoted string.
                    if (isSPFx)
                        csDlg += "  location.href = '" + System.Web.HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Request.Url.PathAndQuery) + "';\n";
                    csDlg += "  if (dialogResult == 1 && returnValue != 0) location.href = '" + System.Web.HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Request.Url.PathAndQuery) + "';\n";
                    csDlg += "};\n";
                    csDlg += "</script>\n";
                    writer.Write(csDlg);

                    //
                    // start new item based on user-selected content type
                    //
                    csDlg = "<script type=\"text/javascript\">\n";
                    // AENewItemSelect opens the new form for the content type chosen in the
                    // picker.
                    csDlg += "function AENewItemSelect() {\n";
                    csDlg += "  var val = document.getElementById('AECFnewItemCombo').value;\n";
                    csDlg += "  var options = {\n";
                    csDlg += "    title: 'New Post',\n";
                    csDlg += "    dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)},\n";
                    // newItemURL still holds the real form URL here, because the content-type path
                    // never set it to "#".
                    csDlg += "    url: '" + newItemURL + "?ContentTypeId=' + val };\n";
                    csDlg += "  SP.UI.ModalDialog.showModalDialog(options);\n";
                    csDlg += "}\n";
                    csDlg += "</script>\n";
                    writer.Write(csDlg);

                    //
                    // popup dialog for maps
                    //
                    csDlg = "<script type='text/javascript'>";
                    // openAEDetailsDialog shows HTML (the maps) in a dialog of the given height;
                    // [Details] becomes the details caption.
                    csDlg += "function openAEDetailsDialog(s,height) {\r\n" +
                            "                            var htmlElement = document.createElement('p');\r\n" +
                            "                            var div = document.createElement('div');\r\n" +
                            "                            div.innerHTML = s;\r\n" +
                            "                            div.style.padding = '10px';\r\n" +
                            "                            div.className = 'AEPopup';\r\n" +
                            "                            htmlElement.appendChild(div);\r\n" +
                            "                            var options = SP.UI.$create_DialogOptions();\r\n" +
                            "                            options.title = '[Details]';\r\n" +
                            "                            options.html = htmlElement;\r\n" +
                            "                            options.height = height;\r\n" +
                            "                            SP.UI.ModalDialog.showModalDialog(options);\r\n" +
                            "                          }";
                    csDlg += "</script>";
                    // The placeholder is replaced by popupTitle, the details option.
                    writer.Write(csDlg.Replace("[Details]", popupTitle));

                    if (isSPFx)
                    {
                        // ifr names the parent page's iframe "AEIF_" plus the id; it is
                        // script-encoded before use.
                        string ifrId = System.Web.HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Request.QueryString["ifr"]);
                        // resize iframe, close currently opened modal dialog to avoid conflicts
                        csDlg = "<script type=\"text/javascript\">\n";
                        // On load the parent iframe is resized to this web part's height plus 30
                        // pixels.
                        csDlg += "window.onload=function() {window.parent.document.getElementById('AEIF_" + ifrId + "').height=document.getElementById('" + this.ClientID + "').scrollHeight + 30};\n";
                        // openItem and openModal first grow the iframe to 650 pixels so forms fit.
                        csDlg += "function openItem(url) {\n";
                        csDlg += "  window.parent.document.getElementById('AEIF_" + ifrId + "').height=650;\n";
                        csDlg += "  window.location.href = url;\n";
                        csDlg += "};\n";
                        // modal dialog to return to SPFx's AECFRefreshCallback function
                        csDlg += "function openModal(url) {\n";
                        csDlg += "  window.parent.document.getElementById('AEIF_" + ifrId + "').height=650;\n";
                        csDlg += "  var options = SP.UI.$create_DialogOptions();\n";
                        csDlg += "  options.title = 'Upload Picture';\n";
                        csDlg += "  options.url = url;\n";
                        csDlg += "  options.dialogReturnValueCallback = AECFRefreshCallback;\n";
                        csDlg += "  SP.UI.ModalDialog.showModalDialog(options);\n";
                        csDlg += "};\n";
                        csDlg += "</script>\n";
                        writer.Write(csDlg);
                    }
                }

            }


            //
            // output startup scripts
            //
            writer.Write(lit);

            //
            // footer
            //
            string foot = _FooterText;
            // The "footer" query parameter is HTML-encoded, while the FooterText property is
            // written as-is.
            if (System.Web.HttpContext.Current.Request.QueryString["footer"] != null)
            {
                foot = System.Web.HttpUtility.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString["footer"]);
            }
            if (!string.IsNullOrEmpty(foot)) writer.Write(foot);

            if (lic != "") writer.Write("<br>" + lic);

            //
            // control styles
            //
            if (!String.IsNullOrEmpty(rowCssStyle)) cssStyle = ".ms-listviewtable td {" + rowCssStyle + " !important}" + cssStyle;
            // Pager cells and the active page span get the pagerstyle and pageractive styles.
            if (!string.IsNullOrEmpty(pagerStyle)) cssStyle += " .AECFpager TD {" + pagerStyle + "}";
            if (!string.IsNullOrEmpty(pagerActiveStyle)) cssStyle += " .AECFpager TD SPAN {display:block;" + pagerActiveStyle + "}";
            // In dialog pages (IsDlg=1) the ribbon row is hidden.
            if (this.Page.Request.QueryString["IsDlg"] == "1") cssStyle += " #s4-ribbonrow {display:none}";
            if (!string.IsNullOrEmpty(bg))
            {
                // Image names ending .jpg, .gif or .png become a background-image; any other
                // banner value is a background value.
                string bgx = "background:" + bg;
                if (bg.EndsWith(".jpg") || bg.EndsWith(".gif") || bg.EndsWith(".png")) bgx = "background-image:url(" + bg + ")";
                cssStyle += " .AECFbanner {position:relative;height:100px;padding:10px;margin-bottom:9px;"+bgx+"}";
                cssStyle += " .AECFbannertext {position:absolute;left:20px;bottom:20px;font-size:30px;color:white;font-weight:500}";
            }

            //
            // output styles
            //
            if (!string.IsNullOrEmpty(cssStyle))
            {
                // All collected CSS is written in one style element after the content.
                writer.Write("<style>" + cssStyle + "</style>");
            }

            if (isTile && Licensed == 0)
                writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.torvatec.example/apps/page.asp?Q=5845' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2023 <a href='http://www.torvatec.example' target=_blank>TORVATEC ENGINEERING AG</a></div>");

            //
            // trace
            //
            if (trace)
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");
        }
        #endregion
    }
}
