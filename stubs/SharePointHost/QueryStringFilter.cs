// Stand-in for SharePoint's Query String (URL) Filter web part: offers the value(s) of one URL
// parameter as IFilterValues (named by the consumer parameter it is set to, "Filter Value {n}") or,
// with no consumer parameter, as IWebPartField, and connects itself to its consumer web part before
// PreRender, as SharePoint's web part manager would. It renders nothing.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace SharePointHost
{
    public class QueryStringFilter : Control, IFilterValues, IWebPartField
    {
        /// <summary>The URL parameter whose value(s) this filter offers.</summary>
        public string QueryStringParameterName { get; set; }

        /// <summary>The consumer parameter, such as "Filter Value {2}"; empty: a field connection instead.</summary>
        public string ConsumerParameterName { get; set; }

        /// <summary>The ID of the consumer web part.</summary>
        public string ConsumerID { get; set; }

        public string ParameterName { get { return ConsumerParameterName; } }

        public ReadOnlyCollection<string> ParameterValues
        {
            get
            {
                string[] values = Page.Request.QueryString.GetValues(QueryStringParameterName);
                return values == null ? null : new ReadOnlyCollection<string>(values);
            }
        }

        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters)
        {
            if (!parameters.Any(p => p.Name == ConsumerParameterName))
                throw new InvalidOperationException("The consumer offers no parameter " + ConsumerParameterName);
        }

        public PropertyDescriptor Schema { get { return null; } }

        public void GetFieldValue(FieldCallback callback)
        {
            callback(Page.Request.QueryString[QueryStringParameterName]);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Control consumer = NamingContainer.FindControl(ConsumerID);
            if (!string.IsNullOrEmpty(ConsumerParameterName))
                consumer.GetType().GetMethod("SetConsumerFilterConnection").Invoke(consumer, new object[] { this });
            else
                consumer.GetType().GetMethod("SetConnectionInterface").Invoke(consumer, new object[] { this });
        }
    }
}
