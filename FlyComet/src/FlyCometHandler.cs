/*
 * ASP.NET asynchronous handler that checks the command parameter and runs an AsyncRequest for it
 * on a new thread. The returned AsyncRequestState is the one the worker completes once its reply
 * is written.
 */
using System;
using System.Web;
using System.Threading;

namespace FlyComet
{
    public class FlyCometHandler : IHttpAsyncHandler
    {
        /// <summary>
        /// Entries go to the logger named after ActiveMQSubscriber.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ActiveMQSubscriber).Name);

        #region IHttpAsyncHandler Members

        public bool IsReusable { get { return false; } }

        public IAsyncResult BeginProcessRequest(HttpContext ctx, AsyncCallback cb, object obj)
        {
            string command = ctx.Request["command"];

            log.Info(String.Format("Received async request {0})", ctx.Request.RawUrl));

            if (!String.IsNullOrEmpty(command))
            {
                command = command.ToLower();
            }
            else
            {
                // Without a command, a JSON error with StatusCode -1 is written under HTTP 200 and
                // the response is ended without an async result.
                LiveMessage lm = new LiveMessage { StatusCode = -1, StatusDescription = "FlyCometHandler: Invalid command received", Message = "" };
                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                ctx.Response.Output.WriteLine(serializer.Serialize(lm));
                ctx.Response.StatusCode = 200;
                ctx.Response.End();
                return null;
            }

            AsyncRequestState ars = new AsyncRequestState(ctx, cb, obj);

            AsyncRequest request = new AsyncRequest(ars);

            ThreadStart ts = new ThreadStart(request.ProcessRequest);
            // Each request runs on its own dedicated thread, which stays busy for the whole long
            // poll.
            var thread = new Thread(ts);
            thread.Start();

            return ars;
        }


        /// <summary>
        /// Nothing to do here, because the worker has already written the reply.
        /// </summary>
        public void EndProcessRequest(IAsyncResult ar)
        {
            AsyncRequestState ars = ar as AsyncRequestState;
            if (ars != null)
            {
            }
        }

        /// <summary>
        /// ASP.NET calls the Begin/End pair for async handlers, so this stays empty.
        /// </summary>
        public void ProcessRequest(HttpContext context) { }

        #endregion
    }
}
