// Stand-in for the ADODB interop assembly over Exchange's OLE DB provider (msdaipp.dso), which cannot
// run here; it holds only the members LorlaRel calls. A public folder URL is a file: URL of a
// directory: each subdirectory is a folder, each file an item, a name starting with "." is hidden and
// an item's dates are its file's last write time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ADODB
{
    public class Connection
    {
        public string Provider;
        bool open;

        public void Open(string connectionString, string userId, string password, int options)
        {
            Folder(connectionString);
            open = true;
        }

        public void Close()
        {
            open = false;
        }

        /// <summary>
        /// Runs a query of the form SELECT "field", ... FROM SCOPE('SHALLOW TRAVERSAL OF "url"')
        /// [WHERE "field" = True|False [and ...]] [ORDER BY "field" [ASC|DESC]].
        /// </summary>
        public Recordset Execute(string commandText, out object recordsAffected, int options)
        {
            if (!open)
            {
                throw new COMException("The connection is closed");
            }
            string select = commandText.Substring(0, commandText.IndexOf(" FROM "));
            IEnumerable<FileSystemInfo> entries = Folder(Regex.Match(commandText, "SHALLOW TRAVERSAL OF \"(.*)\"'\\)").Groups[1].Value).GetFileSystemInfos();
            foreach (Match condition in Regex.Matches(commandText, "\"([^\"]+)\" = (True|False)"))
            {
                entries = entries.Where(entry => (bool)Value(entry, condition.Groups[1].Value) == bool.Parse(condition.Groups[2].Value)).ToList();
            }
            Match order = Regex.Match(commandText, "ORDER BY \"([^\"]+)\"( DESC)?");
            if (order.Success)
            {
                entries = entries.OrderBy(entry => Value(entry, order.Groups[1].Value)).ToList();
                if (order.Groups[2].Success)
                {
                    entries = entries.Reverse();
                }
            }
            List<Dictionary<string, Field>> rows = entries.Select(entry => Regex.Matches(select, "\"([^\"]+)\"").Cast<Match>()
                .ToDictionary(field => field.Groups[1].Value, field => new Field { Value = Value(entry, field.Groups[1].Value) })).ToList();
            recordsAffected = rows.Count;
            return new Recordset { rows = rows };
        }

        static DirectoryInfo Folder(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.IsFile || !Directory.Exists(uri.LocalPath))
            {
                throw new COMException("No public folder at " + url);
            }
            return new DirectoryInfo(uri.LocalPath);
        }

        static object Value(FileSystemInfo entry, string field)
        {
            switch (field)
            {
                case "DAV:href": return new Uri(entry.FullName).AbsoluteUri;
                case "DAV:displayname": return entry.Name;
                case "DAV:isfolder": return entry is DirectoryInfo;
                case "DAV:ishidden": return entry.Name.StartsWith(".");
                case "DAV:visiblecount":
                    DirectoryInfo folder = entry as DirectoryInfo;
                    return folder == null ? 0 : folder.GetFiles().Count(file => !file.Name.StartsWith("."));
                case "urn:schemas:httpmail:date":
                case "urn:schemas:mailheader:date":
                case "urn:schemas:httpmail:datereceived": return entry.LastWriteTime;
                default: throw new COMException("Unknown field " + field);
            }
        }
    }

    public class ConnectionClass : Connection
    {
    }

    public class Recordset
    {
        internal List<Dictionary<string, Field>> rows;
        int position;

        public bool EOF { get { return position >= rows.Count; } }

        public Dictionary<string, Field> Fields { get { return rows[position]; } }

        public void MoveNext()
        {
            position++;
        }

        public void Close()
        {
            rows = null;
        }
    }

    public class Field
    {
        public object Value;
    }
}
