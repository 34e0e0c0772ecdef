// Stand-in for the Elasticsearch server: answers only what ESFullTextSearchDts sends.
// PUT /{index}/_doc/{id} stores the body as DATA_DIR/{index}/{id}.json; DELETE removes it (404 when absent).
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace FullTextSearch.SearchServer
{
    public sealed class SearchServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataDir;

        public SearchServer(string prefix, string dataDir)
        {
            listener.Prefixes.Add(prefix);
            this.dataDir = dataDir;
            listener.Start();
            Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            using SearchServer server = new SearchServer(args[0], args[1]);
            Console.WriteLine("listening on {0}, documents in {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                // The reply carries only a status code and an empty body, unlike Elasticsearch,
                // which answers each document call with a JSON body.
                context.Response.StatusCode = Handle(context.Request);
                context.Response.Close();
            }
        }

        private int Handle(HttpListenerRequest request)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (path.Length != 3 || path[1] != "_doc")
            {
                return 400;
            }
            string file = Path.Combine(dataDir, path[0], Uri.UnescapeDataString(path[2]) + ".json");
            switch (request.HttpMethod)
            {
                case "PUT":
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (FileStream stream = File.Create(file))
                    {
                        request.InputStream.CopyTo(stream);
                    }
                    // A stored document gives 200 here even when it is new, whereas Elasticsearch
                    // answers 201 when it creates a document.
                    return 200;
                case "DELETE" when File.Exists(file):
                    File.Delete(file);
                    return 200;
                case "DELETE":
                    return 404;
                default:
                    return 405;
            }
        }
    }
}
