// Stand-in for the ManagedUPnP library: no UPnP media server runs here, so local folders stand in
// for them. UPNP_DEVICES names a folder; each subfolder is one media server offering a
// ContentDirectory whose Browse lists that subfolder's entries as DIDL-Lite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ManagedUPnP
{
    public static class Discovery
    {
        private const string CONTENT_DIRECTORY = "urn:schemas-upnp-org:service:ContentDirectory:1";

        public static IEnumerable<Service> FindServices(string a_ServiceType)
        {
            List<Service> services = new List<Service>();
            string root = Environment.GetEnvironmentVariable("UPNP_DEVICES");
            if (a_ServiceType != CONTENT_DIRECTORY || string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return services;

            string[] dirs = Directory.GetDirectories(root);
            Array.Sort(dirs, StringComparer.Ordinal);
            foreach (var dir in dirs)
            {
                services.Add(new Service(new Device(dir)));
            }

            return services;
        }
    }

    public class Device
    {
        internal Device(string a_Folder)
        {
            Folder = a_Folder;
            FriendlyName = Path.GetFileName(a_Folder);

            // The same name gives the same id on every run.
            using (MD5 md5 = MD5.Create())
            {
                UniqueDeviceName = "uuid:" + new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(FriendlyName)));
            }
        }

        internal string Folder { get; private set; }
        public string FriendlyName { get; private set; }
        public string UniqueDeviceName { get; private set; }
    }

    public class Service
    {
        private const string DIDL = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        private const string DC = "http://purl.org/dc/elements/1.1/";
        private const string UPNP = "urn:schemas-upnp-org:metadata-1-0/upnp/";

        internal Service(Device a_Device)
        {
            Device = a_Device;
        }

        public Device Device { get; private set; }

        /// <summary>
        /// Answers Browse with BrowseDirectChildren: the DIDL-Lite result, NumberReturned,
        /// TotalMatches and UpdateID. Object "0" is the device's folder, and a child's id is its
        /// parent's id + "$" + the entry's name.
        /// </summary>
        public object[] InvokeAction(string a_Action, object[] a_InValues)
        {
            string objectId = (string)a_InValues[0];
            if (a_Action != "Browse" || (string)a_InValues[1] != "BrowseDirectChildren")
                throw new InvalidOperationException("Action not supported: " + a_Action);

            string folder = objectId == "0" || objectId.StartsWith("0$") ? Path.Combine(Device.Folder, objectId.Substring(1).Replace('$', '/').TrimStart('/')) : null;
            if (folder == null || !Directory.Exists(folder))
                throw new InvalidOperationException("No such object: " + objectId);

            List<string> entries = new List<string>(Directory.GetFileSystemEntries(folder));
            entries.Sort(StringComparer.Ordinal);

            StringBuilder result = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(result, new XmlWriterSettings() { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("DIDL-Lite", DIDL);
                writer.WriteAttributeString("xmlns", "dc", null, DC);
                writer.WriteAttributeString("xmlns", "upnp", null, UPNP);
                foreach (var entry in entries)
                {
                    bool isFolder = Directory.Exists(entry);
                    string name = Path.GetFileName(entry);
                    writer.WriteStartElement(isFolder ? "container" : "item", DIDL);
                    writer.WriteAttributeString("id", objectId + "$" + name);
                    writer.WriteAttributeString("parentID", objectId);
                    writer.WriteElementString("title", DC, isFolder ? name : Path.GetFileNameWithoutExtension(name));
                    writer.WriteElementString("class", UPNP, isFolder ? "object.container.storageFolder" : "object.item.videoItem");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            // The stub returns every entry in one answer and ignores the StartingIndex and
            // RequestedCount inputs, so NumberReturned always equals TotalMatches and UpdateID
            // stays 0. A ContentDirectory server that follows the UPnP standard may return fewer
            // entries per call than TotalMatches, and the caller then asks again from a later
            // index.
            return new object[] { result.ToString(), (uint)entries.Count, (uint)entries.Count, 0u };
        }
    }
}
