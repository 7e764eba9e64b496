/*
 * Shows the image MainPage last captured and lets the user keep it, delete it or open the upload
 * page. An optional countdown, read in seconds from the application setting "txtPreviewTimeout",
 * goes back to the previous page when it runs out, unless a tap or a button stops it first.
 * Keeping the image copies tmp_fullfile.jpg from isolated storage into the phone's media library
 * under a name built from the current time, then goes back; the Back key saves the same way.
 * Leaving the page by any route stops the countdown and hides the saving notice.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows.Threading;

namespace CameraTools
{
    public partial class ImagePreviewPage : PhoneApplicationPage
    {
        /// <summary>
        /// Null whenever no countdown is running; stopTimer checks this, so stopping more than once
        /// does nothing extra.
        /// </summary>
        DispatcherTimer m_secondsTimer;
        /// <summary>
        /// Seconds left on the counter; when the setting is absent it keeps the value from an
        /// earlier visit to this page instance.
        /// </summary>
        int m_remainingSeconds;

        public ImagePreviewPage()
        {
            InitializeComponent();
        }

        // Show the captured image and start the timeout counter if configured
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
           // Setup preview picture
            if (MainPage.currentImage != null)
            {
                imagePreview.Source = MainPage.currentImage;
                IsolatedStorageSettings AppSettings = IsolatedStorageSettings.ApplicationSettings;

                if (AppSettings.Contains("txtPreviewTimeout"))
                {
                    // The setting is unboxed straight to int, so it has to be stored as an int or
                    // the cast throws.
                    m_remainingSeconds = (int)AppSettings["txtPreviewTimeout"];
                }

                // Zero or a negative value means no countdown: the counter is hidden and the value
                // reset to 0.
                if (m_remainingSeconds > 0)
                {
                    counterTxt.Text = Convert.ToString(m_remainingSeconds) + " s";
                    counterTxt.Visibility = System.Windows.Visibility.Visible;

                    // Enable timeout counter
                    m_secondsTimer = new DispatcherTimer();
                    m_secondsTimer.Interval = new TimeSpan(0, 0, 1);
                    m_secondsTimer.Tick += new EventHandler(secondstimer_tick);
                    m_secondsTimer.Start();
                }
                else
                {
                    counterTxt.Visibility = System.Windows.Visibility.Collapsed;
                    m_remainingSeconds = 0;
                    m_secondsTimer = null;
                }
            }
            else
                NavigationService.GoBack();
        }

        private void stopTimer()
        {
            // Stop timer only once
            if (m_secondsTimer != null)
            {
                m_secondsTimer.Stop();
                m_secondsTimer = null;
            }

            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                counterTxt.Visibility = System.Windows.Visibility.Collapsed;
            });
        }

        private void secondstimer_tick(Object sender, EventArgs e)
        {
            // Counting runs one tick past zero: with a timeout of 3 the counter shows 3, 2, 1 and
            // 0 s, and the fourth tick goes back, about four seconds after arrival, without
            // calling savePicture.
            m_remainingSeconds--;

            if (m_remainingSeconds >= 0)
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    counterTxt.Text = Convert.ToString(m_remainingSeconds) + " s";
                });
            }
            else
                NavigationService.GoBack();
        }
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Hiding the notice also resets the guard in savePicture for the next visit.
            textBlockSaving.Visibility = System.Windows.Visibility.Collapsed;

            stopTimer();
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Save image if back key softkey pressed
            savePicture();
            // Cancelling keeps the page open; savePicture or its worker goes back once it is done.
            e.Cancel = true;
        }

        private void imageSavingWorker()
        {
            // The thread only posts this work to the dispatcher, so the file copy, SavePicture and
            // GoBack all run on the UI thread.
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                // Copy the image from isolated storage to the camera roll.
                MemoryStream newPictureStream = new MemoryStream();
                using (var f = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (var isf = f.OpenFile("tmp_fullfile.jpg", FileMode.Open, FileAccess.Read))
                    {
                        // Copies the whole file into memory in 1024-byte chunks; Read returns 0 at
                        // end of file.
                        var buff = new Byte[1024];
                        int rb = 0;
                        while ((rb = isf.Read(buff, 0, buff.Length)) != 0)
                        {
                            newPictureStream.Write(buff, 0, rb);
                        }
                        isf.Close();
                    }
                }
                // Rewinds the buffer so SavePicture reads it from the start, not from the end left
                // by the writes.
                newPictureStream.Position = 0;

                var mediaLibrary = new Microsoft.Xna.Framework.Media.MediaLibrary();
                // Names the picture by local time down to the second, as
                // year-month-day-hour-minute-second.jpg.
                var newFilename = String.Format("{0:yyyy-MM-dd-HH-mm-ss}.jpg", DateTime.Now);
                mediaLibrary.SavePicture(newFilename, newPictureStream);

                NavigationService.GoBack();
            });
        }

        private void savePicture()
        {
            // A save is already under way; it goes back itself when done.
            if (textBlockSaving.Visibility == System.Windows.Visibility.Visible)
                return;

            // Stop timer
            stopTimer();

            if (MainPage.currentImage != null)
            {
                // Show please wait
                textBlockSaving.Visibility = System.Windows.Visibility.Visible;
                // The saving notice set just above stays visible until the worker goes back,
                // blocking a second save.
                Thread savingThread = new Thread(imageSavingWorker);
                savingThread.Start();
            }
            else
                NavigationService.GoBack();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            savePicture();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Stop timer
            stopTimer();

            // Clearing the shared image also makes a later OnNavigatedTo on this page go straight
            // back.
            MainPage.currentImage = null;
            // Return back to capture screen
            NavigationService.GoBack();
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            // Stop timer
            stopTimer();

            // Just navigate to the page - the WebUploadPage will take care of the actual data processing
            NavigationService.Navigate(new Uri("/WebuploadPage.xaml", UriKind.Relative));
        }

        private void imagePreview_Tap(object sender, GestureEventArgs e)
        {
            // Stop timer
            stopTimer();
        }
    }
}
