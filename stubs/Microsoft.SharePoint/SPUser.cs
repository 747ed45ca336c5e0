// Stand-in for SharePoint: users and their groups, from the data file's <user login name email groups>.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPUser
    {
        private XElement element;
        internal SPUser(XElement element, int id) { this.element = element; ID = id; }

        internal int ID { get; private set; }
        public string Name { get { return (string)element.Attribute("name"); } }
        public string LoginName { get { return (string)element.Attribute("login"); } }
        public string Email { get { return (string)element.Attribute("email") ?? ""; } }
        public SPGroupCollection Groups { get { return new SPGroupCollection(((string)element.Attribute("groups") ?? "").Split(';')); } }
    }

    public class SPGroupCollection
    {
        private string[] names;
        internal SPGroupCollection(string[] names) { this.names = names; }

        /// <summary>Throws, as SharePoint does, when the user is not in that group.</summary>
        public SPGroup this[string name]
        {
            get
            {
                if (!names.Any(n => string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException("Group cannot be found.");
                return new SPGroup();
            }
        }
    }

    /// <summary>
    /// SharePoint's SPGroup exposes the group's name, ID and users, but this stub class has no
    /// members, so the indexer hands back an empty object.
    /// </summary>
    public class SPGroup
    {
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public enum SPBasePermissions
    {
        AddListItems = 2
    }
}
