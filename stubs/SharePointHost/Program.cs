// Stand-in for SharePoint's web front end: `mono SharePointHost.exe <site folder> <port>` serves the
// site folder on 127.0.0.1:<port> through ASP.NET's own pipeline, fed by System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace SharePointHost
{
    [Serializable]
    public class Exchange
    {
        public string Method, Path, Query, RemoteAddress;
        public int Port;
        public List<string[]> RequestHeaders = new List<string[]>();
        public byte[] Body;
        public int Status = 200;
        public string StatusText = "OK";
        public List<string[]> ResponseHeaders = new List<string[]>();
        public byte[] ResponseBody;
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SharePointHost.exe <site folder> <port>");
                Environment.Exit(2);
            }
            string site = Path.GetFullPath(args[0]);
            int port = int.Parse(args[1]);
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
            HttpListener listener = new HttpListener();
            // Only the loopback address is listened on, so unlike a SharePoint front end the site
            // cannot be reached from another machine.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + site + " on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(host, ctx, port));
            }
        }

        private static void Serve(Host host, HttpListenerContext ctx, int port)
        {
            HttpListenerResponse resp = ctx.Response;
            try
            {
                HttpListenerRequest req = ctx.Request;
                Exchange x = new Exchange();
                x.Method = req.HttpMethod;
                x.Path = req.Url.AbsolutePath;
                x.Query = req.Url.Query.TrimStart('?');
                x.Port = port;
                x.RemoteAddress = req.RemoteEndPoint.Address.ToString();
                foreach (string name in req.Headers.AllKeys) x.RequestHeaders.Add(new string[] { name, req.Headers[name] });
                MemoryStream body = new MemoryStream();
                req.InputStream.CopyTo(body);
                x.Body = body.ToArray();

                x = host.Process(x);

                resp.StatusCode = x.Status;
                resp.StatusDescription = x.StatusText;
                foreach (string[] h in x.ResponseHeaders)
                {
                    switch (h[0].ToLowerInvariant())
                    {
                        case "content-length": case "transfer-encoding": case "connection": case "keep-alive": case "server": case "date": break;
                        case "content-type": resp.ContentType = h[1]; break;
                        case "location": resp.RedirectLocation = h[1]; break;
                        default: resp.Headers.Add(h[0], h[1]); break;
                    }
                }
                resp.ContentLength64 = x.ResponseBody.Length;
                resp.OutputStream.Write(x.ResponseBody, 0, x.ResponseBody.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                resp.StatusCode = 500;
            }
            finally
            {
                resp.Close();
            }
        }
    }

    /// <summary>Lives in the site's application domain (loaded from the site's bin folder) and runs each request there.</summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public Exchange Process(Exchange x)
        {
            WorkerRequest wr = new WorkerRequest(x);
            HttpRuntime.ProcessRequest(wr);
            wr.Done.WaitOne();
            x.ResponseBody = wr.Output.ToArray();
            return x;
        }
    }

    /// <summary>Hands one request to ASP.NET and collects its response, bytes unchanged.</summary>
    public class WorkerRequest : SimpleWorkerRequest
    {
        private Exchange x;
        public MemoryStream Output = new MemoryStream();
        public ManualResetEvent Done = new ManualResetEvent(false);

        public WorkerRequest(Exchange x) : base("", x.Query, TextWriter.Null)
        {
            this.x = x;
            if (x.Path == "/") x.Path = "/Default.aspx";
        }

        // the whole path is the file's: SimpleWorkerRequest would take what follows its first segment as path info
        public override string GetUriPath() { return x.Path; }
        public override string GetFilePath() { return x.Path; }
        /// <summary>
        /// Path info is always empty here, so /list.aspx/x is looked up as a file named x under a
        /// folder list.aspx. ASP.NET under IIS would instead run list.aspx with /x as its path
        /// info.
        /// </summary>
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, x.Path.TrimStart('/')); }
        public override string GetRawUrl() { return x.Query == "" ? x.Path : x.Path + "?" + x.Query; }

        private string Header(string name)
        {
            foreach (string[] h in x.RequestHeaders)
                if (string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase)) return h[1];
            return null;
        }

        public override string GetHttpVerbName() { return x.Method; }
        public override string GetServerName() { return "127.0.0.1"; }
        public override int GetLocalPort() { return x.Port; }
        public override string GetRemoteAddress() { return x.RemoteAddress; }
        public override string GetKnownRequestHeader(int index) { return Header(GetKnownRequestHeaderName(index)); }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> unknown = new List<string[]>();
            foreach (string[] h in x.RequestHeaders)
                if (GetKnownRequestHeaderIndex(h[0]) < 0) unknown.Add(h);
            return unknown.ToArray();
        }

        public override string GetUnknownRequestHeader(string name) { return Header(name); }
        public override byte[] GetPreloadedEntityBody() { return x.Body; }
        public override int GetPreloadedEntityBodyLength() { return x.Body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            x.Status = statusCode;
            x.StatusText = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value) { x.ResponseHeaders.Add(new string[] { GetKnownResponseHeaderName(index), value }); }
        public override void SendUnknownResponseHeader(string name, string value) { x.ResponseHeaders.Add(new string[] { name, value }); }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream f = File.OpenRead(filename))
            {
                if (length < 0) length = f.Length - offset;
                f.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[length];
                int n = f.Read(buffer, 0, buffer.Length);
                Output.Write(buffer, 0, n);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { throw new NotSupportedException(); }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { Done.Set(); }
    }
}
