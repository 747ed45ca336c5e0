// Stand-in for SharePoint: SPGridView with its grouping, SPGridViewRow and CssRegistration.
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A GridView that, with AllowGrouping, puts an empty leading column before the fields and gives
    /// each data row whose GroupField value differs from the row before a group heading.
    /// </summary>
    public class SPGridView : GridView
    {
        private object lastGroupValue;

        public bool AllowGrouping { get; set; }
        public string GroupField { get; set; }
        public string GroupFieldDisplayName { get; set; }
        public bool DisplayGroupFieldName { get; set; }

        protected override ICollection CreateColumns(PagedDataSource dataSource, bool useDataSource)
        {
            ICollection columns = base.CreateColumns(dataSource, useDataSource);
            if (!AllowGrouping) return columns;
            ArrayList all = new ArrayList();
            all.Add(new BoundField());
            all.AddRange(columns);
            return all;
        }

        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            lastGroupValue = null;
            return base.CreateChildControls(dataSource, dataBinding);
        }

        protected override GridViewRow CreateRow(int rowIndex, int dataSourceIndex, DataControlRowType rowType, DataControlRowState rowState)
        {
            if (AllowGrouping && rowType == DataControlRowType.DataRow)
                return new SPGridViewRow(rowIndex, dataSourceIndex, rowType, rowState);
            return base.CreateRow(rowIndex, dataSourceIndex, rowType, rowState);
        }

        protected override void OnRowCreated(GridViewRowEventArgs e)
        {
            SPGridViewRow row = e.Row as SPGridViewRow;
            if (row != null && row.DataItem != null && !string.IsNullOrEmpty(GroupField))
            {
                object value = DataBinder.GetPropertyValue(row.DataItem, GroupField);
                if (!object.Equals(value, lastGroupValue))
                    row.HeaderText = GroupField + " : " + value;
                lastGroupValue = value;
            }
            base.OnRowCreated(e);
        }
    }

    /// <summary>A data row that, with HeaderText, renders a group heading row before itself.</summary>
    public class SPGridViewRow : GridViewRow
    {
        public SPGridViewRow(int rowIndex, int dataItemIndex, DataControlRowType rowType, DataControlRowState rowState)
            : base(rowIndex, dataItemIndex, rowType, rowState)
        {
        }

        public string HeaderText { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            if (HeaderText != null)
                writer.Write("<tr class=\"ms-gb\" isexp=\"true\"><td colspan=\"" + Cells.Count + "\"><a title=\"Expand/Collapse\" href=\"javascript:void(0)\"></a>" + HeaderText + "</td></tr>");
            base.Render(writer);
        }
    }

    public static class CssRegistration
    {
        /// <summary>Adds the stylesheet's link to the page head.</summary>
        public static void Register(string url)
        {
            // This stub adds the link straight into the page head, and does nothing when the
            // handler is not a Page or has no head control. SharePoint's CssRegistration instead
            // records the URL for the page's CssLink control to render.
            Page page = HttpContext.Current.Handler as Page;
            if (page != null && page.Header != null)
                page.Header.Controls.Add(new LiteralControl("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\"/>"));
        }
    }
}
