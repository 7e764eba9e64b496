/*
 * Drives Picasa Web Albums through Google OAuth 2.0 and GData Atom feeds. Google redirects to the
 * helper address exactly as registered, without a sid, so the session id travels in the state
 * parameter. finishSignIn exchanges the returned code for an access token. Later requests carry
 * that token through the authorization property as a Bearer header along with GData-Version 2.
 * Album listing and creation read and write Atom entries in the signed-in user's feed, and upload
 * builds a multipart/related body by hand. Reads count 200 as success; creation and upload count
 * 201.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace CameraTools
{
    /// <summary>
    /// Picasa Web Albums: Google OAuth 2.0 sign-in with the client id and secret, the album feed, album creation, and
    /// upload with the message to the chosen album or the default one.
    /// </summary>
    public class PicasaEngine : WebserviceBase
    {
        private const string FeedUrl = "https://picasaweb.google.com/data/feed/api/user/default";
        /// <summary>
        /// Elements of the feed must be looked up with these namespaces, or Element and Elements
        /// find nothing.
        /// </summary>
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace GPhoto = "http://schemas.google.com/photos/2007";

        private readonly string m_clientId;
        private readonly string m_clientSecret;

        public PicasaEngine(string token, string clientId, string clientSecret, string helperUrl)
            : base(token, helperUrl)
        {
            m_clientId = clientId;
            m_clientSecret = clientSecret;
        }

        /// <summary>
        /// A new dictionary on each read, taking m_token at that moment, so requests after sign-in
        /// carry the new token.
        /// </summary>
        private Dictionary<string, string> authorization
        {
            get { return new Dictionary<string, string> { { "Authorization", "Bearer " + m_token }, { "GData-Version", "2" } }; }
        }

        /// <summary>
        /// Google sends the browser back to the helper page as it is registered, with the session in the state.
        /// </summary>
        protected override void signIn()
        {
            // The redirect must match the one sent when the code is exchanged. The state needs no
            // escaping because the session id is hex digits.
            onOpenWebsite("https://accounts.google.com/o/oauth2/auth?response_type=code&client_id=" + escape(m_clientId) + "&redirect_uri=" + escape(m_helperUrl)
                + "&scope=" + escape("https://picasaweb.google.com/data/") + "&state=" + m_sessionId);
        }

        protected override void finishSignIn(Dictionary<string, string> signInResult, Action<bool> done)
        {
            // No code means the user did not approve.
            if (!signInResult.ContainsKey("code"))
            {
                done(false);
                return;
            }
            var fields = new Dictionary<string, string>
            {
                { "code", signInResult["code"] },
                { "client_id", m_clientId },
                { "client_secret", m_clientSecret },
                { "redirect_uri", m_helperUrl },
                { "grant_type", "authorization_code" },
            };
            // On any status but 200 the stored token is left as it was.
            sendRequest("POST", "https://accounts.google.com/o/oauth2/token", "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(formEncode(fields)), null, false, (status, text) =>
            {
                if (status == 200)
                    m_token = (string)JObject.Parse(text)["access_token"];
                done(status == 200);
            });
        }

        protected override void verifyToken(Action<int> done)
        {
            // checkToken turns a 4xx answer here into a new sign-in.
            sendRequest("GET", "https://www.googleapis.com/oauth2/v1/tokeninfo?access_token=" + escape(m_token), null, null, null, false, (status, text) => done(status));
        }

        public override void LoadAlbumList()
        {
            sendRequest("GET", FeedUrl, null, null, authorization, false, (status, text) =>
            {
                m_albumList = new List<StringTupple>();
                if (status == 200)
                {
                    // The album id is the gphoto:id element, not the Atom id; it is what the
                    // upload URL takes.
                    foreach (XElement entry in XElement.Parse(text).Elements(Atom + "entry"))
                        m_albumList.Add(new StringTupple((string)entry.Element(Atom + "title"), (string)entry.Element(GPhoto + "id")));
                }
                onAlbumListLoaded(status == 200);
            });
        }

        public override void AddAlbum(string name)
        {
            // The category term marks the new entry as an album.
            var entry = new XElement(Atom + "entry",
                new XElement(Atom + "title", new XAttribute("type", "text"), name),
                new XElement(Atom + "category", new XAttribute("scheme", "http://schemas.google.com/g/2005#kind"), new XAttribute("term", "http://schemas.google.com/photos/2007#album")));
            // Creation answers 201; anything else yields the empty id and so the default album.
            sendRequest("POST", FeedUrl, "application/atom+xml", Encoding.UTF8.GetBytes(entry.ToString()), authorization, false, (status, text) =>
                onAlbumAdded(status == 201 ? (string)XElement.Parse(text).Element(GPhoto + "id") : ""));
        }

        /// <summary>
        /// Sends the photo's description as an Atom entry and the photo itself, together as multipart/related.
        /// </summary>
        public override void UploadPhoto(string fileName, string albumId, string message)
        {
            var entry = new XElement(Atom + "entry",
                new XElement(Atom + "title", fileName),
                new XElement(Atom + "summary", message),
                new XElement(Atom + "category", new XAttribute("scheme", "http://schemas.google.com/g/2005#kind"), new XAttribute("term", "http://schemas.google.com/photos/2007#photo")));
            // The boundary is built from the session id, so every upload in a session uses the
            // same one.
            string boundary = "END_OF_PART_" + m_sessionId;
            var body = new MemoryStream();
            // The text before the first boundary is a preamble. The first part is the Atom entry,
            // and the second part is declared as JPEG whatever the file holds.
            writeText(body, "Media multipart posting\r\n--" + boundary + "\r\nContent-Type: application/atom+xml\r\n\r\n" + entry + "\r\n--" + boundary + "\r\nContent-Type: image/jpeg\r\n\r\n");
            byte[] photo = readPhoto(fileName);
            body.Write(photo, 0, photo.Length);
            // The closing boundary ends in "--", which tells the server no parts follow.
            writeText(body, "\r\n--" + boundary + "--\r\n");
            string url = FeedUrl + "/albumid/" + (albumId == "" ? "default" : albumId);
            // Progress is reported because this body holds the whole photo, and the boundary is
            // quoted in the content type.
            sendRequest("POST", url, "multipart/related; boundary=\"" + boundary + "\"", body.ToArray(), authorization, true, (status, text) => onPhotoUploaded(status == 201));
        }
    }
}
