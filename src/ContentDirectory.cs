using ManagedUPnP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SyncXBMC
{
    class ContentDirectory
    {
        private const string UPNP = "upnp://";

        public class File
        {
            public string m_Path;
            public string m_URL;
            public string m_Type;
        }

        public class Folder
        {
            public string m_Path;
            public string m_URL;
            public File[] m_Files;
            public Folder[] m_Folders;

            /// <summary>
            /// Returns this folder's own files first, then each subfolder's files depth-first when
            /// recursive; null arrays count as empty.
            /// </summary>
            public File[] GetFiles(bool a_bRecursive)
            {
                List<File> Files = new List<File>();
                if (m_Files != null && m_Files.Length > 0)
                    Files.AddRange(m_Files);

                if (a_bRecursive && m_Folders != null && m_Folders.Length > 0)
                {
                    foreach (Folder folder in m_Folders)
                    {
                        Files.AddRange(folder.GetFiles(true));
                    }
                }

                return Files.ToArray();
            }

            /// <summary>
            /// Searches descendants only, never this folder itself, and returns null when no path
            /// matches.
            /// </summary>
            public Folder FindFolder(string a_Path)
            {
                // A folder that was never browsed has no subfolders to search.
                if (m_Folders == null)
                    return null;

                foreach (Folder folder in m_Folders)
                {
                    if (a_Path.Equals(folder.m_Path))
                        return folder;

                    // Child paths are built as parent path plus "/" plus title, so the "/" keeps
                    // a sibling whose path is a text prefix of another out of the search.
                    if (a_Path.StartsWith(folder.m_Path + "/"))
                        return folder.FindFolder(a_Path);
                }

                return null;
            }
        }

        public Service Service { get; set; }
        public string UDN { get; set; }
        public string[] IgnoreFilter { get; set; }

        /// <summary>
        /// Takes the first discovered service whose device friendly name equals a_Name exactly; on
        /// no match it returns false and leaves Service and UDN as they were.
        /// </summary>
        public bool ConnectToDevice(string a_Name)
        {
            var services = Discovery.FindServices("urn:schemas-upnp-org:service:ContentDirectory:1");
            foreach (var service in services)
            {
                var device = service.Device;
                if (device.FriendlyName == a_Name)
                {
                    Service = service;
                    // Dropping the "uuid:" prefix makes UDN the device part of the URLs built and
                    // checked in GetFiles.
                    UDN = Service.Device.UniqueDeviceName.Replace("uuid:", "");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null or empty filter list ignores nothing; patterns are unanchored and
        /// case-insensitive.
        /// </summary>
        private bool IsIgnored(string a_sLabel)
        {
            if (IgnoreFilter != null && IgnoreFilter.Length > 0)
            {
                foreach (var filter in IgnoreFilter)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(a_sLabel, filter, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        return true;
                }
            }

            return false;
        }

        private XmlDocument Browse(string a_ObjectID)
        {
            // Tries at most six times (Attempt 0 to 5) with a five-second pause between tries;
            // exceptions from the action or from XML parsing are swallowed, and null is returned
            // after the last failure.
            for (int Attempt = 0; ; Attempt++)
            {
                try
                {
                    // res[0] is taken as the DIDL-Lite XML string listing the object's direct
                    // children.
                    object[] res = Service.InvokeAction("Browse", new object[] { a_ObjectID, "BrowseDirectChildren", 0, 0, 0, "" });

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml((string)res[0]);
                    return doc;
                }
                catch (Exception) { }

                if (Attempt > 4)
                    break;

                System.Threading.Thread.Sleep(5000);
            }

            return null;
        }

        /// <summary>
        /// With no a_Folder a new root is created from a_URL and a_Path; otherwise the given folder
        /// is filled in place. An empty URL browses object "0".
        /// </summary>
        public Folder GetFiles(string a_URL, string a_Path, string a_Filter, bool a_bRecursive = false, Folder a_Folder = null)
        {
            if (a_Folder == null)
            {
                a_Folder = new Folder();
                a_Folder.m_URL = a_URL;
                a_Folder.m_Path = a_Path;
            }

            // The filter is split at the first slash: the part before it applies to this level,
            // the part after it is handed to the children, which split it the same way. For example
            // "Movies/.*" matches top entries against "Movies" and children against ".*"; with no
            // slash, children get an empty filter and everything passes.
            int iSlash = a_Filter.IndexOf('/');
            string sLevelFilter = iSlash >= 0 ? a_Filter.Substring(0, iSlash) : a_Filter;
            string sChildFilter = iSlash >= 0 ? a_Filter.Substring(iSlash + 1) : "";

            string sObjectID = "0";
            if (!string.IsNullOrEmpty(a_URL))
            {
                if (!a_URL.StartsWith(UPNP))
                    throw new Exception("URL is invalid: " + a_URL);

                int iLast = a_URL.LastIndexOf('/');
                if (iLast < 0)
                    throw new Exception("URL is missing slash:" + a_URL);

                string sDevice = a_URL.Substring(UPNP.Length, iLast - UPNP.Length);
                if (sDevice != UDN)
                    throw new Exception("URL has incorrect device ID: " + a_URL);

                sObjectID = a_URL.Substring(iLast + 1);
            }

            XmlDocument doc = Browse(sObjectID);
            // After a failed browse the folder keeps its earlier arrays, which are null for a new
            // folder.
            if (doc == null)
                return a_Folder;

            List<File> Files = new List<File>();
            List<Folder> Folders = new List<Folder>();
            XmlElement root = doc["DIDL-Lite"];
            foreach (XmlElement element in root)
            {
                if (element.Name == "container")
                {
                    string id = element.Attributes["id"].Value;
                    string url = UPNP + UDN + "/" + id;

                    string title = element["dc:title"].InnerText;
                    // Replacing slashes keeps a title from adding path levels that FindFolder
                    // would treat as separate folders.
                    title = title.Replace('/', '_');

                    // An empty level filter accepts every title, but titles matched by
                    // IgnoreFilter are dropped either way.
                    if ((string.IsNullOrEmpty(sLevelFilter) || System.Text.RegularExpressions.Regex.IsMatch(title, sLevelFilter, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) &&
                        !IsIgnored(title))
                    {
                        Folders.Add(new Folder() { m_Path = a_Path + "/" + title, m_URL = url });
                    }
                }
                else if (element.Name == "item")
                {
                    string id = element.Attributes["id"].Value;
                    string url = UPNP + UDN + "/" + id;

                    string title = element["dc:title"].InnerText;
                    title = title.Replace('/', '_');

                    if ((string.IsNullOrEmpty(sLevelFilter) || System.Text.RegularExpressions.Regex.IsMatch(title, sLevelFilter, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) &&
                        !IsIgnored(title))
                    {
                        Files.Add(new File() { m_Path = a_Path + "/" + title, m_URL = url, m_Type = element["upnp:class"].InnerText });
                    }
                }
            }

            // Each call replaces the folder's arrays rather than appending to them.
            a_Folder.m_Files = Files.ToArray();
            a_Folder.m_Folders = Folders.ToArray();
            if (a_bRecursive && a_Folder.m_Folders != null && a_Folder.m_Folders.Length > 0)
            {
                foreach (Folder child in a_Folder.m_Folders)
                {
                    // Passing the child as a_Folder fills the existing tree node, and the child
                    // receives only the remaining part of the filter.
                    GetFiles(child.m_URL, child.m_Path, sChildFilter, true, child);
                }
            }

            return a_Folder;
        }
    }
}
