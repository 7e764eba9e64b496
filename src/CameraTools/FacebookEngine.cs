/*
 * Connects the shared upload code to Facebook's Graph API. Sign-in opens the OAuth dialog with
 * this session's helper page as the redirect. finishSignIn then reads the access_token that the
 * helper page kept and stores it in m_token. Every later call carries m_token as a query parameter
 * or form field. Listing albums, creating one and uploading each send a single request and report
 * through the base class events, counting status 200 as success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CameraTools
{
    /// <summary>
    /// Facebook's Graph API: the sign-in page ends on the helper page, which turns the sign-in into a token; the
    /// albums; album creation; photo upload to an album or to the user's photos.
    /// </summary>
    public class FacebookEngine : WebserviceBase
    {
        private const string GraphUrl = "https://graph.facebook.com/";

        private readonly string m_appId;

        public FacebookEngine(string token, string appId, string helperUrl)
            : base(token, helperUrl)
        {
            m_appId = appId;
        }

        protected override void signIn()
        {
            onOpenWebsite("https://www.facebook.com/dialog/oauth?client_id=" + escape(m_appId) + "&redirect_uri=" + escape(sessionUrl) + "&scope=user_photos,publish_actions");
        }

        protected override void finishSignIn(Dictionary<string, string> signInResult, Action<bool> done)
        {
            string token;
            // Without an access_token key the stored token is left as it was, and done gets false.
            bool signedIn = signInResult.TryGetValue("access_token", out token);
            if (signedIn)
                m_token = token;
            done(signedIn);
        }

        protected override void verifyToken(Action<int> done)
        {
            // Only the status is used: checkToken treats 2xx as a good token, 4xx as a refused one
            // that starts a new sign-in, and anything else, 0 included, as failure.
            sendRequest("GET", GraphUrl + "me?access_token=" + escape(m_token), null, null, null, false, (status, text) => done(status));
        }

        public override void LoadAlbumList()
        {
            sendRequest("GET", GraphUrl + "me/albums?access_token=" + escape(m_token), null, null, null, false, (status, text) =>
            {
                // The list is replaced even when the call fails, so a failed load leaves it empty
                // rather than holding the previous albums.
                m_albumList = new List<StringTupple>();
                if (status == 200)
                {
                    foreach (JToken album in JObject.Parse(text)["data"])
                        m_albumList.Add(new StringTupple((string)album["name"], (string)album["id"]));
                }
                onAlbumListLoaded(status == 200);
            });
        }

        public override void AddAlbum(string name)
        {
            var fields = new Dictionary<string, string> { { "name", name }, { "access_token", m_token } };
            // The token goes in the form body here. On any status but 200 the empty id sends
            // uploads to the default place.
            sendRequest("POST", GraphUrl + "me/albums", "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(formEncode(fields)), null, false, (status, text) =>
                onAlbumAdded(status == 200 ? (string)JObject.Parse(text)["id"] : ""));
        }

        public override void UploadPhoto(string fileName, string albumId, string message)
        {
            var fields = new Dictionary<string, string> { { "message", message }, { "access_token", m_token } };
            // An empty album id posts to me/photos. The photo travels in the "source" part.
            uploadMultipart(GraphUrl + (albumId == "" ? "me" : albumId) + "/photos", fields, "source", fileName, null, (status, text) => onPhotoUploaded(status == 200));
        }
    }
}
