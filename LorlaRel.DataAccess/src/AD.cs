using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;
using System.Collections;

namespace LorlaRel.DataAccess
{
    /// <summary>
    /// Static methods for interfacing with Active Directory and Exchange AD attributes
    /// </summary>
    public static class AD
    {
        /// <summary>
        /// Gets a list of AD mailbox users given a display name filter
        /// </summary>
        /// <param name="filter">The display name prefix to search for</param>
        /// <returns>An arraylist of key value pairs with mailbox name/email</returns>
        public static ArrayList GetAdUsers(string filter)
        {
            // Connect to the root AD object
            DirectoryEntry root = new DirectoryEntry("LDAP://RootDSE");
            // The search starts at the default naming context taken from RootDSE, so it covers the
            // domain the process is bound to.
            DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + root.Properties["defaultNamingContext"][0]);

            Common.Diagnostics.Trace("GetAdUsers", "Connected to the root AD object");

            // Perform a search for mailbox-endowed users
            string searchString = "(&(objectclass=user)(objectcategory=Person)(displayName=" + EscapeLdapFilterValue(filter) + "*))";
            DirectorySearcher searcher = new DirectorySearcher(rootEntry, searchString,
                new string[] { "displayName", "mail" }, SearchScope.Subtree);

            Common.Diagnostics.Trace("GetAdUsers", "Search submitted: " + searchString);

            SearchResultCollection objectsFound = searcher.FindAll();

            // Log the result
            if (objectsFound != null)
            {
                LorlaRel.Common.Diagnostics.Trace("GetAdMailboxObjects", "Returned " + objectsFound.Count + "mailbox objects");
            }
            else
            {
                LorlaRel.Common.Diagnostics.Trace("GetAdMailboxObjects", "Returned null result set");
            }

            // Create the return value
            ArrayList returnValue = new ArrayList();
            PropertyCollection properties;

            // Incorporate the result into the arraylist
            for (int i = 0; i < objectsFound.Count; i++)
            {
                properties = objectsFound[i].GetDirectoryEntry().Properties;

                // Users without a mail or display name are skipped. The key is the mail address,
                // so a mail address can appear more than once.
                if (properties["mail"].Value != null && properties["displayName"].Value != null)
                {
                    returnValue.Add(new KeyValuePair<string, string>(
                        properties["mail"].Value.ToString(),
                        properties["displayName"].Value.ToString()
                        ));
                }

            }

            return returnValue;
        }

        /// <summary>
        /// Escapes the characters with special meaning in an LDAP filter value
        /// </summary>
        /// <param name="value">The value to escape</param>
        /// <returns>The escaped value</returns>
        private static string EscapeLdapFilterValue(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                // Per RFC 4515, the characters \, *, (, ) and NUL are replaced with a backslash
                // and two hex digits, for example a*b becomes a\2ab.
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }

            return escaped.ToString();
        }
    }
}
