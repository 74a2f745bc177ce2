// Part of the web service stand-ins: serves this folder (the .asmx files, Web.config and bin/)
// over HTTP on loopback with ASP.NET's own hosting API. Debian's xsp4 4.2 can't start on Mono 6.8
// (its classes name TLS types that Mono.Security no longer has), so this host does its part:
//   mono bin/TelnoriaWebServices.dll <port> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace TelnoriaStubs
{
    public class WebHost : MarshalByRefObject
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args.Length > 0 ? args[0] : "8088");
            string root = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
            Console.WriteLine("Web service stand-ins on http://localhost:" + port + "/, folder " + root);
            while (true)
            {
                try
                {
                    ((WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", root)).Listen(port);
                }
                catch (AppDomainUnloadedException)
                {
                    // ASP.NET restarted the application after a change in the folder.
                }
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Listen(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            AppDomain.CurrentDomain.DomainUnload += delegate { listener.Close(); };
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(state => HttpRuntime.ProcessRequest(new ListenerWorkerRequest((HttpListenerContext)state)), context);
            }
        }

        private class ListenerWorkerRequest : SimpleWorkerRequest
        {
            private readonly HttpListenerContext m_context;
            private readonly byte[] m_body;

            /// <summary>
            /// SimpleWorkerRequest writes the response body to this writer; here that goes nowhere,
            /// since SendResponseFromMemory sends the body to the listener instead.
            /// </summary>
            public ListenerWorkerRequest(HttpListenerContext context)
                : base(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
            {
                m_context = context;
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                m_body = body.ToArray();
            }

            /// <summary>
            /// SimpleWorkerRequest itself always answers GET, has no body and ignores status and
            /// headers; these overrides use the listener's instead.
            /// </summary>
            public override string GetHttpVerbName() { return m_context.Request.HttpMethod; }
            public override string GetRawUrl() { return m_context.Request.RawUrl; }
            public override string GetRemoteAddress() { return m_context.Request.RemoteEndPoint.Address.ToString(); }
            public override string GetKnownRequestHeader(int index) { return m_context.Request.Headers[GetKnownRequestHeaderName(index)]; }
            public override string GetUnknownRequestHeader(string name) { return m_context.Request.Headers[name]; }
            public override byte[] GetPreloadedEntityBody() { return m_body; }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }

            public override string[][] GetUnknownRequestHeaders()
            {
                List<string[]> headers = new List<string[]>();
                foreach (string name in m_context.Request.Headers.AllKeys)
                    if (GetKnownRequestHeaderIndex(name) < 0)
                        headers.Add(new string[] { name, m_context.Request.Headers[name] });
                return headers.ToArray();
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                m_context.Response.StatusCode = statusCode;
                m_context.Response.StatusDescription = statusDescription;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name == "Content-Length" || name == "Transfer-Encoding")
                    return;
                if (name == "Content-Type")
                    m_context.Response.ContentType = value;
                else
                    m_context.Response.Headers[name] = value;
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                m_context.Response.OutputStream.Write(data, 0, length);
            }

            public override void EndOfRequest()
            {
                m_context.Response.Close();
            }
        }
    }
}
