/*
 * Runs FlickR over the OAuth 1.0a base class. Every REST call goes through callMethod, which adds
 * the JSON format arguments, signs the request with the current token and secret, and turns
 * FlickR's own error answer into an HTTP-like status. That way checkToken and the album code read
 * it like any other service. Uploads go to a separate endpoint that answers in XML. Adding the
 * photo to a photoset is a second call, made only after the upload succeeds. AddAlbum is not
 * overridden, so asking for a new album reports the empty id.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace CameraTools
{
    /// <summary>
    /// FlickR: OAuth 1.0a sign-in, the photosets as albums, and upload, then the photo added to the chosen photoset.
    /// </summary>
    public class FlickREngine : OAuthEngine
    {
        private const string RestUrl = "https://api.flickr.com/services/rest";
        private const string UploadUrl = "https://up.flickr.com/services/upload/";

        /// <summary>
        /// Token requests use GET, and "&amp;perms=write" is appended to the authorise page so that
        /// the grant allows uploads.
        /// </summary>
        public FlickREngine(string token, string secret, string apiKey, string apiSecret, string helperUrl)
            : base(token, secret, apiKey, apiSecret, helperUrl, "https://www.flickr.com/services/oauth/", "GET", "&perms=write")
        {
        }

        /// <summary>
        /// Calls a REST method; FlickR answers an error with stat "fail", which is handed on as 401 for a refused token.
        /// </summary>
        private void callMethod(string httpMethod, string method, Dictionary<string, string> arguments, Action<int, JObject> done)
        {
            // These keys are written into the caller's dictionary, and they must be in place
            // before signing because the signature covers every argument.
            arguments["method"] = method;
            arguments["format"] = "json";
            arguments["nojsoncallback"] = "1";
            signedRequest(httpMethod, RestUrl, arguments, null, (status, text) =>
            {
                JObject answer = status == 200 ? JObject.Parse(text) : null;
                if (answer != null && (string)answer["stat"] != "ok")
                    status = (int)answer["code"] == 98 ? 401 : 500;
                done(status, answer);
            });
        }

        protected override void verifyToken(Action<int> done)
        {
            // flickr.test.login succeeds only with a token that FlickR accepts, so its status is
            // enough.
            callMethod("GET", "flickr.test.login", new Dictionary<string, string>(), (status, answer) => done(status));
        }

        public override void LoadAlbumList()
        {
            callMethod("GET", "flickr.photosets.getList", new Dictionary<string, string>(), (status, answer) =>
            {
                m_albumList = new List<StringTupple>();
                if (status == 200)
                {
                    // A photoset's title is nested as an object whose text sits under "_content".
                    foreach (JToken set in answer["photosets"]["photoset"])
                        m_albumList.Add(new StringTupple((string)set["title"]["_content"], (string)set["id"]));
                }
                onAlbumListLoaded(status == 200);
            });
        }

        public override void UploadPhoto(string fileName, string albumId, string message)
        {
            var fields = new Dictionary<string, string> { { "title", fileName }, { "description", message } };
            // The signature covers the title and description fields but not the photo. It is
            // computed before the multipart body is built.
            var headers = new Dictionary<string, string> { { "Authorization", authorization("POST", UploadUrl, fields, null) } };
            uploadMultipart(UploadUrl, fields, "photo", fileName, headers, (status, text) =>
            {
                XElement answer = status == 200 ? XElement.Parse(text) : null;
                // The upload answers XML whose root has a stat attribute and, on success, a
                // photoid element.
                if (answer == null || (string)answer.Attribute("stat") != "ok")
                {
                    onPhotoUploaded(false);
                }
                else if (albumId == "")
                {
                    onPhotoUploaded(true);
                }
                else
                {
                    var arguments = new Dictionary<string, string> { { "photoset_id", albumId }, { "photo_id", (string)answer.Element("photoid") } };
                    // Here success depends on the addPhoto call as well: if it fails, false is
                    // reported even though the photo itself was uploaded.
                    callMethod("POST", "flickr.photosets.addPhoto", arguments, (added, result) => onPhotoUploaded(added == 200));
                }
            });
        }
    }
}
