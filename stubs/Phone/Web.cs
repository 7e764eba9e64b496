// Stand-in for the Windows Phone 8 SDK: the phone's network. When PhoneDriver.WebServer is set, every web request of
// the app and every page that its WebBrowser loads goes to that server, keeping its original host in the Host header.
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Threading;

namespace StandIn
{
    /// <summary>
    /// Abort and the other WebRequest members that are not overridden here fall to the WebRequest
    /// base class, which throws NotImplementedException, where the phone's HttpWebRequest
    /// implements them.
    /// </summary>
    internal sealed class PhoneWebRequest : WebRequest
    {
        private readonly Uri m_uri;
        private readonly HttpWebRequest m_request;

        internal PhoneWebRequest(Uri uri)
        {
            m_uri = uri;
            Uri server = PhoneDriver.WebServer;
            m_request = WebRequest.CreateHttp(server == null ? uri : new Uri(server, uri.PathAndQuery));
            if (server != null)
            {
                m_request.Host = uri.Host;
            }
            // The inner request never follows a redirect itself, unlike HttpWebRequest, which
            // follows them by default; Load below follows them instead, hop by hop.
            m_request.AllowAutoRedirect = false;
        }

        public override Uri RequestUri => m_uri;

        public override string Method
        {
            get { return m_request.Method; }
            set { m_request.Method = value; }
        }

        public override WebHeaderCollection Headers
        {
            get { return m_request.Headers; }
            set { m_request.Headers = value; }
        }

        public override string ContentType
        {
            get { return m_request.ContentType; }
            set { m_request.ContentType = value; }
        }

        public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state)
        {
            return m_request.BeginGetRequestStream(Tracked(callback), state);
        }

        public override Stream EndGetRequestStream(IAsyncResult asyncResult)
        {
            return m_request.EndGetRequestStream(asyncResult);
        }

        public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
        {
            return m_request.BeginGetResponse(Tracked(callback), state);
        }

        /// <summary>The UI thread counts the request as busy until its callback has run.</summary>
        private static AsyncCallback Tracked(AsyncCallback callback)
        {
            Dispatcher dispatcher = Deployment.Current.Dispatcher;
            dispatcher.Busy(1);
            return result => dispatcher.OffThread(() => callback(result));
        }

        public override WebResponse EndGetResponse(IAsyncResult asyncResult)
        {
            return m_request.EndGetResponse(asyncResult);
        }

        public override WebResponse GetResponse()
        {
            return m_request.GetResponse();
        }

        internal sealed class Creator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri) => new PhoneWebRequest(uri);
        }

        /// <summary>Loads a page as a browser does, following redirects; the address it ends on.</summary>
        internal static Uri Load(Uri uri)
        {
            for (int hops = 0; hops < 10; ++hops)
            {
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)WebRequest.Create(uri).GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    response = (HttpWebResponse)ex.Response;
                }
                using (response)
                {
                    string location = response.Headers["Location"];
                    if ((int)response.StatusCode / 100 != 3 || location == null)
                    {
                        PhoneDriver.Report(string.Format("web page {0} ({1})", uri, (int)response.StatusCode));
                        return uri;
                    }
                    uri = new Uri(uri, location);
                }
            }
            throw new WebException("Too many redirects.");
        }
    }
}
