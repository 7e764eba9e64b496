// Stand-in for the web services that the upload page talks to: Facebook (sign-in dialog, Graph API), FlickR (OAuth
// 1.0a, REST API, upload API), Google (OAuth 2.0, token info) with Picasa Web Albums, Twitter (OAuth 1.0a, verify
// credentials) with TwitPic's upload API, and the project's own sign-in helper pages on webservices.example. One small
// HTTP server on 127.0.0.1 tells them apart by the host each request was sent to. Sign-in pages approve at once and
// send the browser on to the helper (sign-in is not rebuilt); tokens and secrets are issued and checked, and an unknown
// one is refused; albums are kept and created; uploaded photos are kept as files with their message and album, and
// listed in uploads.log. Each answer comes in its service's own format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace WebServices
{
    public sealed class StandInServer : IDisposable
    {
        public sealed record Upload(string Service, string Album, string Message, string File);

        private sealed record Answer(int Status, string ContentType, string Body, string Location = null);

        private sealed class RequestToken
        {
            public string Secret;
            public string Callback;
            public string Verifier;
        }

        /// <summary>The app as registered with each service: its key and secret.</summary>
        private static readonly Dictionary<string, string> s_apps = new Dictionary<string, string>
        {
            { "YOUR_FACEBOOK_APP_ID", "YOUR_FACEBOOK_APP_SECRET" },
            { "YOUR_FLICKR_API_KEY", "YOUR_FLICKR_API_SECRET" },
            { "YOUR_GOOGLE_CLIENT_ID", "YOUR_GOOGLE_CLIENT_SECRET" },
            { "YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET" },
            { "YOUR_TWITPIC_API_KEY", "" },
        };

        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace GPhoto = "http://schemas.google.com/photos/2007";

        private readonly object m_lock = new object();
        private readonly WebApplication m_app;
        private readonly string m_folder;
        private readonly Dictionary<string, string> m_codes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_tokenSecrets = new Dictionary<string, string>();
        private readonly Dictionary<string, RequestToken> m_requestTokens = new Dictionary<string, RequestToken>();
        private readonly Dictionary<string, string> m_signIns = new Dictionary<string, string>();
        private readonly Dictionary<string, List<KeyValuePair<string, string>>> m_albums = new Dictionary<string, List<KeyValuePair<string, string>>>();
        private readonly Dictionary<string, Upload> m_photos = new Dictionary<string, Upload>();
        private int m_nextId = 1000;

        private StandInServer(string folder)
        {
            m_folder = folder;
            Directory.CreateDirectory(folder);
            foreach (string service in new[] { "facebook", "flickr", "picasa" })
            {
                m_albums[service] = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(NewId(), "Holidays") };
            }
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            m_app = builder.Build();
            m_app.Run(Handle);
            m_app.StartAsync().Wait();
            Address = new Uri(m_app.Urls.First());
        }

        /// <summary>Starts the server; uploaded photos and uploads.log go to the folder.</summary>
        public static StandInServer Start(string folder) => new StandInServer(folder);

        public Uri Address { get; }

        public List<Upload> Uploads
        {
            get { lock (m_lock) { return m_photos.Values.ToList(); } }
        }

        public void Dispose()
        {
            m_app.StopAsync().Wait();
        }

        private string NewId() => (m_nextId++).ToString();

        private async Task Handle(HttpContext context)
        {
            HttpRequest request = context.Request;
            var args = request.Query.ToDictionary(p => p.Key, p => p.Value.ToString());
            IFormFile file = null;
            XElement entry = null;
            byte[] media = null;
            if (request.HasFormContentType)
            {
                IFormCollection form = await request.ReadFormAsync();
                foreach (var field in form)
                {
                    args[field.Key] = field.Value.ToString();
                }
                file = form.Files.FirstOrDefault();
            }
            else if (request.ContentType != null && request.ContentType.StartsWith("multipart/related"))
            {
                var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value, request.Body);
                entry = XElement.Parse(await new StreamReader((await reader.ReadNextSectionAsync()).Body).ReadToEndAsync());
                var photo = new MemoryStream();
                await (await reader.ReadNextSectionAsync()).Body.CopyToAsync(photo);
                media = photo.ToArray();
            }
            else if (request.ContentType == "application/atom+xml")
            {
                entry = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            }
            if (file != null)
            {
                var photo = new MemoryStream();
                await file.CopyToAsync(photo);
                media = photo.ToArray();
            }

            Answer answer;
            lock (m_lock)
            {
                answer = Route(request.Host.Host, request.Method, request.Path.Value, args, request.Headers, entry, media);
            }
            context.Response.StatusCode = answer.Status;
            context.Response.ContentType = answer.ContentType;
            if (answer.Location != null)
            {
                context.Response.Headers.Location = answer.Location;
            }
            await context.Response.WriteAsync(answer.Body);
        }

        private Answer Route(string host, string method, string path, Dictionary<string, string> args, IHeaderDictionary headers, XElement entry, byte[] media)
        {
            string authorization = headers.Authorization.ToString();
            switch (host + path)
            {
                case "www.facebook.com/dialog/oauth":
                    return Approve("facebook", args, "code", null);
                case "graph.facebook.com/me":
                    return Facebook(args, () => Json(new { id = "100001", name = "Phone User" }));
                case "graph.facebook.com/me/albums" when method == "GET":
                    return Facebook(args, () => Json(new { data = m_albums["facebook"].Select(a => new { id = a.Key, name = a.Value }) }));
                case "graph.facebook.com/me/albums":
                    return Facebook(args, () => Json(new { id = AddAlbum("facebook", args["name"]) }));
                // Photos sent to me/photos are kept with no album here, where Facebook puts them
                // in an album of the app.
                case var graph when host == "graph.facebook.com" && path.EndsWith("/photos"):
                    string album = path.Split('/')[1];
                    return Facebook(args, () => album != "me" && AlbumName("facebook", album) == null ? FacebookError(400, "Unsupported post request.")
                        : Json(new { id = Keep("facebook", album == "me" ? "" : album, args["message"], media), post_id = NewId() }));

                case "accounts.google.com/o/oauth2/auth":
                    return Approve("picasa", args, "code", args["state"]);
                case "accounts.google.com/o/oauth2/token":
                    // grant_type is not read here, where Google requires authorization_code for
                    // this exchange.
                    bool granted = m_codes.Remove(args["code"] + " " + args["redirect_uri"], out string client) && client == args["client_id"]
                        && s_apps.TryGetValue(client, out string clientSecret) && clientSecret == args["client_secret"];
                    return granted ? Json(new { access_token = Issue("picasa"), token_type = "Bearer", expires_in = 3600 }) : Json(new { error = "invalid_grant" }, 400);
                case "www.googleapis.com/oauth2/v1/tokeninfo":
                    // Tokens issued here stay valid until the server stops, whatever the
                    // expires_in of 3600 seconds says; Google's expire.
                    return Owner(args["access_token"]) == "picasa" ? Json(new { audience = "YOUR_GOOGLE_CLIENT_ID", scope = "https://picasaweb.google.com/data/", expires_in = 3600 })
                        : Json(new { error = "invalid_token" }, 400);
                case var feed when host == "picasaweb.google.com" && path.StartsWith("/data/feed/api/user/default"):
                    return Picasa(method, path, authorization, entry, media);

                case "www.flickr.com/services/oauth/request_token":
                case "api.twitter.com/oauth/request_token":
                    return RequestTokenFor(method, host + path, args, authorization);
                case "www.flickr.com/services/oauth/authorize":
                case "api.twitter.com/oauth/authorize":
                    return m_requestTokens.TryGetValue(args["oauth_token"], out RequestToken pending)
                        ? Redirect(pending.Callback, "oauth_token=" + args["oauth_token"] + "&oauth_verifier=" + (pending.Verifier = Guid.NewGuid().ToString("N")))
                        : Page(400, "Unknown request token.");
                case "www.flickr.com/services/oauth/access_token":
                case "api.twitter.com/oauth/access_token":
                    return AccessToken(method, host, path, args, authorization);
                case "api.flickr.com/services/rest":
                    return FlickrMethod(method, args, authorization);
                case "up.flickr.com/services/upload/":
                    args.Remove("photo");
                    return Signed(method, host + path, args, authorization, "flickr") ? Xml(new XElement("photoid", Keep("flickr", "", args["description"], media)))
                        : Xml(new XElement("err", new XAttribute("code", 98), new XAttribute("msg", "Invalid auth token")), "fail");
                case "api.twitter.com/1.1/account/verify_credentials.json":
                    return Signed(method, host + path, args, authorization, "twitpic") ? Json(new { id = 200001, screen_name = "phoneuser" }) : TwitterError();
                case "api.twitpic.com/2/upload.json":
                    string provider = headers["X-Auth-Service-Provider"].ToString();
                    // The echoed header is checked here against the tokens this server issued,
                    // where TwitPic hands it to the provider, Twitter, to check.
                    bool echoed = args.GetValueOrDefault("key") == "YOUR_TWITPIC_API_KEY" && provider == "https://api.twitter.com/1.1/account/verify_credentials.json"
                        && Signed("GET", provider.Substring(8), new Dictionary<string, string>(), headers["X-Verify-Credentials-Authorization"].ToString(), "twitpic");
                    if (!echoed)
                    {
                        return Json(new { errors = new[] { new { code = 401, message = "Could not authenticate you (header rejected by twitter)." } } }, 401);
                    }
                    string id = Keep("twitpic", "", args["message"], media);
                    return Json(new { id, text = args["message"], url = "http://twitpic.com/" + id, user = new { id = 200001, screen_name = "phoneuser" } });

                case "webservices.example/fbauth_cameratools.php":
                case "webservices.example/flickr_cameratools.php":
                case "webservices.example/picasa_cameratools.php":
                case "webservices.example/twitpic_cameratools.php":
                    return Helper(path, args);
                default:
                    return Page(404, "Not found: " + host + path);
            }
        }

        /// <summary>A sign-in page that approves at once: a one-time code, and the browser sent on to the app's redirect.</summary>
        private Answer Approve(string service, Dictionary<string, string> args, string codeName, string state)
        {
            // Any redirect_uri is accepted here, where the services accept only addresses
            // registered for the app.
            if (!s_apps.ContainsKey(args.GetValueOrDefault("client_id", "")))
            {
                return Page(400, "Unknown app.");
            }
            string code = Guid.NewGuid().ToString("N");
            m_codes[code + " " + args["redirect_uri"]] = args["client_id"];
            return Redirect(args["redirect_uri"], codeName + "=" + code + (state == null ? "" : "&state=" + state));
        }

        /// <summary>
        /// The project's helper page: the sign-in ends here with its results, which it keeps for the session (Facebook's code
        /// it turns into a token with the app's secret); asked with the session alone, it hands them over.
        /// </summary>
        private Answer Helper(string path, Dictionary<string, string> args)
        {
            string session = path + " " + args.GetValueOrDefault("sid", args.GetValueOrDefault("state"));
            args.Remove("sid");
            args.Remove("state");
            if (args.Count == 0)
            {
                return new Answer(200, "text/plain", m_signIns.GetValueOrDefault(session, ""));
            }
            if (path == "/fbauth_cameratools.php")
            {
                string redirect = "http://webservices.example/fbauth_cameratools.php?sid=" + session.Split(' ')[1];
                if (!m_codes.Remove(args["code"] + " " + redirect, out string app) || app != "YOUR_FACEBOOK_APP_ID")
                {
                    return Page(400, "The sign-in failed.");
                }
                args = new Dictionary<string, string> { { "access_token", Issue("facebook") } };
            }
            m_signIns[session] = string.Join("&", args.Select(a => a.Key + "=" + Uri.EscapeDataString(a.Value)));
            return Page(200, "Signed in. Go back to CameraTools and tap OK.");
        }

        private string Issue(string service, string secret = null)
        {
            string token = Guid.NewGuid().ToString("N");
            m_tokens[token] = service;
            if (secret != null)
            {
                m_tokenSecrets[token] = secret;
            }
            return token;
        }

        private string Owner(string token) => token != null && m_tokens.TryGetValue(token, out string service) ? service : null;

        private string AddAlbum(string service, string name)
        {
            string id = NewId();
            m_albums[service].Add(new KeyValuePair<string, string>(id, name));
            return id;
        }

        private string AlbumName(string service, string id) => m_albums[service].FirstOrDefault(a => a.Key == id).Value;

        /// <summary>Keeps an uploaded photo as a file, with its message and album, and lists it in uploads.log.</summary>
        private string Keep(string service, string albumId, string message, byte[] media)
        {
            string id = NewId();
            string file = Path.Combine(m_folder, service + "-" + id + ".jpg");
            File.WriteAllBytes(file, media);
            var upload = new Upload(service, albumId == "" ? "" : AlbumName(service, albumId), message, file);
            m_photos[id] = upload;
            File.AppendAllText(Path.Combine(m_folder, "uploads.log"), string.Join("\t", upload.Service, upload.Album, upload.File, upload.Message.Replace('\n', ' ')) + "\n");
            return id;
        }

        private Answer Facebook(Dictionary<string, string> args, Func<Answer> call)
        {
            return Owner(args.GetValueOrDefault("access_token")) == "facebook" ? call() : FacebookError(400, "Invalid OAuth access token.");
        }

        private static Answer FacebookError(int status, string message) => Json(new { error = new { message, type = "OAuthException", code = 190 } }, status);

        private Answer Picasa(string method, string path, string authorization, XElement entry, byte[] media)
        {
            if (!authorization.StartsWith("Bearer ") || Owner(authorization.Substring(7)) != "picasa")
            {
                return new Answer(401, "text/html", "Token invalid - Invalid token: Token not found");
            }
            var albums = m_albums["picasa"];
            string[] parts = path.Split('/');
            if (method == "GET")
            {
                return AtomAnswer(new XElement(Atom + "feed", albums.Select(a => AtomEntry(a.Key, a.Value, null))), 200);
            }
            if (parts.Length == 6)
            {
                return AtomAnswer(AtomEntry(AddAlbum("picasa", (string)entry.Element(Atom + "title")), (string)entry.Element(Atom + "title"), null), 201);
            }
            string album = parts[7] == "default" ? "" : parts[7];
            if (album != "" && AlbumName("picasa", album) == null)
            {
                return new Answer(404, "text/html", "No album found.");
            }
            string summary = (string)entry.Element(Atom + "summary");
            return AtomAnswer(AtomEntry(Keep("picasa", album, summary, media), (string)entry.Element(Atom + "title"), summary), 201);
        }

        private static XElement AtomEntry(string id, string title, string summary) =>
            new XElement(Atom + "entry", new XElement(GPhoto + "id", id), new XElement(Atom + "title", title), summary == null ? null : new XElement(Atom + "summary", summary));

        private Answer RequestTokenFor(string method, string url, Dictionary<string, string> args, string authorization)
        {
            Dictionary<string, string> oauth = OAuthParameters(authorization);
            if (!Signed(method, url, args, authorization, null) || !oauth.ContainsKey("oauth_callback"))
            {
                return new Answer(401, "text/plain", "oauth_problem=signature_invalid");
            }
            string token = Guid.NewGuid().ToString("N");
            var pending = new RequestToken { Secret = Guid.NewGuid().ToString("N"), Callback = oauth["oauth_callback"] };
            m_requestTokens[token] = pending;
            return new Answer(200, "text/plain", "oauth_callback_confirmed=true&oauth_token=" + token + "&oauth_token_secret=" + pending.Secret);
        }

        private Answer AccessToken(string method, string host, string path, Dictionary<string, string> args, string authorization)
        {
            Dictionary<string, string> oauth = OAuthParameters(authorization);
            string token = oauth.GetValueOrDefault("oauth_token", "");
            if (!m_requestTokens.TryGetValue(token, out RequestToken pending) || pending.Verifier == null || pending.Verifier != oauth.GetValueOrDefault("oauth_verifier")
                || !Signed(method, host + path, args, authorization, null, pending.Secret))
            {
                return new Answer(401, "text/plain", "oauth_problem=token_rejected");
            }
            m_requestTokens.Remove(token);
            string secret = Guid.NewGuid().ToString("N");
            string access = Issue(host == "api.twitter.com" ? "twitpic" : "flickr", secret);
            return new Answer(200, "text/plain", host == "api.twitter.com"
                ? "oauth_token=" + access + "&oauth_token_secret=" + secret + "&user_id=200001&screen_name=phoneuser"
                : "fullname=Phone%20User&oauth_token=" + access + "&oauth_token_secret=" + secret + "&user_nsid=300001%40N01&username=phoneuser");
        }

        private Answer FlickrMethod(string method, Dictionary<string, string> args, string authorization)
        {
            if (!Signed(method, "api.flickr.com/services/rest", args, authorization, "flickr"))
            {
                return Json(new { stat = "fail", code = 98, message = "Invalid auth token" });
            }
            switch (args.GetValueOrDefault("method"))
            {
                case "flickr.test.login":
                    return Json(new { user = new { id = "300001@N01", username = new { _content = "phoneuser" } }, stat = "ok" });
                case "flickr.photosets.getList":
                    return Json(new { photosets = new { photoset = m_albums["flickr"].Select(a => new { id = a.Key, title = new { _content = a.Value } }) }, stat = "ok" });
                case "flickr.photosets.addPhoto" when AlbumName("flickr", args["photoset_id"]) == null:
                    return Json(new { stat = "fail", code = 1, message = "Photoset not found" });
                case "flickr.photosets.addPhoto" when m_photos.TryGetValue(args["photo_id"], out Upload photo):
                    m_photos[args["photo_id"]] = photo with { Album = AlbumName("flickr", args["photoset_id"]) };
                    File.AppendAllText(Path.Combine(m_folder, "uploads.log"), "flickr\t" + AlbumName("flickr", args["photoset_id"]) + "\t" + photo.File + "\t(added to the photoset)\n");
                    return Json(new { stat = "ok" });
                default:
                    return Json(new { stat = "fail", code = 112, message = "Method not found" });
            }
        }

        private static Dictionary<string, string> OAuthParameters(string authorization)
        {
            if (!authorization.StartsWith("OAuth "))
            {
                return new Dictionary<string, string>();
            }
            return authorization.Substring(6).Split(',').Select(p => p.Trim().Split('=', 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1].Trim('"')));
        }

        /// <summary>
        /// Checks an OAuth 1.0a HMAC-SHA1 signature: with an access token of the service when one is named, else with
        /// the given token secret (none for a request token).
        /// </summary>
        private bool Signed(string method, string url, Dictionary<string, string> args, string authorization, string service, string tokenSecret = "")
        {
            Dictionary<string, string> oauth = OAuthParameters(authorization);
            // oauth_timestamp and oauth_nonce enter the signature but are not checked here for age
            // or reuse, and oauth_signature_method is not read; real OAuth 1.0a services check all
            // of them.
            if (!oauth.TryGetValue("oauth_signature", out string signature) || !s_apps.TryGetValue(oauth.GetValueOrDefault("oauth_consumer_key", ""), out string consumerSecret))
            {
                return false;
            }
            if (service != null && (Owner(oauth.GetValueOrDefault("oauth_token")) != service || !m_tokenSecrets.TryGetValue(oauth["oauth_token"], out tokenSecret)))
            {
                return false;
            }
            string parameters = string.Join("&", args.Concat(oauth.Where(p => p.Key != "oauth_signature"))
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)).OrderBy(p => p, StringComparer.Ordinal));
            string baseString = method + "&" + Uri.EscapeDataString("https://" + url) + "&" + Uri.EscapeDataString(parameters);
            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(Uri.EscapeDataString(consumerSecret) + "&" + Uri.EscapeDataString(tokenSecret)));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(baseString))) == signature;
        }

        private static Answer TwitterError() => Json(new { errors = new[] { new { code = 89, message = "Invalid or expired token." } } }, 401);

        private static Answer Json(object value, int status = 200) => new Answer(status, "application/json", JsonSerializer.Serialize(value));

        private static Answer Xml(XElement content, string stat = "ok") => new Answer(200, "text/xml", new XElement("rsp", new XAttribute("stat", stat), content).ToString());

        private static Answer AtomAnswer(XElement content, int status) => new Answer(status, "application/atom+xml", content.ToString());

        private static Answer Page(int status, string text) => new Answer(status, "text/html", "<html><body>" + text + "</body></html>");

        private static Answer Redirect(string target, string query) => new Answer(302, "text/html", "", target + (target.Contains('?') ? "&" : "?") + query);
    }
}
