/*
 * Rewrites the group header text of a grouped SPGridView as each data row is created. The row's
 * value for the group field is read, any text up to the first ";#" is removed, and the result is
 * HTML-encoded into the row's HeaderText, optionally after the group field's label.
 */
using System;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace AEClassifiedsWebpart
{
    public class MySPGridView : SPGridView
    {
        protected override void OnRowCreated(GridViewRowEventArgs args)
        {
            base.OnRowCreated(args);
            // Only data rows with grouping enabled and a non-null group value are changed; other
            // rows keep the base class output.
            if (args.Row.RowType == DataControlRowType.DataRow)
            {
                if (!base.AllowGrouping)
                    return;

                {
                    object GroupByObj = DataBinder.GetPropertyValue(args.Row.DataItem, base.GroupField);
                    string strGroupByValue = string.Empty;
                    if (GroupByObj == null)
                        return;

                    SPGridViewRow Row = args.Row as SPGridViewRow;
                    if (Row == null)
                        return;

                    // Rows whose HeaderText is null are left unchanged.
                    if (Row.HeaderText != null)
                    {
                        strGroupByValue = GroupByObj.ToString();
                        // For "3;#Sales" the marker sits at index 1, so Substring(3) gives
                        // "Sales"; a marker at index 0 is not stripped.
                        int intMultiLookupMarkup = strGroupByValue.IndexOf(";#");
                        if (intMultiLookupMarkup > 0)
                        {
                            strGroupByValue = strGroupByValue.Substring(intMultiLookupMarkup + 2);
                        }

                        if (this.DisplayGroupFieldName)
                        {
                            // GroupFieldDisplayName is preferred, with GroupField as the fallback
                            // label.
                            if (!String.IsNullOrEmpty(this.GroupFieldDisplayName))
                            {
                                Row.HeaderText = SPHttpUtility.HtmlEncode(this.GroupFieldDisplayName);
                            }
                            else
                            {
                                Row.HeaderText = SPHttpUtility.HtmlEncode(this.GroupField);
                            }

                            // For example, "Department : Sales", with both parts encoded.
                            Row.HeaderText = Row.HeaderText + " : " + SPHttpUtility.HtmlEncode(strGroupByValue);
                        }
                        else
                        {
                            Row.HeaderText = SPHttpUtility.HtmlEncode(strGroupByValue);
                        }
                    }
                }
            }
        }
    }
}
