// Stand-in for SharePoint: the farm, whose build version comes from the data file's <site buildVersion>.
using System;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local { get { return new SPFarm(); } }

        public Version BuildVersion
        {
            get { return new Version((string)SPContext.Current.Site.Data.Attribute("buildVersion") ?? "15.0.0.0"); }
        }
    }
}
