// Stand-in for SharePoint's WebPartPages.WebPartZone: the page's container of web parts. Mono's
// WebPart cannot render its own chrome (its Direction getter throws), so the zone writes each part's
// frame itself and calls the part's RenderContents; in tool pane mode (ToolPaneView=2) it also shows
// the part's editor parts.
using System;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace SharePointHost
{
    public class WebPartZone : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control c in Controls)
            {
                WebPart part = c as WebPart;
                if (part == null)
                {
                    c.RenderControl(writer);
                    continue;
                }
                writer.Write("<div id=\"" + part.ClientID + "\" class=\"" + part.CssClass + "\"><div class=\"ms-webpart-titleText\">" + HttpUtility.HtmlEncode(part.Title) + "</div>");
                RenderContents(part, writer);
                if (Page.Request.QueryString["ToolPaneView"] == "2")
                {
                    MethodInfo create = part.GetType().GetMethod("CreateEditorParts");
                    if (create != null)
                        foreach (EditorPart editor in (EditorPartCollection)create.Invoke(part, null))
                        {
                            writer.Write("<div class=\"ms-ToolPaneBody\" id=\"" + editor.ID + "\">");
                            RenderContents(editor, writer);
                            writer.Write("</div>");
                        }
                }
                writer.Write("</div>");
            }
        }

        private static void RenderContents(Control part, HtmlTextWriter writer)
        {
            part.GetType().GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(HtmlTextWriter) }, null).Invoke(part, new object[] { writer });
        }
    }
}
