using System;
using System.Web;
using System.Threading;

namespace FlyComet
{
    /// <summary>
    /// The IAsyncResult that a handler hands back to the host for one request. CompleteRequest
    /// marks it completed and calls the host's callback, so the host ends the response.
    /// </summary>
    public class AsyncRequestState : IAsyncResult
    {
        private HttpContext _context;
        private AsyncCallback _callback;
        private object _extraData;
        private bool _isCompleted = false;
        private ManualResetEvent _completeEvent = new ManualResetEvent(false);

        public AsyncRequestState(HttpContext ctx, AsyncCallback cb, object extraData)
        {
            _context = ctx;
            _callback = cb;
            _extraData = extraData;
        }

        public HttpContext Context
        {
            get
            {
                return _context;
            }
        }

        public void CompleteRequest()
        {
            _isCompleted = true;
            _completeEvent.Set();
            if (_callback != null)
                _callback(this);
        }

        #region IAsyncResult Members

        public object AsyncState { get { return _extraData; } }

        public WaitHandle AsyncWaitHandle { get { return _completeEvent; } }

        public bool CompletedSynchronously { get { return false; } }

        public bool IsCompleted { get { return _isCompleted; } }

        #endregion
    }
}
