/*
 * Runs the photo upload page as a small state machine that moves the user from choosing a service,
 * through sign-in, album choice and a message, to the upload. On arrival it writes the current
 * capture to "webuploadimage.jpg" in isolated storage, shrunk to the saved size choice, and then
 * shows the service list. A tap on the list builds the matching engine, hooks its callbacks, and
 * asks it to check the stored token. The engine's callbacks, the list taps and the OK button each
 * look at m_state and m_webservice to pick the next screen. Tokens and last-used album ids are
 * kept in isolated storage settings between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Applications.Common;
using System.IO.IsolatedStorage;

namespace CameraTools
{
    public partial class WebuploadPage : PhoneApplicationPage
    {
        private WebserviceBase webEngine;

        /// <summary>
        /// Tells the list tap and OK handlers what the visible list or text box currently means;
        /// None is set while waiting on the engine, so taps and OK presses then do nothing.
        /// </summary>
        private enum EngineState
        {
            None,
            AuthenticationWebsite,
            SelectAlbum,
            QueryAlbumName,
            QueryMessageText,
            SelectWebservice,
        }
        /// <summary>
        /// The order Facebook, FlickR, Picasa, TwitPic matches the list built in
        /// showWebserviceSelection, and the tap handler maps the selected index onto it.
        /// </summary>
        private enum Webservice
        {
            None,
            Facebook,
            FlickR,
            Picasa,
            TwitPic,
        }
        /// <summary>
        /// Written both from UI events and from engine callbacks run through the dispatcher.
        /// </summary>
        EngineState m_state;

        /// <summary>
        /// Each token or secret is stored in the settings under a key equal to its field name, and
        /// it is passed to the engine constructor so a saved sign-in can be reused.
        /// </summary>
        string m_fbToken = "";
        string m_picasaToken = "";
        string m_flickrToken = "";
        string m_flickrSecret = "";
        string m_twitpicToken = "";
        string m_twitpicSecret = "";
        string m_facebookLastAlbumId = "";
        string m_flickrLastAlbumId = "";
        string m_picasaLastAlbumId = "";
        Webservice m_webservice = Webservice.TwitPic;
        /// <summary>
        /// Album id that UploadPhoto receives; an empty string means the service's default album.
        /// </summary>
        string m_albumId = "";

        /// <summary>
        /// Any settings key that is missing leaves the matching field as the empty string, so a
        /// first run starts with no tokens.
        /// </summary>
        public WebuploadPage()
        {
            m_state = EngineState.None;

            InitializeComponent();

            // load settings from isolated store
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains("m_fbToken"))
                m_fbToken = (string)settings["m_fbToken"];
            if (settings.Contains("m_facebookLastAlbumId"))
                m_facebookLastAlbumId = (string)settings["m_facebookLastAlbumId"];
            if (settings.Contains("m_flickrToken"))
                m_flickrToken = (string)settings["m_flickrToken"];
            if (settings.Contains("m_flickrSecret"))
                m_flickrSecret = (string)settings["m_flickrSecret"];
            if (settings.Contains("m_flickrLastAlbumId"))
                m_flickrLastAlbumId = (string)settings["m_flickrLastAlbumId"];
            if (settings.Contains("m_picasaToken"))
                m_picasaToken = (string)settings["m_picasaToken"];
            if (settings.Contains("m_picasaLastAlbumId"))
                m_picasaLastAlbumId = (string)settings["m_picasaLastAlbumId"];
            if (settings.Contains("m_twitpicToken"))
                m_twitpicToken = (string)settings["m_twitpicToken"];
            if (settings.Contains("m_twitpicSecret"))
                m_twitpicSecret = (string)settings["m_twitpicSecret"];
        }

        /// <summary>
        /// The upload image file is rebuilt on every arrival, so a later upload always sends the
        /// current capture and not a stale file.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Validate webupload image
            if (MainPage.currentImage == null)
            {
                // Returns without writing the file or showing any view, so the page stays blank.
                MessageBox.Show("The captured image could not be found. Please make sure that enough memory is available on your device.", "Image error", MessageBoxButton.OKCancel);
                return;
            }

            // Create webupload image in isolated storage
            String fileName = "webuploadimage.jpg";
            // Deleting first means the file is rewritten from empty and no bytes from an older,
            // larger image can remain.
            using (var isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isolatedStorageFile.FileExists(fileName))
                    isolatedStorageFile.DeleteFile(fileName);

                var fileStreamWebUpload = isolatedStorageFile.CreateFile(fileName);

                // When no choice is saved, index 1 is used, which is a 1600x1200 box; index 0
                // keeps the full size.
                int webUploadResizeIdx = 1;
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                if (settings.Contains("webuploadResizeIdx"))
                    webUploadResizeIdx = (int)settings["webuploadResizeIdx"];

                // An index above 6 leaves the box at the original size, so the no-resize check
                // below then passes.
                if (webUploadResizeIdx > 0)
                {
                    // resize image first
                    Size dimensions = new Size(MainPage.currentImage.PixelWidth, MainPage.currentImage.PixelHeight);
                    // selected size
                    switch (webUploadResizeIdx)
                    {
                        case 1:
                            dimensions = new Size(1600, 1200);
                            break;
                        case 2:
                            dimensions = new Size(1280, 1024);
                            break;
                        case 3:
                            dimensions = new Size(1024, 768);
                            break;
                        case 4:
                            dimensions = new Size(800, 600);
                            break;
                        case 5:
                            dimensions = new Size(640, 480);
                            break;
                        case 6:
                            dimensions = new Size(320, 240);
                            break;
                    }

                    // proportional resize
                    Size originalSize = new Size(MainPage.currentImage.PixelWidth, MainPage.currentImage.PixelHeight);

                    // The box is fitted while the aspect ratio is kept, comparing cross products
                    // so no division is needed. For example, 3264x2448 into 1600x1200 gives
                    // 3264*1200 = 2448*1600, so the height is fitted and the width becomes 1600.
                    // For 2000x1000, 2000*1200 is greater than 1000*1600, so the width is fitted
                    // with a ratio of 0.8 and the height becomes 800.
                    if ((originalSize.Width <= dimensions.Width) &&
                        (originalSize.Height <= dimensions.Height))
                        // no resize necessary
                        dimensions = originalSize;
                    else if (originalSize.Width * dimensions.Height <= originalSize.Height * dimensions.Width)
                    {
                        // aspect ratio no wider than the box: fit the height
                        float resizeRatio = (float)dimensions.Height / (float)originalSize.Height;
                        dimensions.Height = dimensions.Height;
                        // The width is truncated toward zero by the int cast, so it can end up one
                        // pixel short of the exact ratio.
                        dimensions.Width = (int)((float)originalSize.Width * resizeRatio);
                    }
                    else
                    {
                        // aspect ratio wider than the box: fit the width
                        float resizeRatio = (float)dimensions.Width / (float)originalSize.Width;
                        dimensions.Height = (int)((float)originalSize.Height * resizeRatio);
                        dimensions.Width = dimensions.Width;
                    }

                    // Nearest-neighbour sampling is quick but gives blocky edges when an image is
                    // shrunk a lot.
                    var resizedBitmap = MainPage.currentImage.Resize((int)dimensions.Width, (int)dimensions.Height, WriteableBitmapExtensions.Interpolation.NearestNeighbor);
                    // Orientation 0 and quality 85 are passed to SaveJpeg, and the bitmap's own
                    // pixel size is used so the resized dimensions are kept.
                    resizedBitmap.SaveJpeg(fileStreamWebUpload, resizedBitmap.PixelWidth, resizedBitmap.PixelHeight, 0, 85);
                }
                else
                    MainPage.currentImage.SaveJpeg(fileStreamWebUpload, MainPage.currentImage.PixelWidth, MainPage.currentImage.PixelHeight, 0, 85);

                // The stream must be closed before an engine opens the same file by name in
                // UploadPhoto.
                fileStreamWebUpload.Close();
            }

            startView();

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Resets the flow to its first step; cancel, any refused retry and the end of every upload
        /// all come back here.
        /// </summary>
        private void startView()
        {
            m_webservice = Webservice.None;
            m_state = EngineState.None;
            textBlockMsg.Visibility = Visibility.Collapsed;
            textBoxMsg.Visibility = Visibility.Collapsed;
            webBrowser1.Visibility = Visibility.Collapsed;
            progressBarUpload.Visibility = Visibility.Collapsed;
            textBlockProgress.Visibility = Visibility.Collapsed;
            btnOk.Visibility = Visibility.Collapsed;
            btnCancel.Visibility = Visibility.Collapsed;

            showWebserviceSelection();
        }

        /// <summary>
        /// Sets m_state before filling the list so that the next tap is read as a service choice.
        /// </summary>
        private void showWebserviceSelection()
        {
            m_state = EngineState.SelectWebservice;

            textBlockListboxHeader.Text = "Select a webservice:";
            // StringTupple ids are left empty because services are chosen by list position, not by
            // id.
            List<StringTupple> tupples = new List<StringTupple>();
            tupples.Add(new StringTupple("Facebook", ""));
            tupples.Add(new StringTupple("FlickR", ""));
            tupples.Add(new StringTupple("Picasa", ""));
            tupples.Add(new StringTupple("TwitPic", ""));
            listBoxSelection.ItemsSource = tupples;
            // Clearing the selection lets the tap handler see -1 when the user tapped outside an
            // item.
            listBoxSelection.SelectedIndex = -1;

            textBlockListboxHeader.Visibility = Visibility.Visible;
            listBoxSelection.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Adds or overwrites the key but does not persist it; callers call settings.Save()
        /// afterwards.
        /// </summary>
        public static void saveValueToIsolatedStore(IsolatedStorageSettings settings, string key, object value)
        {
            if (!settings.Contains(key))
                settings.Add(key, value);
            else
                settings[key] = value;
        }

        /// <summary>
        /// Called by the engine after checkToken or a token load. On success it copies the engine's
        /// token, and for FlickR and TwitPic its secret too, into the fields and settings so the
        /// next session can skip sign-in.
        /// </summary>
        void webEngine_TockenChecked(bool result)
        {
            // The success branch touches no controls directly: queryMessageText dispatches by
            // itself, and LoadAlbumList only starts engine work.
            if (result)
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                if (m_webservice == Webservice.Facebook)
                {
                    m_fbToken = ((FacebookEngine)webEngine).m_token;
                    saveValueToIsolatedStore(settings, "m_fbToken", m_fbToken);
                }
                else if (m_webservice == Webservice.FlickR)
                {
                    m_flickrToken = ((FlickREngine)webEngine).m_token;
                    m_flickrSecret = ((FlickREngine)webEngine).m_secret;
                    saveValueToIsolatedStore(settings, "m_flickrToken", m_flickrToken);
                    saveValueToIsolatedStore(settings, "m_flickrSecret", m_flickrSecret);
                }
                else if (m_webservice == Webservice.Picasa)
                {
                    m_picasaToken = ((PicasaEngine)webEngine).m_token;
                    saveValueToIsolatedStore(settings, "m_picasaToken", m_picasaToken);
                }
                else if (m_webservice == Webservice.TwitPic)
                {
                    m_twitpicToken = ((TwitPicEngine)webEngine).m_token;
                    m_twitpicSecret = ((TwitPicEngine)webEngine).m_secret;
                    saveValueToIsolatedStore(settings, "m_twitpicToken", m_twitpicToken);
                    saveValueToIsolatedStore(settings, "m_twitpicSecret", m_twitpicSecret);
                }
                settings.Save();

                // TwitPic has no albums, so it goes straight to the message step; the other
                // services load their album list next.
                if (m_webservice == Webservice.TwitPic)
                    queryMessageText();
                else
                    webEngine.LoadAlbumList();
            }
            else
            {
                // On failure the user can retry the same engine's token check or go back to
                // service selection.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    MessageBoxResult answer = MessageBox.Show("Authentication failed. Retry?", "Authentication error", MessageBoxButton.OKCancel);
                    if (answer == MessageBoxResult.OK)
                        webEngine.checkToken();
                    else
                        handleFailure();
                });
            }
        }

        void handleFailure()
        {
            startView();
        }

        /// <summary>
        /// Shows the engine's sign-in page in the embedded browser; the user presses OK once
        /// sign-in is done.
        /// </summary>
        void webEngine_OpenWebsite(string url)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                m_state = EngineState.AuthenticationWebsite;
                // Scripts are switched on because sign-in pages usually need them.
                webBrowser1.IsScriptEnabled = true;
                webBrowser1.Visibility = Visibility.Visible;
                webBrowser1.Navigate(new Uri(url, UriKind.Absolute));
                btnOk.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Builds the album picker once the engine has filled m_albumList, or offers a retry.
        /// </summary>
        void webEngine_AlbumListLoaded(bool result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (!result)
                {
                    MessageBoxResult answer = MessageBox.Show("Loading of photo album list failed. Retry?", "Error", MessageBoxButton.OKCancel);
                    if (answer == MessageBoxResult.OK)
                        webEngine.LoadAlbumList();
                    else
                        handleFailure();
                }
                else
                {
                    // Add default and add album entries
                    int defaultIndex = 0;
                    // These markers are inserted into the engine's own list, which the engine
                    // makes new on each load, so a retry does not add them again.
                    if (m_webservice != Webservice.FlickR)
                    {
                        // Album ids starting with "-1_" are markers that the tap handler looks
                        // for, not real service albums. FlickR gets no markers, so its list holds
                        // only real albums.
                        webEngine.m_albumList.Insert(0, new StringTupple("Default album", "-1_default"));
                        webEngine.m_albumList.Insert(1, new StringTupple("Add album", "-1_add"));
                        defaultIndex = 0;
                    }

                    // Retrieve last album id
                    string lastAlbumId = "";
                    // find lastAlbumId in album list
                    for (int i = 0; i < webEngine.m_albumList.Count(); i++ )
                    {
                        switch (m_webservice)
                        {
                            case Webservice.Facebook:
                                lastAlbumId = m_facebookLastAlbumId;
                                break;
                            case Webservice.FlickR:
                                lastAlbumId = m_flickrLastAlbumId;
                                break;
                            case Webservice.Picasa:
                                lastAlbumId = m_picasaLastAlbumId;
                                break;
                        }

                        // The last album id is looked up again on every pass; the first entry
                        // whose id equals it becomes the preselected row. With no match the
                        // selection stays 0, which is "Default album" for Facebook and Picasa and
                        // the first real album for FlickR.
                        if (lastAlbumId.Equals(webEngine.m_albumList[i].id))
                        {
                            defaultIndex = i;
                            break;
                        }
                    }

                    // Only a FlickR list can be empty here, since the other lists always hold the
                    // two markers; with nothing to choose, the upload goes to the default album
                    // straight away.
                    if (webEngine.m_albumList.Count() == 0)
                    {
                        queryMessageText();
                    }
                    else
                    {
                        // State stays None while the list is refilled and the selection set, so
                        // events raised meanwhile are not taken as an album choice.
                        m_state = EngineState.None;

                        textBlockListboxHeader.Text = "Select an album: ";
                        textBlockListboxHeader.Visibility = Visibility.Visible;
                        listBoxSelection.ItemsSource = webEngine.m_albumList;
                        listBoxSelection.SelectedIndex = defaultIndex;
                        listBoxSelection.Visibility = Visibility.Visible;
                        m_state = EngineState.SelectAlbum;
                    }
                }
            });
        }

        /// <summary>
        /// Called with the new album's id after AddAlbum; that id becomes the upload target and is
        /// remembered as the last album.
        /// </summary>
        void webEngine_AlbumAdded(string result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                m_albumId = result;

                switch (m_webservice)
                {
                    case Webservice.Facebook:
                        m_facebookLastAlbumId = m_albumId;
                        break;
                    case Webservice.FlickR:
                        m_flickrLastAlbumId = m_albumId;
                        break;
                    case Webservice.Picasa:
                        m_picasaLastAlbumId = m_albumId;
                        break;
                }

                queryMessageText();
            });
        }

        /// <summary>
        /// After an upload, whether it succeeded or failed, the progress UI is hidden and the flow
        /// restarts at service selection.
        /// </summary>
        void webEngine_PhotoUploaded(bool result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                progressBarUpload.Visibility = Visibility.Collapsed;
                textBlockProgress.Visibility = Visibility.Collapsed;
                if (!result)
                {
                    MessageBox.Show("Error while uploading photo!", "Error", MessageBoxButton.OK);
                }
                startView();
            });
        }

        /// <summary>
        /// Hiding both buttons first stops a second press while the engine works.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            btnOk.Visibility = Visibility.Collapsed;
            btnCancel.Visibility = Visibility.Collapsed;

            // After browser sign-in the engine fetches the token from the server; the result comes
            // back through the token callback.
            if (m_state == EngineState.AuthenticationWebsite)
            {
                webBrowser1.Visibility = Visibility.Collapsed;
                m_state = EngineState.None;
                webEngine.loadTokenFromServer();
            }
            else if (m_state == EngineState.QueryAlbumName)
            {
                textBlockMsg.Visibility = Visibility.Collapsed;
                textBoxMsg.Visibility = Visibility.Collapsed;

                // The result comes back through webEngine_AlbumAdded, which moves on to the
                // message step.
                webEngine.AddAlbum(textBoxMsg.Text);
            }
            else if (m_state == EngineState.QueryMessageText)
            {
                textBlockMsg.Visibility = Visibility.Collapsed;
                textBoxMsg.Visibility = Visibility.Collapsed;

                // TwitPic Max Message length is 125 chars
                string message = textBoxMsg.Text;
                // For example, a 200-character message keeps its first 125 characters; other
                // services get the full text.
                if (m_webservice == Webservice.TwitPic && message.Length > 125 )
                    message = message.Substring(0, 125);

                // The file name must match the one written in OnNavigatedTo.
                webEngine.UploadPhoto("webuploadimage.jpg", m_albumId, message);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            handleFailure();
        }

        /// <summary>
        /// Runs through the dispatcher because it is called both from UI handlers and from engine
        /// callbacks.
        /// </summary>
        private void queryMessageText()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                m_state = EngineState.QueryMessageText;
                textBoxMsg.AcceptsReturn = true;
                textBlockMsg.Text = "Your message/image description:";
                textBoxMsg.Text = "Posted with CameraTools http://s.example/cameratools";
                textBlockMsg.Visibility = Visibility.Visible;
                textBoxMsg.Visibility = Visibility.Visible;
                btnOk.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Visible;

                // save last album id
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                // All three last-album ids are saved here, so the choice made on the album step
                // lasts even if the upload is cancelled.
                saveValueToIsolatedStore(settings, "m_facebookLastAlbumId", m_facebookLastAlbumId);
                saveValueToIsolatedStore(settings, "m_flickrLastAlbumId", m_flickrLastAlbumId);
                saveValueToIsolatedStore(settings, "m_picasaLastAlbumId", m_picasaLastAlbumId);
                settings.Save();
            });
        }

        /// <summary>
        /// Marking the tap handled keeps the gesture from reaching parent elements after the list
        /// is hidden.
        /// </summary>
        private void listBoxSelection_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            textBlockListboxHeader.Visibility = Visibility.Collapsed;
            listBoxSelection.Visibility = Visibility.Collapsed;
            e.Handled = true;

            if (m_state == EngineState.SelectAlbum)
            {
                StringTupple selectedItem = (StringTupple)listBoxSelection.SelectedItem;
                // Cleared first so that the default choice leaves the album id empty.
                m_albumId = "";
                // is add event?
                if (selectedItem.id.Equals("-1_add"))
                {
                    // The album name comes from the text box when OK is pressed; the album is made
                    // before the message is asked for.
                    m_state = EngineState.QueryAlbumName;
                    textBoxMsg.AcceptsReturn = false;
                    textBlockMsg.Text = "New album name:";
                    textBoxMsg.Text = "CameraTools album 1";
                    textBlockMsg.Visibility = Visibility.Visible;
                    textBoxMsg.Visibility = Visibility.Visible;
                    btnOk.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Visible;
                }
                else
                {
                    // For the default marker m_albumId stays empty, and that empty value is also
                    // saved as the last album id.
                    if (selectedItem.id.Equals("-1_default"))
                        selectedItem.id = "";
                    else
                        m_albumId = selectedItem.id;

                    // TwitPic has no case here because it has no albums.
                    switch (m_webservice)
                    {
                        case Webservice.Facebook:
                            m_facebookLastAlbumId = m_albumId;
                            break;
                        case Webservice.FlickR:
                            m_flickrLastAlbumId = m_albumId;
                            break;
                        case Webservice.Picasa:
                            m_picasaLastAlbumId = m_albumId;
                            break;
                    }

                    queryMessageText();
                }
            }
            else
            if (m_state == EngineState.SelectWebservice)
            {
                // which webserivce is selected
                switch (listBoxSelection.SelectedIndex)
                {
                    case 0:
                        m_webservice = Webservice.Facebook;
                        break;
                    case 1:
                        m_webservice = Webservice.FlickR;
                        break;
                    case 2:
                        m_webservice = Webservice.Picasa;
                        break;
                    case 3:
                        m_webservice = Webservice.TwitPic;
                        break;
                    // SelectedIndex -1, a tap with no item chosen, shows the list again and stays
                    // in SelectWebservice.
                    default:
                        textBlockListboxHeader.Visibility = Visibility.Visible;
                        listBoxSelection.Visibility = Visibility.Visible;
                        return;
                }

                // create webservice
                if (m_webservice == Webservice.Facebook)
                    webEngine = new FacebookEngine(m_fbToken, "YOUR_FACEBOOK_APP_ID", "http://webservices.example/fbauth_cameratools.php?sid");
                else if (m_webservice == Webservice.FlickR)
                    webEngine = new FlickREngine(m_flickrToken, m_flickrSecret, "YOUR_FLICKR_API_KEY", "YOUR_FLICKR_API_SECRET", "http://webservices.example/flickr_cameratools.php");
                else if (m_webservice == Webservice.Picasa)
                    webEngine = new PicasaEngine(m_picasaToken, "YOUR_GOOGLE_CLIENT_ID", "YOUR_GOOGLE_CLIENT_SECRET", "http://webservices.example/picasa_cameratools.php");
                else if (m_webservice == Webservice.TwitPic)
                    webEngine = new TwitPicEngine(m_twitpicToken, m_twitpicSecret, "YOUR_TWITPIC_API_KEY", "YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET", "http://webservices.example/twitpic_cameratools.php");

                // register webEngine events
                webEngine.TockenChecked += new WebserviceBase.BoolEventHandler(webEngine_TockenChecked);
                // A new engine is built and hooked up each time a service is chosen; the callbacks
                // above only run for events it raises.
                webEngine.OpenWebsite += webEngine_OpenWebsite;
                webEngine.AlbumListLoaded += webEngine_AlbumListLoaded;
                webEngine.AlbumAdded += webEngine_AlbumAdded;
                webEngine.PhotoUploaded += webEngine_PhotoUploaded;
                // With every handler attached, checkToken starts the flow: the result comes
                // through TockenChecked, or a sign-in page through OpenWebsite.
                webEngine.UploadProgress += new WebserviceBase.UploadProgressEventHandler(webEngine_UploadProgress);

                // now check token
                webEngine.checkToken();
            }
        }

        /// <summary>
        /// The engine calls this with started set once to show the bar, then again as bytes are
        /// sent.
        /// </summary>
        void webEngine_UploadProgress(bool started, long total, long progress)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // The range is set only when started is true, so updates before that use whatever
                // maximum the bar already has.
                if (started)
                {
                    progressBarUpload.Maximum = total;
                    progressBarUpload.Minimum = 0;
                    progressBarUpload.Visibility = Visibility.Visible;
                    textBlockProgress.Visibility = Visibility.Visible;
                }

                progressBarUpload.Value = progress;
                // Integer division by 1024 gives whole kilobytes; for example, 153600 of 512000
                // bytes reads "150 of 500kb".
                textBlockProgress.Text = string.Format("Please wait. Uploading {0:d} of {1:d}kb.", progress / 1024, total / 1024);
            });
        }
    }
}
