// Stand-in for Microsoft's SharePoint client library (CSOM), with only the members that src/ calls.
// The site is not a server but an XML file whose path is the url; credentials are kept, not checked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Item collections are filled on ExecuteQuery from the XML file at the url, and only a single
    /// Eq in the CAML query is honoured; real CSOM sends queued requests to a SharePoint server and
    /// supports full CAML.
    /// </summary>
    public class ClientContext : IDisposable {
        private readonly string url;
        private readonly List<ListItemCollection> pending = new List<ListItemCollection>();

        public ClientContext(string url) {
            this.url = url;
        }

        public ICredentials Credentials { get; set; }
        public Web Web { get; } = new Web();

        /// <summary>
        /// Unlike CSOM, only item collections are queued, and the retrieval expressions are
        /// ignored.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) {
            if (clientObject is ListItemCollection coll) {
                pending.Add(coll);
            }
        }

        public void ExecuteQuery() {
            XElement site = XElement.Load(url);
            foreach (ListItemCollection coll in pending) {
                XElement eq = XElement.Parse(coll.Query.ViewXml).Descendants("Eq").Single();
                string field = (string)eq.Element("FieldRef").Attribute("Name"), value = eq.Element("Value").Value;
                XElement list = site.Elements("List").Single(l => new Guid((string)l.Attribute("Id")) == coll.ListId);
                coll.AddRange(list.Elements("Item").Where(i => (string)i.Attribute(field) == value)
                    .Select(i => new ListItem { RoleAssignments = new RoleAssignmentCollection(i.Elements("RoleAssignment")
                        .Select(r => new RoleAssignment { Member = new Principal { LoginName = (string)r.Attribute("LoginName") } })) }));
            }
            pending.Clear();
        }

        public void Dispose() {
        }
    }

    public class Web {
        public ListCollection Lists { get; } = new ListCollection();
    }

    public class ListCollection {
        public List GetById(Guid id) {
            return new List { Id = id };
        }
    }

    public class List {
        public Guid Id { get; set; }

        public ListItemCollection GetItems(CamlQuery query) {
            return new ListItemCollection { ListId = Id, Query = query };
        }
    }

    public class CamlQuery {
        public string ViewXml { get; set; }
    }

    public class ListItemCollection : List<ListItem> {
        public Guid ListId { get; set; }
        public CamlQuery Query { get; set; }
    }

    public class ListItem {
        public RoleAssignmentCollection RoleAssignments { get; set; }
    }

    public class RoleAssignmentCollection : List<RoleAssignment> {
        public RoleAssignmentCollection(IEnumerable<RoleAssignment> assignments) : base(assignments) {
        }
    }

    public class RoleAssignment {
        public Principal Member { get; set; }
    }

    public class Principal {
        public string LoginName { get; set; }
    }

    public static class ClientObjectQueryableExtension {
        public static IEnumerable<T> Include<T>(this IEnumerable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) {
            return clientObjects;
        }
    }
}
