/*
 * Tests the web upload page against a server started for each test. A shot is taken, its preview
 * opens the upload page, a service is chosen from listBoxSelection and sign-in is confirmed with
 * OK; then an album and a message are sent. The server records each upload as service, album and
 * message, and the tests also check the stored tokens, the resized image file and the list items.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using StandIn;
using WebServices;
using Xunit;

namespace CameraTools.Tests
{
    public class WebuploadPageTests : PhoneTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server.
        /// </summary>
        private readonly StandInServer m_server = StandInServer.Start(Path.Combine(Path.GetTempPath(), "CameraToolsTests", "WebServices"));

        public WebuploadPageTests()
        {
            PhoneDriver.WebServer = m_server.Address;
        }

        public override void Dispose()
        {
            // The app is quit before the server goes, and the driver forgets the address, so later
            // tests do not reach a disposed server.
            base.Dispose();
            PhoneDriver.WebServer = null;
            m_server.Dispose();
        }

        private static void OpenUploadPage(params (string Key, object Value)[] settings)
        {
            Preset(settings);
            Start();
            // The default 10 s preview timeout keeps the preview page open long enough to tap
            // btnUpload.
            PhoneDriver.Tap("imgTakePic");
            PhoneDriver.Tap("btnUpload");
        }

        /// <summary>Chooses the service; without a token its sign-in page opens, and OK picks up the token.</summary>
        private static void ChooseService(int index, bool signIn = true)
        {
            PhoneDriver.Choose("listBoxSelection", index);
            if (signIn)
            {
                Assert.Equal(Visibility.Visible, Find<Microsoft.Phone.Controls.WebBrowser>("webBrowser1").Visibility);
                PhoneDriver.Tap("btnOk");
            }
        }

        private static string[] Items() => ((System.Collections.Generic.IEnumerable<StringTupple>)Find<ListBox>("listBoxSelection").ItemsSource).Select(t => t.name).ToArray();

        private static void SendMessage(string message)
        {
            PhoneDriver.Type("textBoxMsg", message);
            PhoneDriver.Tap("btnOk");
        }

        private static int UploadWidth()
        {
            // Decodes the image file that the upload page stored in isolated storage; LoadJpeg
            // gives the bitmap the file's own size.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var file = store.OpenFile("webuploadimage.jpg", FileMode.Open))
            {
                var bitmap = new WriteableBitmap(1, 1);
                bitmap.LoadJpeg(file);
                return bitmap.PixelWidth;
            }
        }

        [Fact]
        public void PhotoIsResizedToChosenSizeButNeverEnlarged()
        {
            OpenUploadPage(("webuploadResizeIdx", 5));
            // Size index 5 brings the 1280-wide shot down to 640, while index 1 leaves it at 1280
            // rather than enlarging it.
            Assert.Equal(640, UploadWidth());
            OpenUploadPage(("webuploadResizeIdx", 1));
            Assert.Equal(1280, UploadWidth());

            PhoneDriver.Back();
            // The upload page reads the static MainPage.currentImage, so the portrait 960 × 1280
            // bitmap set here is what the next upload tap resizes, and it comes out 900 wide.
            MainPage.currentImage = new WriteableBitmap(960, 1280);
            PhoneDriver.Tap("btnUpload");
            Assert.Equal(900, UploadWidth());
        }

        [Fact]
        public void FacebookSignsInAddsAlbumAndUploads()
        {
            OpenUploadPage();
            ChooseService(0);
            Assert.Equal(new[] { "Default album", "Add album", "Holidays" }, Items());
            Assert.NotEqual("", Settings["m_fbToken"]);

            // Index 1 adds an album: the first message names it, then the box is refilled with the
            // default post text and the second message becomes the caption.
            PhoneDriver.Choose("listBoxSelection", 1);
            SendMessage("Trip");
            Assert.Equal("Posted with CameraTools http://s.example/cameratools", Find<TextBox>("textBoxMsg").Text);
            SendMessage("At the lake");

            StandInServer.Upload upload = Assert.Single(m_server.Uploads);
            Assert.Equal(("facebook", "Trip", "At the lake"), (upload.Service, upload.Album, upload.Message));
            // After the upload the list shows the services again.
            Assert.Equal(new[] { "Facebook", "FlickR", "Picasa", "TwitPic" }, Items());
        }

        [Fact]
        public void FlickRListsPhotosetsWithoutExtrasAndAddsPhotoToChosenOne()
        {
            OpenUploadPage();
            ChooseService(1);
            // Only the album is listed, without default or add entries.
            Assert.Equal(new[] { "Holidays" }, Items());
            Assert.NotEqual("", Settings["m_flickrSecret"]);
            PhoneDriver.Choose("listBoxSelection", 0);
            SendMessage("Sunset");

            StandInServer.Upload upload = Assert.Single(m_server.Uploads);
            Assert.Equal(("flickr", "Holidays", "Sunset"), (upload.Service, upload.Album, upload.Message));
        }

        [Fact]
        public void PicasaKeepsTokenAndPreselectsLastAlbum()
        {
            OpenUploadPage();
            ChooseService(2);
            PhoneDriver.Choose("listBoxSelection", 2);
            SendMessage("First");

            // The token kept from the first sign-in skips the browser, and the list preselects the
            // album used last.
            ChooseService(2, signIn: false);
            Assert.Equal(2, Find<ListBox>("listBoxSelection").SelectedIndex);
            PhoneDriver.Choose("listBoxSelection", 0);
            SendMessage("Second");

            // Index 0, the default album, is sent with an empty album name.
            Assert.Equal(new[] { ("Holidays", "First"), ("", "Second") }, m_server.Uploads.Select(u => (u.Album, u.Message)));
        }

        [Fact]
        public void TwitPicGoesStraightToMessageCutTo125Characters()
        {
            OpenUploadPage();
            // This service shows no album list, and a 200-character message is cut to 125.
            ChooseService(3);
            SendMessage(new string('x', 200));

            StandInServer.Upload upload = Assert.Single(m_server.Uploads);
            Assert.Equal(("twitpic", 125), (upload.Service, upload.Message.Length));
        }

        [Fact]
        public void RefusedSavedTokenLeadsToNewSignIn()
        {
            OpenUploadPage(("m_fbToken", "expired"));
            // The saved token is refused, so the sign-in page is fetched again and a fresh token
            // replaces the old one.
            ChooseService(0);
            Assert.Contains(PhoneDriver.Log, l => l.StartsWith("web page http://webservices.example/fbauth_cameratools.php?sid=") && l.EndsWith("(200)"));
            Assert.Equal(new[] { "Default album", "Add album", "Holidays" }, Items());
            Assert.NotEqual("expired", Settings["m_fbToken"]);
        }

        [Fact]
        public void FailedUploadShowsMessageAndCancelGoesBackToServices()
        {
            OpenUploadPage();
            ChooseService(3);
            PhoneDriver.Tap("btnCancel");
            Assert.Equal(new[] { "Facebook", "FlickR", "Picasa", "TwitPic" }, Items());

            ChooseService(3, signIn: false);
            // Disposing the server makes the next upload fail; the error box is answered OK, and
            // the list comes back.
            m_server.Dispose();
            AnswerMessageBoxes(MessageBoxResult.OK);
            SendMessage("Lost");
            Assert.Contains("message box \"Error\": Error while uploading photo! [OK]", PhoneDriver.Log);
            Assert.Equal(Visibility.Visible, Find<ListBox>("listBoxSelection").Visibility);
        }
    }
}
