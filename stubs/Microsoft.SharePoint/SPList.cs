// Stand-in for SharePoint: lists, their fields, views, forms and items, read from the data file:
// <list title url id template> with <field name title type choices>, <view name filter sort>,
// <contenttype name id> and <item> elements whose attributes are the field values by internal name
// (a user field holds the login, Attachments the file names separated by ';').
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPBaseType { GenericList = 0, DocumentLibrary = 1 }
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, PictureLibrary = 109 }
    public enum PAGETYPE { PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

    public class SPList
    {
        internal XElement Element;
        internal SPWeb Web;

        internal SPList(SPWeb web, XElement element)
        {
            Web = web;
            Element = element;
        }

        internal string Title { get { return (string)Element.Attribute("title"); } }
        internal string Url { get { return (string)Element.Attribute("url") ?? "Lists/" + Title; } }
        public Guid ID { get { return new Guid((string)Element.Attribute("id") ?? Guid.Empty.ToString()); } }
        public SPListTemplateType BaseTemplate { get { return (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), (string)Element.Attribute("template") ?? "GenericList"); } }
        public SPBaseType BaseType { get { return BaseTemplate == SPListTemplateType.GenericList ? SPBaseType.GenericList : SPBaseType.DocumentLibrary; } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(Element.Elements("field").Select(f => SPField.Create(f)).ToList()); } }
        public SPViewCollection Views { get { return new SPViewCollection(this); } }
        public SPFormCollection Forms { get { return new SPFormCollection(Url); } }
        public bool ContentTypesEnabled { get { return Element.Elements("contenttype").Any(); } }
        public IEnumerable<SPContentType> ContentTypes { get { return Element.Elements("contenttype").Select(c => new SPContentType((string)c.Attribute("name"), (string)c.Attribute("id"))); } }

        /// <summary>Adding items is open to every signed-in user, closed to anonymous.</summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            // The permissions argument is ignored. Any signed-in user found in the data file has
            // every permission here, while SharePoint checks the given permissions against that
            // user's rights on the list.
            return Web.CurrentUser != null;
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = AllItems().FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        /// <summary>All items, or those of the query's view, filtered and sorted as the view says.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            List<SPListItem> items = AllItems().ToList();
            if (query.View != null)
            {
                DataTable table = new SPListItemCollection(this, items, true).GetDataTable() ?? new DataTable();
                // A view's filter and sort are DataView expressions (a row filter and a sort
                // string) over the item table, not CAML as in SharePoint. The table is built with
                // expanded user values, so a filter on a user column sees the long form.
                DataView dv = new DataView(table, query.View.Filter, query.View.Sort, DataViewRowState.CurrentRows);
                items = dv.Cast<DataRowView>().Select(r => items.First(i => i.ID == (int)r["ID"])).ToList();
            }
            return new SPListItemCollection(this, items, query.ExpandUserField);
        }

        private IEnumerable<SPListItem> AllItems()
        {
            return Element.Elements("item").Select(i => new SPListItem(this, i));
        }
    }

    public class SPFormCollection
    {
        private string listUrl;
        internal SPFormCollection(string listUrl) { this.listUrl = listUrl; }

        public SPForm this[PAGETYPE type]
        {
            get
            {
                string page = type == PAGETYPE.PAGE_NEWFORM ? "NewForm.aspx" : type == PAGETYPE.PAGE_EDITFORM ? "EditForm.aspx" : "DispForm.aspx";
                return new SPForm(listUrl + "/" + page);
            }
        }
    }

    public class SPForm
    {
        internal SPForm(string url) { Url = url; }
        public string Url { get; private set; }
    }

    public class SPContentType
    {
        internal SPContentType(string name, string id) { Name = name; Id = id; }
        /// <summary>
        /// Id is a plain string in this stub, while SharePoint's SPContentType.Id is an
        /// SPContentTypeId.
        /// </summary>
        public string Name { get; private set; }
        public string Id { get; private set; }
    }

    public class SPField
    {
        internal XElement Element;

        internal static SPField Create(XElement element)
        {
            string type = (string)element.Attribute("type");
            if (type == "Note") return new SPFieldMultiLineText() { Element = element };
            return type == "Choice" || type == "MultiChoice" ? new SPFieldMultiChoice() { Element = element } : new SPField() { Element = element };
        }

        public string InternalName { get { return (string)Element.Attribute("name"); } }
        public string Title { get { return (string)Element.Attribute("title") ?? InternalName; } }
        public string TypeAsString { get { return (string)Element.Attribute("type") ?? "Text"; } }
    }

    public class SPFieldMultiChoice : SPField
    {
        public StringCollection Choices
        {
            get
            {
                StringCollection choices = new StringCollection();
                choices.AddRange(((string)Element.Attribute("choices") ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                return choices;
            }
        }
    }

    public class SPFieldMultiLineText : SPField
    {
        public bool RichText { get { return (bool?)Element.Attribute("richtext") ?? false; } }
    }

    public class SPFieldCollection : IEnumerable
    {
        private List<SPField> fields;
        internal SPFieldCollection(List<SPField> fields) { this.fields = fields; }

        /// <summary>The field whose display name, else whose internal name, is the given name.</summary>
        public SPField GetField(string name)
        {
            SPField field = fields.FirstOrDefault(f => f.Title == name) ?? fields.FirstOrDefault(f => f.InternalName == name);
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }

        public IEnumerator GetEnumerator() { return fields.GetEnumerator(); }
    }

    public class SPView
    {
        internal SPView(XElement element) { Filter = (string)element.Attribute("filter") ?? ""; Sort = (string)element.Attribute("sort") ?? ""; }
        internal string Filter;
        internal string Sort;
    }

    public class SPViewCollection
    {
        private SPList list;
        internal SPViewCollection(SPList list) { this.list = list; }

        public SPView this[string name]
        {
            get
            {
                XElement view = list.Element.Elements("view").FirstOrDefault(v => (string)v.Attribute("name") == name);
                if (view == null) throw new ArgumentException("Value does not fall within the expected range.");
                return new SPView(view);
            }
        }
    }

    public class SPQuery
    {
        public SPQuery() { }
        public SPQuery(SPView view) { View = view; }
        internal SPView View;
        public bool ExpandUserField { get; set; }
    }

    public class SPListItem
    {
        private SPList list;
        private XElement element;

        internal SPListItem(SPList list, XElement element)
        {
            this.list = list;
            this.element = element;
        }

        public int ID { get { return (int)element.Attribute("ID"); } }

        /// <summary>A field's value by internal or display name; a user field as "id;#Name".</summary>
        public object this[string name]
        {
            get
            {
                SPField field = list.Fields.Cast<SPField>().FirstOrDefault(f => f.InternalName == name || f.Title == name);
                // A name that matches no field is read straight from the item element's attribute
                // as text, giving DBNull when that attribute is absent, while SharePoint throws
                // ArgumentException for an unknown field.
                return Value(field != null ? field.InternalName : name, field != null ? field.TypeAsString : "Text", false);
            }
        }

        public SPAttachmentCollection Attachments
        {
            get { return new SPAttachmentCollection(list.Web.Url + "/" + list.Url + "/Attachments/" + ID + "/", Raw("Attachments")); }
        }

        private string Raw(string name)
        {
            return (string)element.Attribute(name) ?? "";
        }

        internal object Value(string name, string type, bool expandUser)
        {
            string raw = Raw(name);
            if (name == "EncodedAbsUrl") return list.Web.Url + "/" + list.Url + "/" + Raw("FileLeafRef");
            if (name == "DocIcon") return Path.GetExtension(Raw("FileLeafRef")).TrimStart('.');
            if (type == "Attachments") return raw != "";
            SPUser user = (type == "User") ? list.Web.Site.FindUser(raw) : null;
            if (user != null)
            {
                if (!expandUser) return user.ID + ";#" + user.Name;
                return user.ID + ";#" + user.Name + ",#" + user.LoginName + ",#" + user.Email + ",#" + user.Email + ",#" + user.Name;
            }
            return raw == "" ? (object)DBNull.Value : Convert.ChangeType(raw, ColumnType(type), CultureInfo.InvariantCulture);
        }

        /// <summary>The type of a field's values: DateTime for dates, numbers for Number/Currency, int for ID, Boolean for Attachments.</summary>
        internal static Type ColumnType(string type)
        {
            switch (type)
            {
                case "Attachments": return typeof(bool);
                case "Counter": case "Integer": case "ModStat": return typeof(int);
                case "Number": case "Currency": return typeof(double);
                case "DateTime": return typeof(DateTime);
            }
            return typeof(string);
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private SPList list;
        private List<SPListItem> items;
        private bool expandUser;

        internal SPListItemCollection(SPList list, List<SPListItem> items, bool expandUser)
        {
            this.list = list;
            this.items = items;
            this.expandUser = expandUser;
        }

        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        /// <summary>One column per field, named by internal name and typed by the field; null when there is no item.</summary>
        public DataTable GetDataTable()
        {
            if (items.Count == 0) return null;
            DataTable table = new DataTable();
            List<SPField> fields = list.Fields.Cast<SPField>().ToList();
            foreach (SPField f in fields)
            {
                table.Columns.Add(f.InternalName, SPListItem.ColumnType(f.TypeAsString));
            }
            foreach (SPListItem item in items)
                table.Rows.Add(fields.Select(f => item.Value(f.InternalName, f.TypeAsString, expandUser)).ToArray());
            return table;
        }
    }

    public class SPAttachmentCollection : IEnumerable
    {
        private string[] names;
        internal SPAttachmentCollection(string prefix, string names)
        {
            UrlPrefix = prefix;
            this.names = names.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string UrlPrefix { get; private set; }
        public IEnumerator GetEnumerator() { return names.GetEnumerator(); }
    }
}
