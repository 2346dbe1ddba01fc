/*
 * A JSON-RPC 2.0 client for an XBMC host over HTTP. Each public call builds a request through
 * SendRequest, which posts it with retries and returns the raw response text. The caller parses
 * that text and throws when the response carries an "error" member. GetFiles builds a Folder tree
 * from directory listings, filtering each level with its own regex, and Folder can flatten or
 * search that tree. BaseURL must be set before the first request, because the HttpClient is
 * created from it on first use.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Json;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyncXBMC
{
    class XBMCRPC
    {
        /// <summary>
        /// One listed file: its path is built from the labels joined by '/', its URL is the host's
        /// file reference, and its type is the host's media type.
        /// </summary>
        public class File
        {
            public string m_Path, m_URL, m_Type;
        }

        /// <summary>
        /// One node of a directory tree built by GetFiles. Null arrays mean this level was never
        /// listed.
        /// </summary>
        public class Folder
        {            
            public string m_Path, m_URL;
            public File[] m_Files;
            public Folder[] m_Folders;

            /// <summary>
            /// Returns this folder's own files first, then, if recursive, each subfolder's files
            /// depth-first.
            /// </summary>
            public File[] GetFiles(bool a_bRecursive)
            {
                List<File> files = new List<File>();
                if (m_Files != null && m_Files.Length > 0)
                    files.AddRange(m_Files);

                if(a_bRecursive && m_Folders != null && m_Folders.Length > 0)
                {
                    foreach(var f in m_Folders)
                    {
                        files.AddRange(f.GetFiles(true));
                    }
                }

                return files.ToArray();
            }

            /// <summary>
            /// Descends into the child whose path plus '/' starts a_Path, and returns null if
            /// nothing matches at that level or its subfolders were never fetched.
            /// </summary>
            public Folder FindFolder(string a_Path)
            {
                if (m_Folders == null)
                    return null;

                foreach (var f in m_Folders)
                {
                    if (a_Path.Equals(f.m_Path))
                        return f;
                    else if (a_Path.StartsWith(f.m_Path + '/'))
                        return f.FindFolder(a_Path);
                }
                return null;
            }
        }

        public class Source
        {
            public string m_URL, m_Label;
        }

        /// <summary>
        /// Each SendRequest call uses the next id; retries of the same call reuse its id.
        /// </summary>
        private UInt32 m_nNextRequestID = 1;
        /// <summary>
        /// Up to 5 attempts, with a 5000 ms wait after each attempt that throws.
        /// </summary>
        private int m_nRetryTime = 5000, m_nRetryAttempts = 5;
        /// <summary>
        /// Created on the first request and reused for every later one.
        /// </summary>
        private HttpClient m_Client;
        public string BaseURL { get; set; }

        /// <summary>
        /// Lists a_Folder's URL (or a new folder built from a_URL and a_Path) and fills in its
        /// files and subfolders. a_Filter holds one regex per depth, separated by '/'. For example,
        /// "^TV$/.*" keeps only "TV" at this level, applies ".*" one level down, and applies no
        /// filter below that. A '/' inside a regex would split it as well.
        /// </summary>
        public Folder GetFiles(string a_URL, string a_Path, string a_Filter, bool a_bRecursive = false, Folder a_Folder = null)
        {
            if (a_Folder == null)
            {
                a_Folder = new Folder();
                a_Folder.m_URL = a_URL;
                a_Folder.m_Path = a_Path;
            }

            //parse the filter
            int sep = a_Filter.IndexOf('/');
            // An empty filter segment lets every entry at that level through.
            string filter = sep >= 0 ? a_Filter.Substring(0, sep) : a_Filter;
            string rec_filter = sep >= 0 ? a_Filter.Substring(sep + 1) : "";


            // The request uses the folder's own URL, which matches a_URL for a folder built here
            // or passed in by the recursion.
            JsonObject jResult = JsonValue.Parse(SendRequest("Files.GetDirectory", "directory", a_Folder.m_URL)) as JsonObject;
            if (jResult != null && jResult.ContainsKey("result") && jResult["result"].ContainsKey("files"))
            {
                List<File> files = new List<File>();
                List<Folder> folders = new List<Folder>();
                var jFileList = jResult["result"]["files"] as JsonArray;
                foreach (var f in jFileList)
                {
                    string url = (string)f["file"], filetype = (string)f["filetype"], label = (string)f["label"];

                    label = label.Replace('/', '_'); // '/' screws with our paths...

                    //only process if filter is good
                    if (string.IsNullOrEmpty(filter) || Regex.IsMatch(label, filter, RegexOptions.IgnoreCase))
                    {
                        // A directory that fails the filter is dropped together with everything
                        // beneath it.
                        if (filetype == "directory")
                        {
                            // Child paths are the parent path plus '/' and the label, so the paths
                            // stay consistent with FindFolder's prefix test.
                            folders.Add(new Folder() { m_Path = a_Path + '/' + label, m_URL = url });
                        }
                        else
                        {
                            files.Add(new File() { m_Path = a_Path + '/' + label, m_URL = url, m_Type = (string)f["type"] });
                        }
                    }
                }

                a_Folder.m_Files = files.ToArray();
                a_Folder.m_Folders = folders.ToArray();
            }
            else if (jResult != null && jResult.ContainsKey("error"))
            {
                // An error response throws. A response with neither files nor an error leaves the
                // arrays null, and recursion stops.
                throw new Exception("GetFiles failed: " + jResult["error"]["message"] + ", path: " + a_Path + ", url: " + a_URL);
            }

            if (a_bRecursive && a_Folder.m_Folders != null && a_Folder.m_Folders.Length > 0)
            {
                foreach (var f in a_Folder.m_Folders)
                {
                    // Each subfolder costs one more request and gets the remaining filter
                    // segments.
                    GetFiles(f.m_URL, f.m_Path, rec_filter, true, f);
                }
            }

            return a_Folder;
        }

        /// <summary>
        /// Returns the host's configured sources for a media type as URL and label pairs.
        /// </summary>
        public Source[] GetSources(string a_Media = "video")
        {
            List<Source> ret = new List<Source>();
            JsonObject jResult = JsonValue.Parse(SendRequest("Files.GetSources", "media", a_Media)) as JsonObject;
            if (jResult != null && jResult.ContainsKey("result"))
            {
                var jSources = jResult["result"]["sources"] as JsonArray;
                foreach (var f in jSources)
                {
                    ret.Add(new Source() { m_URL = (string)f["file"], m_Label = (string)f["label"] });
                }
            }
            else if (jResult != null && jResult.ContainsKey("error"))
            {
                throw new Exception("GetSources failed: " + jResult["error"]["message"]);
            }

            return ret.ToArray();
        }

        public void UpdateLibrary()
        {
            // Asks the host to scan its video library. Only an "error" member in the reply counts
            // as failure.
            JsonObject jResult = JsonValue.Parse(SendRequest("VideoLibrary.Scan")) as JsonObject;
            if (jResult != null && jResult.ContainsKey("error"))
            {
                throw new Exception("UpdateLibrary failed: " + jResult["error"]["message"]);
            }
        }

        public void CleanLibrary()
        {
            // Asks the host to clean its video library; failure is reported the same way as in
            // UpdateLibrary.
            JsonObject jResult = JsonValue.Parse(SendRequest("VideoLibrary.Clean")) as JsonObject;
            if (jResult != null && jResult.ContainsKey("error"))
            {
                throw new Exception("CleanLibrary failed: " + jResult["error"]["message"]);
            }
        }

        /// <summary>
        /// Takes alternating names and values. For example, ("directory", url) becomes
        /// {"directory": url}. A trailing unpaired value is dropped, and no values means no
        /// "params" member.
        /// </summary>
        public string SendRequest(string a_Method, params string[] a_params)
        {
            JsonObject param = null;
            if(a_params != null && a_params.Length > 0)
            {
                param = new JsonObject();
                // The bound i <= Length - 2 stops before a lone final name, so three arguments
                // produce a single pair.
                for(int i = 0; i <= a_params.Length - 2; i += 2)
                {
                    param.Add(a_params[i], a_params[i+1]);
                }
            }

            return SendRequest(a_Method, param);
        }

        /// <summary>
        /// Wraps the method and parameters in a JSON-RPC 2.0 envelope, posts it up to
        /// m_nRetryAttempts times, and returns the body of the first successful reply. Whether that
        /// body holds a result or an error is left to the caller.
        /// </summary>
        public string SendRequest(string a_Method, JsonObject a_params)
        {
            if(m_Client == null)
            {
                m_Client = new HttpClient();
                // BaseAddress is fixed from BaseURL on the first call, and each post also targets
                // BaseURL.
                m_Client.BaseAddress = new Uri(BaseURL);
                m_Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }

            JsonObject request = new JsonObject();
            request.Add("jsonrpc", "2.0");
            request.Add("method", a_Method);
            if(a_params != null)
                request.Add("params", a_params);
            request.Add("id", m_nNextRequestID++);

            for (int i = 0; i < m_nRetryAttempts; i++)
            {
                try
                {
                    // Each attempt posts new content, as HttpClient disposes it after sending.
                    HttpContent content = new StringContent(request.ToString(), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage msg = m_Client.PostAsync(BaseURL, content).Result)
                    {
                        // A non-success status goes straight to the next attempt without the wait
                        // used after exceptions.
                        if (msg.IsSuccessStatusCode)
                        {
                            return msg.Content.ReadAsStringAsync().Result;
                        }
                    }
                }
                catch(Exception e)
                {
                    Console.WriteLine("SendRequest failed, method: {0}, exception: {1}", a_Method, e.ToString());
                    // Each throwing attempt waits here, so five of them spend 25 seconds sleeping
                    // before the final throw.
                    Thread.Sleep(m_nRetryTime);
                }
            }

            // Reached when every attempt either threw or returned a non-success status.
            throw new Exception("Failed to SendRequest for method: " + a_Method);
        }

    }
}
