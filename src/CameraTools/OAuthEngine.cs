/*
 * Holds the OAuth 1.0a machinery that the Twitter and FlickR engines share. Sign-in runs in two
 * calls over shared fields. signIn clears the token and secret, gets a request token with the
 * helper page as callback, and opens the authorise page. Once the helper page holds oauth_token
 * and oauth_verifier, finishSignIn signs the access_token request with the request token and its
 * secret, then keeps the access token and secret. Every request after that goes through
 * signedRequest. Its header comes from authorization, which signs with the consumer secret and
 * whatever m_token and m_secret hold at that moment, so the order of these assignments matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CameraTools
{
    /// <summary>
    /// A service that signs in with OAuth 1.0a: a request token with the helper page as callback, the service's
    /// authorise page, then the access token and secret. Requests are signed with HMAC-SHA1.
    /// </summary>
    public abstract class OAuthEngine : WebserviceBase
    {
        /// <summary>
        /// The token secret that pairs with m_token as the second half of the signing key. It is
        /// empty from the start of a sign-in until the access token arrives.
        /// </summary>
        public string m_secret;

        private readonly string m_consumerKey;
        private readonly string m_consumerSecret;
        private readonly string m_oauthUrl;
        private readonly string m_tokenMethod;
        private readonly string m_authorizeParameters;
        /// <summary>
        /// Carries the request token's secret from signIn to finishSignIn, since m_secret stays
        /// empty in between.
        /// </summary>
        private string m_requestTokenSecret = "";

        /// <param name="oauthUrl">Where request_token, authorize and access_token are.</param>
        /// <param name="tokenMethod">The HTTP method that the service takes for its token requests.</param>
        /// <param name="authorizeParameters">What the authorise page takes besides the request token.</param>
        protected OAuthEngine(string token, string secret, string consumerKey, string consumerSecret, string helperUrl, string oauthUrl, string tokenMethod, string authorizeParameters)
            : base(token, helperUrl)
        {
            m_secret = secret;
            m_consumerKey = consumerKey;
            m_consumerSecret = consumerSecret;
            m_oauthUrl = oauthUrl;
            m_tokenMethod = tokenMethod;
            m_authorizeParameters = authorizeParameters;
        }

        protected override void signIn()
        {
            // With both cleared, authorization leaves oauth_token out and signs with an empty
            // token secret, which is what the request-token step takes.
            m_token = "";
            m_secret = "";
            // oauth_callback is passed as an OAuth parameter, so it goes into the header and the
            // signature rather than the body.
            signedRequest(m_tokenMethod, m_oauthUrl + "request_token", new Dictionary<string, string>(), new Dictionary<string, string> { { "oauth_callback", sessionUrl } }, (status, text) =>
            {
                Dictionary<string, string> answer = parseQuery(text);
                // On failure TockenChecked reports false and no page opens.
                if (status != 200 || !answer.ContainsKey("oauth_token_secret"))
                {
                    onTockenChecked(false);
                    return;
                }
                m_requestTokenSecret = answer["oauth_token_secret"];
                // m_authorizeParameters is appended as it stands, so it must begin with "&" or be
                // empty.
                onOpenWebsite(m_oauthUrl + "authorize?oauth_token=" + escape(answer["oauth_token"]) + m_authorizeParameters);
            });
        }

        protected override void finishSignIn(Dictionary<string, string> signInResult, Action<bool> done)
        {
            // Without both keys the helper page holds no approval for this session.
            if (!signInResult.ContainsKey("oauth_token") || !signInResult.ContainsKey("oauth_verifier"))
            {
                done(false);
                return;
            }
            // The request token and its secret must be in place before signing, since
            // authorization reads them to sign the access_token call.
            m_token = signInResult["oauth_token"];
            m_secret = m_requestTokenSecret;
            signedRequest(m_tokenMethod, m_oauthUrl + "access_token", new Dictionary<string, string>(), new Dictionary<string, string> { { "oauth_verifier", signInResult["oauth_verifier"] } }, (status, text) =>
            {
                Dictionary<string, string> answer = parseQuery(text);
                bool signedIn = status == 200 && answer.ContainsKey("oauth_token") && answer.ContainsKey("oauth_token_secret");
                // On failure both are cleared, so the next checkToken starts a fresh sign-in
                // instead of checking the request token.
                m_token = signedIn ? answer["oauth_token"] : "";
                m_secret = signedIn ? answer["oauth_token_secret"] : "";
                done(signedIn);
            });
        }

        /// <summary>
        /// Sends the arguments in the query (GET) or as a form (POST), signed in the Authorization header.
        /// </summary>
        protected void signedRequest(string method, string url, Dictionary<string, string> arguments, Dictionary<string, string> oauthParameters, Action<int, string> done)
        {
            var headers = new Dictionary<string, string> { { "Authorization", authorization(method, url, arguments, oauthParameters) } };
            // A GET without arguments sends the bare URL; otherwise the arguments go in the query.
            // Any other method sends them as a form body, which may be empty.
            if (method == "GET")
                sendRequest(method, arguments.Count == 0 ? url : url + "?" + formEncode(arguments), null, null, headers, false, done);
            else
                sendRequest(method, url, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(formEncode(arguments)), headers, false, done);
        }

        /// <summary>
        /// The OAuth Authorization header for a request with these arguments, signed with the consumer and token secrets.
        /// </summary>
        protected string authorization(string method, string url, Dictionary<string, string> arguments, Dictionary<string, string> oauthParameters)
        {
            // The caller's OAuth parameters are copied, and a null stands for none.
            var oauth = new Dictionary<string, string>(oauthParameters ?? new Dictionary<string, string>())
            {
                { "oauth_consumer_key", m_consumerKey },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
                { "oauth_version", "1.0" },
            };
            // An empty token is left out altogether, as the request-token step needs.
            if (!String.IsNullOrEmpty(m_token))
                oauth["oauth_token"] = m_token;

            // Each key and value is escaped, and the "key=value" strings are sorted ordinally as
            // whole strings: "b=2" and "a=1" give "a=1&b=2". The signature is not yet among them,
            // so it is not signed.
            string parameters = String.Join("&", arguments.Concat(oauth)
                .Select(p => escape(p.Key) + "=" + escape(p.Value))
                .OrderBy(p => p, StringComparer.Ordinal));
            // The URL is used as given, so any query arguments must come through arguments to be
            // counted in the signature.
            string baseString = method + "&" + escape(url) + "&" + escape(parameters);
            // The key is the escaped consumer secret, "&", and the escaped token secret. With no
            // token secret the key ends in "&".
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(escape(m_consumerSecret) + "&" + escape(m_secret ?? ""))))
            {
                oauth["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(baseString)));
            }
            // The header lists every OAuth parameter, signature included, each escaped and quoted;
            // the request arguments are not in it.
            return "OAuth " + String.Join(", ", oauth.Select(p => escape(p.Key) + "=\"" + escape(p.Value) + "\""));
        }
    }
}
