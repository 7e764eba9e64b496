using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Text;

namespace CameraTools
{
    /// <summary>
    /// A photo web service that WebuploadPage signs in to and uploads to. Requests are asynchronous, and the events are
    /// raised on the threads that the responses arrive on; the page dispatches them.
    /// </summary>
    public abstract class WebserviceBase
    {
        public delegate void BoolEventHandler(bool result);
        public delegate void StringEventHandler(string value);
        public delegate void UploadProgressEventHandler(bool started, long total, long progress);

        /// <summary>
        /// Raised once the token is known good (true), or could not be had (false).
        /// </summary>
        public event BoolEventHandler TockenChecked;

        /// <summary>
        /// Asks the page to show the service's sign-in page; the sign-in ends on the project's helper page.
        /// </summary>
        public event StringEventHandler OpenWebsite;

        public event BoolEventHandler AlbumListLoaded;

        /// <summary>
        /// Raised with the id of the new album, or an empty id (the default album) when it could not be made.
        /// </summary>
        public event StringEventHandler AlbumAdded;

        public event BoolEventHandler PhotoUploaded;
        public event UploadProgressEventHandler UploadProgress;

        /// <summary>
        /// The albums as name and id; a new list on each load.
        /// </summary>
        public List<StringTupple> m_albumList = new List<StringTupple>();

        public string m_token;

        protected readonly string m_helperUrl;
        protected readonly string m_sessionId = Guid.NewGuid().ToString("N");

        protected WebserviceBase(string token, string helperUrl)
        {
            m_token = token;
            m_helperUrl = helperUrl;
        }

        /// <summary>
        /// The helper page for this session: a helper address that ends in "?sid" takes "=" and the session id.
        /// </summary>
        protected string sessionUrl
        {
            get { return m_helperUrl + (m_helperUrl.EndsWith("?sid") ? "=" : "?sid=") + m_sessionId; }
        }

        /// <summary>
        /// A saved token is checked with the service; without one, or when the service refuses it, a new sign-in starts.
        /// </summary>
        public void checkToken()
        {
            if (String.IsNullOrEmpty(m_token))
            {
                signIn();
                return;
            }
            verifyToken(status =>
            {
                if (status / 100 == 2)
                {
                    onTockenChecked(true);
                }
                else if (status / 100 == 4)
                {
                    m_token = "";
                    signIn();
                }
                else
                {
                    onTockenChecked(false);
                }
            });
        }

        /// <summary>
        /// Asks the helper page what the sign-in left there for this session, and turns it into a token.
        /// </summary>
        public void loadTokenFromServer()
        {
            sendRequest("GET", sessionUrl, null, null, null, false, (status, text) =>
            {
                if (status != 200)
                {
                    onTockenChecked(false);
                }
                else
                {
                    finishSignIn(parseQuery(text), onTockenChecked);
                }
            });
        }

        /// <summary>
        /// A service without albums has none to list.
        /// </summary>
        public virtual void LoadAlbumList()
        {
            m_albumList = new List<StringTupple>();
            onAlbumListLoaded(true);
        }

        /// <summary>
        /// A service without albums uploads to its default place.
        /// </summary>
        public virtual void AddAlbum(string name)
        {
            onAlbumAdded("");
        }

        /// <summary>
        /// Uploads the file from the isolated store, with the message, to the album (empty: the default one).
        /// </summary>
        public abstract void UploadPhoto(string fileName, string albumId, string message);

        /// <summary>
        /// Opens the service's sign-in page.
        /// </summary>
        protected abstract void signIn();

        /// <summary>
        /// Turns what the sign-in left on the helper page into the token, then reports whether that worked.
        /// </summary>
        protected abstract void finishSignIn(Dictionary<string, string> signInResult, Action<bool> done);

        /// <summary>
        /// Calls the service with the token and hands on the HTTP status (0 when no answer came).
        /// </summary>
        protected abstract void verifyToken(Action<int> done);

        protected void onTockenChecked(bool result)
        {
            if (TockenChecked != null)
                TockenChecked(result);
        }

        protected void onOpenWebsite(string url)
        {
            if (OpenWebsite != null)
                OpenWebsite(url);
        }

        protected void onAlbumListLoaded(bool result)
        {
            if (AlbumListLoaded != null)
                AlbumListLoaded(result);
        }

        protected void onAlbumAdded(string id)
        {
            if (AlbumAdded != null)
                AlbumAdded(id);
        }

        protected void onPhotoUploaded(bool result)
        {
            if (PhotoUploaded != null)
                PhotoUploaded(result);
        }

        protected static string escape(string value)
        {
            return Uri.EscapeDataString(value);
        }

        protected static string formEncode(Dictionary<string, string> fields)
        {
            return String.Join("&", fields.Select(f => escape(f.Key) + "=" + escape(f.Value)));
        }

        protected static Dictionary<string, string> parseQuery(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (string pair in (text ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                result[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
            }
            return result;
        }

        /// <summary>
        /// Posts the fields and the photo as multipart/form-data, reporting the upload's progress.
        /// </summary>
        protected void uploadMultipart(string url, Dictionary<string, string> fields, string fileField, string fileName, Dictionary<string, string> headers, Action<int, string> done)
        {
            string boundary = "----CameraTools" + m_sessionId;
            var body = new MemoryStream();
            foreach (KeyValuePair<string, string> field in fields)
            {
                writeText(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
            }
            writeText(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: image/jpeg\r\n\r\n");
            byte[] photo = readPhoto(fileName);
            body.Write(photo, 0, photo.Length);
            writeText(body, "\r\n--" + boundary + "--\r\n");
            sendRequest("POST", url, "multipart/form-data; boundary=" + boundary, body.ToArray(), headers, true, done);
        }

        protected static void writeText(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        protected static byte[] readPhoto(string fileName)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var file = store.OpenFile(fileName, FileMode.Open, FileAccess.Read))
            {
                var photo = new MemoryStream();
                file.CopyTo(photo);
                return photo.ToArray();
            }
        }

        /// <summary>
        /// Sends the request and hands on the HTTP status and the answer's text; status 0 when no answer came.
        /// </summary>
        protected void sendRequest(string method, string url, string contentType, byte[] body, Dictionary<string, string> headers, bool reportProgress, Action<int, string> done)
        {
            WebRequest request = WebRequest.Create(url);
            request.Method = method;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                    request.Headers[header.Key] = header.Value;
            }
            if (body == null)
            {
                request.BeginGetResponse(result => receive(request, result, done), null);
                return;
            }
            request.ContentType = contentType;
            request.BeginGetRequestStream(result =>
            {
                try
                {
                    using (Stream stream = request.EndGetRequestStream(result))
                    {
                        if (reportProgress && UploadProgress != null)
                            UploadProgress(true, body.Length, 0);
                        for (int sent = 0; sent < body.Length; sent += 16384)
                        {
                            int count = Math.Min(16384, body.Length - sent);
                            stream.Write(body, sent, count);
                            if (reportProgress && UploadProgress != null)
                                UploadProgress(false, body.Length, sent + count);
                        }
                    }
                }
                catch (WebException)
                {
                    done(0, null);
                    return;
                }
                request.BeginGetResponse(response => receive(request, response, done), null);
            }, null);
        }

        private static void receive(WebRequest request, IAsyncResult result, Action<int, string> done)
        {
            WebResponse response = null;
            try
            {
                response = request.EndGetResponse(result);
            }
            catch (WebException ex)
            {
                response = ex.Response;
            }
            if (response == null)
            {
                done(0, null);
                return;
            }
            int status = (int)((HttpWebResponse)response).StatusCode;
            string text;
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                text = reader.ReadToEnd();
            }
            response.Close();
            done(status, text);
        }
    }
}
