/*
 * Serves HTTP requests through HttpListener by passing each one to a single responder delegate,
 * which fills the response and returns a status code. The constructor checks its arguments,
 * registers the URI prefixes and starts listening. Run starts a background loop that waits for
 * each request and hands it to its own thread-pool work item. Stop stops and closes the listener,
 * which ends that loop.
 */
using System;
using System.Net;
using System.Threading;
using Log4NetLog = log4net.ILog;
using Log4NetLogManager = log4net.LogManager;


namespace SimpleWebServer
{    
    public class WebServer
    {
        private static readonly Log4NetLog Log = Log4NetLogManager.GetLogger(typeof(WebServer));
       
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Called once per request with the request and its response. A positive return becomes the
        /// status code, while zero or a negative value leaves the status unchanged.
        /// </summary>
        private readonly Func<HttpListenerRequest, HttpListenerResponse, int> _responderMethod;
        
        public WebServer(string[] prefixes, Func<HttpListenerRequest, HttpListenerResponse, int> method)
        {
            if (!HttpListener.IsSupported)
            {
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");
            }

            // URI prefixes are required,
            // for example "http://localhost:8080/index/".
            if (prefixes == null || prefixes.Length == 0)
            {
                throw new ArgumentException("prefixes");

            }

            // A responder method is required
            if (method == null)
            {
                throw new ArgumentException("method");
            }

            foreach (var s in prefixes)
            {
                _listener.Prefixes.Add(s);
            }

            _responderMethod = method;
            // Starting here reserves the prefixes at construction, so a prefix that is in use or
            // not permitted fails in the constructor rather than in Run.
            _listener.Start();
        }

        /// <summary>
        /// Runs the same checks as the other constructor, with the prefixes given as trailing
        /// arguments.
        /// </summary>
        public WebServer(Func<HttpListenerRequest, HttpListenerResponse, int> method, params string[] prefixes)
        : this(prefixes, method)
        {
        }

        /// <summary>
        /// Returns at once, and requests are handled on thread-pool threads until Stop is called.
        /// </summary>
        public void Run()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                Log.Debug("Webserver running...");
                try
                {
                    // After Stop, the blocked GetContext call throws, and the empty catch below
                    // ends the loop without logging.
                    while (_listener.IsListening)
                    {
                        // GetContext blocks the loop thread until a request arrives and is passed
                        // in as the work item's state. Each request is therefore handled on its
                        // own pool thread while the loop waits for the next one.
                        ThreadPool.QueueUserWorkItem(c =>
                        {
                            var ctx =c as HttpListenerContext;
                            try
                            {
                                ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
                                // Chunked transfer encoding exists only from HTTP/1.1 on, so
                                // HTTP/1.0 clients get an unchunked response.
                                ctx.Response.SendChunked = ctx.Request.ProtocolVersion >= HttpVersion.Version11;
                                
                                var statusCode = _responderMethod(ctx.Request, ctx.Response);
                                // For example, a return of 404 sets 404, while a return of 0 keeps
                                // the current status, which is 200 by default.
                                if (statusCode > 0)
                                {
                                    ctx.Response.StatusCode = statusCode;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex.Message);
                                // Any exception from the responder is logged by its message only
                                // and reported to the client as 503.
                                ctx.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                            }
                            finally
                            {
                                // always close the stream
                                ctx.Response.OutputStream.Close();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch{ } // suppress any exceptions
            });
        }

        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
