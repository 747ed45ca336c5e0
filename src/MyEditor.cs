/*
 * Editor part for the classifieds web part that shows an about panel instead of property fields.
 * Since it edits no settings, syncing does nothing and applying only reports success.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace AEClassifiedsWebpart
{
    public class MyEditor : System.Web.UI.WebControls.WebParts.EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("ALTEVEL Classifieds Web Part");
            writer.Write("<br>&copy; 2023 <a href='http://www.vendor.example/sharepoint' title='Example Software Sharepoint Homepage'>EXAMPLE SOFTWARE</a>");
            writer.Write("<br><span style='color:gray'>Version 1.2.32</span>");
            writer.Write("&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5845' target=_blank>(Details..)</a>");
            
            // An empty license string adds no extra line.
            if (AEClassifieds.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + AEClassifieds.licenseInfo + "</font>");
            }
        }

        public override void SyncChanges()
        {
        }

        /// <summary>
        /// Returning true reports a successful apply even though nothing is changed.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }

    }

}
