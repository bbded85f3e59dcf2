/*
 * Looks up one SharePoint list item by its unique id and returns the login names of its role
 * assignment members, joined with "^". Main takes six command-line arguments, passes them to
 * getRole and writes the result to the console as Base64 of its UTF-8 bytes. getRole runs two
 * server round trips: one to find the item, then one in GetRoleAssignment to load its assignments
 * before GetRoleUserIdAssignment reads them. Any failure is logged and becomes an empty string.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using log4net;
using log4net.Config;
using Microsoft.SharePoint.Client;


namespace spsCShape
{
    public partial class SpsCShape {
        private static readonly ILog logger = LogManager.GetLogger(typeof(SpsCShape));

        /// <summary>
        /// Returns the joined login names, or "" on any exception, so callers cannot tell an error
        /// from an item without assignments.
        /// </summary>
        public static string getRole(string domain, string userName, string password , string url
            , string listGuid, string guid) {
            try {
                // can't use DefaultCredentials, as it will need a double hop 
                NetworkCredential myCredentials = new NetworkCredential(userName, password, domain);

                using (ClientContext ctx = new ClientContext(url)) {
                    ctx.Credentials = myCredentials;

                    Guid gListGuid = new Guid(listGuid);

                    // define the source list
                    List list = ctx.Web.Lists.GetById(gListGuid);

                    // Define CAML Query
                    CamlQuery cq = new CamlQuery();
                    // The id is XML-escaped before it goes into the CAML text, so characters such
                    // as < or ' cannot break the query markup.
                    cq.ViewXml = String.Format(@"<View><Query><Where><Eq><FieldRef Name='UniqueId'/><Value Type='Guid'>{0}</Value></Eq></Where></Query></View>", SecurityElement.Escape(guid));
                    ListItemCollection coll = list.GetItems(cq);
                    ctx.Load(coll);
                    ctx.ExecuteQuery();
                    // Only the first match is used; if nothing matches, this indexer throws and
                    // the catch returns "".
                    var item = coll[0];

                    string role = GetRoleAssignment(ctx, item);
                    logger.Debug("url: " + url + ", listGuid: " + listGuid + ", guid: " + guid + ", role: " + role);
                    return role;
                }
            }
            catch (Exception e)
            {
                // The password is left out of this log line.
                logger.Error(e + "\n   domain: " + domain + ", userName: " + userName + ", url: " + url + ", listGuid: " + listGuid + ", guid: " + guid);
                return "";
            }
        }

        /// <summary>
        /// Loads the item's role assignments with their members, then joins their login names as
        /// GetRoleUserIdAssignment does.
        /// </summary>
        public static string GetRoleAssignment(ClientContext ctx, ListItem item) {
            // Include loads each assignment's Member in the same round trip, which
            // GetRoleUserIdAssignment needs to read LoginName.
            ctx.Load(item.RoleAssignments, roles => roles.Include(role => role.Member));
            ctx.ExecuteQuery();
            return GetRoleUserIdAssignment(item);
        }

        /// <summary>
        /// Needs RoleAssignments and each Member already loaded on the context. For example,
        /// members "a" and "b" give "a^b", and no assignments give "".
        /// </summary>
        public static string GetRoleUserIdAssignment(ListItem item) {
            StringBuilder roleBuilder = new StringBuilder();
            bool firstIteration = true;
            foreach (RoleAssignment roleAssignment in item.RoleAssignments)
            {
                if (!firstIteration)
                {
                    roleBuilder.Append("^");
                }
                roleBuilder.Append(roleAssignment.Member.LoginName);
                firstIteration = false;
            }
            return roleBuilder.ToString();
        }


        /// <summary>
        /// Usage: spsCShape.exe [domain] [userName] [password] [url] [listGuid] [guid]
        /// </summary>
        private static void Main(string[] args) {
            // The log4net settings are read from log4net.xml in the executable's own folder, not
            // the working directory.
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\log4net.xml"));
            // Arguments beyond the sixth are ignored.
            if (args.Length >= 6) {
                string domain = args[0];
                string userName = args[1];
                string password = args[2];
                string url = args[3];
                string listGuid = args[4];
                string guid = args[5];

                string result = getRole(domain, userName, password, url, listGuid, guid);
                // An empty role string encodes to empty output.
                Console.Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(result)));
            }
            else {
                // The third argument, the password, is left out of this log line.
                logger.Error("missing parameters: " + string.Join(", ", args.Where((arg, i) => i != 2)) + "\n   Usage: spsCShape.exe [domain] [userName] [password] [url] [listGuid] [guid]");
                Console.Write(""); // don't return null, as this will cause GUI popup dialog
            }
        }
    }
}
