// Stand-in for an XBMC player: answers the JSON-RPC calls that SyncXBMC makes, with local folders as
// its sources. Start: mono XbmcServer.exe http://127.0.0.1:8080/ [source folder ...]
using System;
using System.IO;
using System.Json;
using System.Net;
using System.Text;

namespace XbmcServer
{
    class XbmcServer
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on {0}", args[0]);

            string[] sources = new string[args.Length - 1];
            Array.Copy(args, 1, sources, 0, sources.Length);

            // Requests are answered one at a time on any path under the prefix, and the method is
            // read from the body. XBMC itself serves JSON-RPC over HTTP at /jsonrpc.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                byte[] answer = Encoding.UTF8.GetBytes(Answer(JsonValue.Parse(body) as JsonObject, sources).ToString());
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        static JsonObject Answer(JsonObject a_Request, string[] a_Sources)
        {
            JsonObject answer = new JsonObject();
            answer.Add("jsonrpc", "2.0");
            answer.Add("id", a_Request.ContainsKey("id") ? a_Request["id"] : null);

            string method = a_Request["method"];
            switch (method)
            {
                case "VideoLibrary.Scan":
                case "VideoLibrary.Clean":
                    // The stub only prints the method name and returns "OK", and no library is
                    // scanned or cleaned. XBMC instead starts the actual scan or clean.
                    Console.WriteLine(method);
                    answer.Add("result", "OK");
                    break;

                case "Files.GetSources":
                    JsonArray sources = new JsonArray();
                    foreach (var source in a_Sources)
                    {
                        string folder = source.TrimEnd('/');
                        sources.Add(new JsonObject(Pair("file", folder + "/"), Pair("label", Path.GetFileName(folder))));
                    }
                    answer.Add("result", new JsonObject(Pair("sources", sources)));
                    break;

                case "Files.GetDirectory":
                    string directory = a_Request["params"]["directory"];
                    if (!Directory.Exists(directory))
                    {
                        answer.Add("error", new JsonObject(Pair("code", -32602), Pair("message", "Directory not found: " + directory)));
                        break;
                    }

                    JsonArray files = new JsonArray();
                    string[] entries = Directory.GetFileSystemEntries(directory);
                    Array.Sort(entries, StringComparer.Ordinal);
                    foreach (var entry in entries)
                    {
                        bool isFolder = Directory.Exists(entry);
                        files.Add(new JsonObject(Pair("file", isFolder ? entry + "/" : entry), Pair("filetype", isFolder ? "directory" : "file"),
                            Pair("label", Path.GetFileName(entry)), Pair("type", "unknown")));
                    }
                    answer.Add("result", new JsonObject(Pair("files", files)));
                    break;

                default:
                    answer.Add("error", new JsonObject(Pair("code", -32601), Pair("message", "Method not found.")));
                    break;
            }

            return answer;
        }

        static System.Collections.Generic.KeyValuePair<string, JsonValue> Pair(string a_Key, JsonValue a_Value)
        {
            return new System.Collections.Generic.KeyValuePair<string, JsonValue>(a_Key, a_Value);
        }
    }
}
