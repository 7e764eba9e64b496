/*
 * Signs in through Twitter's OAuth 1.0a endpoints, with POST token requests and nothing added to
 * the authorise page. Uploads go to TwitPic through OAuth Echo: the engine signs a Twitter
 * verify_credentials call and hands that header and URL to TwitPic, which makes the call itself.
 * Albums are not overridden, so the list is empty, AddAlbum yields the empty id, and UploadPhoto
 * ignores albumId.
 */
using System;
using System.Collections.Generic;

namespace CameraTools
{
    /// <summary>
    /// TwitPic: signs in to Twitter with OAuth 1.0a, and uploads through TwitPic's API with OAuth Echo, which lets
    /// TwitPic check the Twitter account. TwitPic has no albums.
    /// </summary>
    public class TwitPicEngine : OAuthEngine
    {
        private const string VerifyCredentialsUrl = "https://api.twitter.com/1.1/account/verify_credentials.json";
        private const string UploadUrl = "https://api.twitpic.com/2/upload.json";

        private readonly string m_apiKey;

        public TwitPicEngine(string token, string secret, string apiKey, string consumerKey, string consumerSecret, string helperUrl)
            : base(token, secret, consumerKey, consumerSecret, helperUrl, "https://api.twitter.com/oauth/", "POST", "")
        {
            m_apiKey = apiKey;
        }

        protected override void verifyToken(Action<int> done)
        {
            // The same URL is later signed for the echo, so a token that passes here is one
            // TwitPic can check.
            signedRequest("GET", VerifyCredentialsUrl, new Dictionary<string, string>(), null, (status, text) => done(status));
        }

        public override void UploadPhoto(string fileName, string albumId, string message)
        {
            // The echo is signed as a GET without arguments, the way the call to this URL is made.
            // The upload request itself carries no OAuth Authorization header.
            var headers = new Dictionary<string, string>
            {
                { "X-Auth-Service-Provider", VerifyCredentialsUrl },
                { "X-Verify-Credentials-Authorization", authorization("GET", VerifyCredentialsUrl, new Dictionary<string, string>(), null) },
            };
            // The key is TwitPic's own API key, which is separate from the Twitter consumer key.
            var fields = new Dictionary<string, string> { { "key", m_apiKey }, { "message", message } };
            uploadMultipart(UploadUrl, fields, "media", fileName, headers, (status, text) => onPhotoUploaded(status == 200));
        }
    }
}
