/*
 * Runs a small HTTP server on its own thread, hands each request to the OnRequestFrom handler and
 * writes back the ResponseInfo it returns. Start launches the listening thread, which keeps up to
 * ListenMaxConnections asynchronous accepts pending by means of a semaphore; GetContextCallback
 * releases the semaphore as soon as a request arrives. Stop signals a manual-reset event and joins
 * the thread, which then stops the listener. Messages and exceptions are reported only through
 * OnLogMessage and OnLogException, and with no handler attached they are dropped.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Collections.Specialized;
using System.IO;
using System.Threading;

namespace Lanlara.Xml
{
    public class HttpServerCM
    {
      
        // Request info
        public class RequestInfo
        {
            public string             Method;      // GET, POST, ...
            /// <summary>
            /// The raw URL without its leading slash, query string included: "/api/x?id=1" becomes
            /// "api/x?id=1".
            /// </summary>
            public string             Url;
            public NameValueCollection QueryString;
            public string             Body;        // Request body, e.g. JSON, XML text
        };


        // Response info
        public class ResponseInfo
        {
            public HttpStatusCode     StatusCode;  // OK, NOT FOUND, ...
            public string             Body;        // Response body, e.g. JSON, XML text
        };


        // Response !
        public delegate ResponseInfo RequestFromCallback(RequestInfo requestInfo);
        /// <summary>
        /// Invoked from the asynchronous accept callback for each request, possibly for several
        /// requests at once. A null return yields a 500 status.
        /// </summary>
        public event RequestFromCallback OnRequestFrom;

        private const string logBlockName = "HTTPCM";
          
        // Callbacks
        public event Action<Exception> OnLogException;
        public event Action<string, string> OnLogMessage;

        
        
        // Network independent
        public int                ListenMaxConnections { get; set; }


        // Network port info
        public string             HostForListening { get; set; }
        public int                Port { get; set; }
        private readonly Thread   eventsThread;
        /// <summary>
        /// Manual reset keeps the event signalled after Stop, so the loop check sees it on every
        /// pass until Start resets it.
        /// </summary>
        private readonly EventWaitHandle
                                  stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);


        // Network
        HttpListener              httpListener;
        Semaphore                 limitConnections;

        public HttpServerCM()
        {
            // The thread is created once per instance, and a Thread cannot be started twice, so
            // Start works only once per object.
            eventsThread = new Thread(ListenThreadFunc); 
        }
        public void Start()
        {
            stopEvent.Reset();
            eventsThread.Start(this);
        }
        public void Stop()
        {
            // Setting the event ends the loop within about a millisecond; Join then waits until
            // the listener has been stopped on that thread.
            stopEvent.Set();
            eventsThread.Join();
        }
        
        private void ListenThreadFunc(object arg)
        {
            try
            {
                // An empty host falls back to the address from Util.GetLocalAddress.
                string localAddr = string.IsNullOrEmpty(HostForListening)
                                        ? Util.GetLocalAddress().ToString()
                                        : HostForListening;
                
                string prefixAddr = string.Format("http://{0}:{1}/", localAddr, Port);
                if (OnLogMessage != null)
                  OnLogMessage(logBlockName, string.Format(Messages.Get("ListenPort_Util"), prefixAddr));
                
                // Both counts equal ListenMaxConnections, which must be at least 1. The Semaphore
                // constructor rejects a maximum of zero, and that exception is reported through
                // OnLogException and ends the thread.
                limitConnections = new Semaphore(ListenMaxConnections, ListenMaxConnections);
              
                httpListener = new HttpListener();
                httpListener.Start();
                httpListener.Prefixes.Add(prefixAddr);
                
                // Polls every millisecond, and each free semaphore slot starts one more pending
                // accept. With a limit of 4, at most four BeginGetContext calls wait for clients
                // at once.
                while (!stopEvent.WaitOne(1))
                {
                    if (limitConnections.WaitOne(0))
                    {
                      httpListener.BeginGetContext(GetContextCallback, httpListener);
                    }
                }

                httpListener.Stop();
            }
            
            catch (Exception ex)
            {
                if (OnLogException != null)
                    OnLogException(ex);
            }
        }

        private void GetContextCallback(IAsyncResult asynchronousResult)
        {
            ResponseInfo                       response   = null;
            HttpListenerContext                context    = null;

            try
            {
                // The slot is released before the request is handled, so the limit bounds pending
                // accepts, not requests being processed.
                limitConnections.Release();
                HttpListener listener = (HttpListener)asynchronousResult.AsyncState;

                // After Stop the listener is no longer listening, so the callback skips
                // EndGetContext, leaves context null and sends nothing.
                if (listener.IsListening)
                {
                    context = listener.EndGetContext(asynchronousResult);
                    HttpListenerRequest request = context.Request;
                  
                    if (OnRequestFrom != null)
                    {
                      
                      // Request info
                      RequestInfo requestInfo   = new RequestInfo 
                                                    { 
                                                      Method      = request.HttpMethod, 
                                                      Url         = request.RawUrl.Substring(1), 
                                                      QueryString = new NameValueCollection(request.QueryString),
                                                    };

                      // The body is read as text in the request's declared encoding; without a
                      // body, Body stays null.
                      if (request.HasEntityBody)
                      {
                        // Fetch request body text
                        using (Stream body = request.InputStream)
                        {
                          using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                          {
                            requestInfo.Body = reader.ReadToEnd();
                            body.Close();
                            reader.Close();
                          }
                        }
                      }  
                     
                      // Logs an empty string in place of a null body.
                      if (OnLogMessage != null)
                        OnLogMessage(logBlockName, string.Format(Messages.Get("RequestFrom_Util"), request.RemoteEndPoint, request.RawUrl, requestInfo.Body != null ? requestInfo.Body : ""));



                      // Process request !
                      response = OnRequestFrom(requestInfo);
                    }
                    
                }
            }

            catch (Exception ex)
            {
                if (OnLogException != null)
                    OnLogException(ex);
            }

            // A separate try lets a response still be sent when the handler or body reading threw
            // after the context was obtained; response is then null and the client gets 500.
            try
            {
                // Write back response
                if (context != null)
                {
                  HttpListenerResponse webResponse = context.Response;
                  
                  if (OnLogMessage != null)
                    OnLogMessage(logBlockName, string.Format(Messages.Get("ResponseTo_Util"), (response != null && response.Body != null ? response.Body : "")));



                  if (response != null)
                  {
                    webResponse.StatusCode    = (int)response.StatusCode;
                    
                    if (response.Body != null)
                    {
                      // The body is sent as UTF-8 with its length in bytes, so "é" counts as 2.
                      byte[] buffer           = Encoding.UTF8.GetBytes(response.Body);
                      webResponse.ContentEncoding = Encoding.UTF8;
                      webResponse.ContentLength64 = buffer.Length;
                      using (Stream stream    = webResponse.OutputStream)
                      {
                        stream.Write(buffer, 0, buffer.Length);
                        stream.Close();
                      }
                    }  
                  }    
                  else
                    webResponse.StatusCode    = (int)HttpStatusCode.InternalServerError;

                  // Closing sends the response and frees the connection; a ResponseInfo with a
                  // null Body sends only the status code.
                  webResponse.Close();
                }
            }
            catch (Exception ex)
            {
                if (OnLogException != null)
                    OnLogException(ex);
            }

        }

        
    }
}
