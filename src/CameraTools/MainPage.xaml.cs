/*
 * Runs a phone camera page: it shows the camera in a viewfinder, draws a grid, a tilt horizon and
 * focus brackets over it, and turns shutter-key and touch input into captures in five modes.
 * OnNavigatedTo loads settings and opens the camera, cam_Initialized builds the resolution, flash
 * and mode lists, and OnNavigatedFrom saves choices and disposes the camera. takePictureSelection
 * loads two counters; after that a one-second timer, accelerometer readings or the image callback
 * call capturePicture, gated by m_readyForCapture. Each image goes either to a preview page
 * through the static currentImage or to the media library, and cam_CaptureImageAvailable then
 * continues or ends the mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Devices;
using Microsoft.Devices.Sensors;
using Microsoft.Phone.Applications.Common;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;

namespace CameraTools
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Capture modes chosen from the camera-mode list. OnNavigatedFrom writes the value to
        /// settings under "cameraMode" and cam_Initialized casts it back, so each member should
        /// keep its number. The order of m_cameraModes, not these numbers, sets the order shown in
        /// the list.
        /// </summary>
        public enum CameraMode
        {
            CamMode_Normal                                               = 0,
            CamMode_Burst                                                = 1,
            CamMode_TimeLapse                                            = 2,
            CamMode_AntiShake                                            = 3,
            CamMode_SelfTimer                                            = 4,
        }

        /// <summary>
        /// Says which list the shared listboxSelection currently shows, and so which collection
        /// listboxSelection_SelectionChanged indexes with SelectedIndex. SelMode_None means the
        /// list is closed and selection changes are ignored.
        /// </summary>
        private enum SelectionboxMode
        {
            SelMode_None                                                 = 0,
            SelMode_Flash                                                = 1,
            SelMode_Resolution                                           = 2,
            SelMode_CameraMode                                           = 3,
        }

        /// <summary>
        /// Full-size decoded capture. It is set only on the preview path of
        /// cam_CaptureImageAvailable, just before navigating to ImagePreviewPage, and cleared in
        /// OnNavigatedTo. Because it is static, it outlives this page instance across that
        /// navigation.
        /// </summary>
        public static WriteableBitmap currentImage                       = null;
        /// <summary>
        /// Sizes reported by the camera, filled in cam_Initialized; m_captureResIdx indexes into
        /// it. It stays null until the camera has initialized, and both txtResolution_Tap and the
        /// preview path read it.
        /// </summary>
        public static List<Size> m_camResolutions                        = null;

        /// <summary>
        /// Created anew in each OnNavigatedTo, then disposed and set to null in OnNavigatedFrom.
        /// </summary>
        private PhotoCamera m_cam                                        = null;
        /// <summary>
        /// Flash modes the device reports as supported, in Auto, On, Off, Red-eye order. Built in
        /// cam_Initialized and bound as the list source when the flash button is released.
        /// </summary>
        private List<FlashModeEntry> m_flashModes                        = null;
        private List<CameraModeEntry> m_cameraModes                      = null;
        private SelectionboxMode m_selectionboxMode                      = SelectionboxMode.SelMode_None;

        /// <summary>
        /// Touch-button behaviour, read from "captureButtonModeIdx". 0 captures at once; 1 focuses
        /// first and captures only if focus succeeds; 2 focuses first and captures whether or not
        /// focus succeeds (see cam_AutoFocusCompleted). Focusing first applies only in Normal mode
        /// on a camera with focus support.
        /// </summary>
        private int m_touchButtonMode                                    = 0;
        private Boolean m_sounds                                         = true;
        private Boolean m_horizon                                        = true;
        private Boolean m_compass                                        = true;
        private Boolean m_grid                                           = true;
        private int m_gridcells                                          = 3;
        /// <summary>
        /// Only whether this is above 0 matters in this page. Above 0, single captures in Normal,
        /// self-timer and anti-shake modes go to the preview page instead of straight to the media
        /// library.
        /// </summary>
        private int m_previewTimeout                                     = 10;
        /// <summary>
        /// Burst loads m_remainingPics from this count and m_remainingSeconds from the delay. The
        /// delay only comes before the first picture; each later picture follows as soon as the
        /// previous image arrives.
        /// </summary>
        private int m_burstModePics                                      = 5;
        private int m_burstModePicsDelay                                 = 1;
        private int m_selfTimerDelay                                     = 10;
        /// <summary>
        /// Seconds between time-lapse images; reloaded into m_remainingSeconds after each image.
        /// </summary>
        private int m_timeLapseInterval                                  = 1;
        /// <summary>
        /// Percent value; OnNavigatedTo divides it by 100 to get the accelerometer's
        /// StabilityThreshold.
        /// </summary>
        private double m_antiShakeSensitivity                            = 2.0;

        private FlashModeEntry m_flashMode                               = null;
        private CameraModeEntry m_cameraMode                             = null;
        /// <summary>
        /// True only between a touch-button press that chose to focus first and the next
        /// AutoFocusCompleted. Focus started by the focus button or a half press therefore never
        /// triggers a capture.
        /// </summary>
        private Boolean m_fromTouchCapBtn                                = false;
        /// <summary>
        /// Gate for capturePicture: false until the camera initializes, and false again while a
        /// capture is in flight.
        /// </summary>
        private Boolean m_readyForCapture                                = false;
        /// <summary>
        /// Countdown in seconds, decremented by secondstimer_tick. A capture fires when it reaches
        /// exactly 0, and it may go negative while the timer keeps running.
        /// </summary>
        private int m_remainingSeconds                                   = 0;
        /// <summary>
        /// Pictures still to take in burst or anti-shake mode; anti-shake captures only while this
        /// is above 0.
        /// </summary>
        private int m_remainingPics                                      = 0;
        /// <summary>
        /// One-second timer, non-null only while a countdown mode runs; stopModes stops it and
        /// drops it.
        /// </summary>
        private DispatcherTimer m_secondsTimer                           = null;
        /// <summary>
        /// -1 means no stored choice; cam_Initialized then picks the last entry of
        /// m_camResolutions.
        /// </summary>
        private int m_captureResIdx                                      = -1;

        /// <summary>
        /// Eight lines forming four corner brackets; see initFocusRectangle.
        /// </summary>
        private Line[] m_focusRect                                       = null;
        private Line[] m_gridlines                                       = null;
        /// <summary>
        /// Index 0 is the ring, 1 to 4 are the short tick marks, 5 is the rotating horizon line and
        /// 6 is its perpendicular. OnAccelerometerHelperReadingChanged moves 5 and 6 by index.
        /// </summary>
        private Shape[] m_horizonShapes                                  = null;

        private Compass m_compassSensor                                  = null;

        public MainPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets the page to a live viewfinder state, reloads settings, rebuilds the overlays and
        /// opens a fresh camera. The overlays are built before the camera exists, so the focus
        /// rectangle can be drawn at once; cam_Initialized finishes setup later.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // A countdown left running when the page was last left is stopped, so its ticks cannot
            // capture on the new camera.
            if (m_secondsTimer != null)
            {
                m_secondsTimer.Stop();
                m_secondsTimer                                           = null;
            }

            m_fromTouchCapBtn                                            = false;
            m_readyForCapture                                            = false;
            currentImage                                                 = null;
            previewImage.Visibility                                      = Visibility.Collapsed;
            rectangleCamera.Visibility                                   = Visibility.Visible;
            counterTxtBox.Visibility                                     = Visibility.Collapsed;
            counterTxt.FontSize                                          = 30;
            m_remainingPics                                              = 0;
            m_remainingSeconds                                           = 0;

            // The accelerometer starts inactive. initHorizon turns it on only when the horizon is
            // shown, and takePictureSelection turns it on for anti-shake. The handler added here
            // is removed in OnNavigatedFrom, which keeps one subscription per visit.
            AccelerometerHelper.Instance.Active                          = false;
            AccelerometerHelper.Instance.ReadingChanged                  += OnAccelerometerHelperReadingChanged;

            var phoneApplicationService                                  = PhoneApplicationService.Current;
            // Keeps the screen from locking while the viewfinder is open, for example during a
            // long self-timer or time-lapse run.
            phoneApplicationService.UserIdleDetectionMode                = IdleDetectionMode.Disabled;

            // get settings from isolated store
            IsolatedStorageSettings settings                             = IsolatedStorageSettings.ApplicationSettings;

            // Each setting overrides its field default only when its key exists. The casts expect
            // the stored types (int, bool or double) and throw if a different type is stored under
            // the key.
            if(settings.Contains("captureResolutionIdx"))
            {
                m_captureResIdx                                          = (int)settings["captureResolutionIdx"];
            }
            if(settings.Contains("captureButtonModeIdx"))
            {
                m_touchButtonMode                                        = (int)settings["captureButtonModeIdx"];
            }
            if (settings.Contains("cbxEnableSounds"))
            {
                m_sounds                                                 = (bool)settings["cbxEnableSounds"];
            }
            if (settings.Contains("cbxVirtualHorizon"))
            {
                m_horizon                                                = (bool)settings["cbxVirtualHorizon"];
            }
            if (settings.Contains("cbxCompass"))
            {
                m_compass                                                = (bool)settings["cbxCompass"];
            }
            if (settings.Contains("cbxGrid"))
            {
                m_grid                                                   = (bool)settings["cbxGrid"];
            }
            if (settings.Contains("edtNrGridCells"))
            {
                m_gridcells                                              = (int)settings["edtNrGridCells"];
            }
            if (settings.Contains("txtPreviewTimeout"))
            {
                m_previewTimeout                                         = (int)settings["txtPreviewTimeout"];
            }
            if (settings.Contains("edtBurstModePics"))
            {
                m_burstModePics                                          = (int)settings["edtBurstModePics"];
            }
            if (settings.Contains("edtBurstModePicsDelay"))
            {
                // Negative stored delays are clamped to 0, which means capture at once. The
                // time-lapse interval is clamped to 1, because the timer needs at least one tick
                // to reach 0 again (see cam_CaptureImageAvailable).
                m_burstModePicsDelay                                     = System.Math.Max((int)settings["edtBurstModePicsDelay"], 0);
            }
            if (settings.Contains("edtSelfTimerDelay"))
            {
                m_selfTimerDelay                                         = System.Math.Max((int)settings["edtSelfTimerDelay"], 0);
            }
            if(settings.Contains("edtTimeLapseInterval"))
            {
                m_timeLapseInterval                                      = System.Math.Max((int)settings["edtTimeLapseInterval"], 1);
            }
            if (settings.Contains("sldAntiShakeSensitivity"))
            {
                m_antiShakeSensitivity                                   = System.Math.Max((double)settings["sldAntiShakeSensitivity"], 0.0);
            }
            // Example: the default sensitivity 2.0 gives a threshold of 0.02.
            AccelerometerHelper.Instance.StabilityThreshold              = m_antiShakeSensitivity / 100.0;

            canvasListbox.Visibility                                     = Visibility.Collapsed;
            // The list overlay is painted with the theme's background colour so it hides the
            // viewfinder beneath it.
            Color color                                                  = (Color)Application.Current.Resources["PhoneBackgroundColor"];
            canvasListbox.Background                                     = new SolidColorBrush(color);

            // Each init method first removes its previous shapes from canvasDraw, so calling them
            // on every visit does not stack duplicates.
            initGrid();
            initHorizon();
            initCompass();
            initFocusRectangle();
            // Hides the brackets. drawFocusingRect works through the dispatcher, so this takes
            // effect after the current call returns.
            drawFocusingRect(Colors.Transparent, false);
            m_selectionboxMode                                = SelectionboxMode.SelMode_None;

            // Camera setup continues asynchronously in cam_Initialized. On a first visit,
            // m_cameraMode and m_flashMode stay null until it succeeds, and the touch-shutter,
            // focus, flash and camera-mode handlers check for that before acting.
            if ((m_cam                                                   = new PhotoCamera()) != null)
            {
                m_cam.Initialized                                        += cam_Initialized;

                m_cam.AutoFocusCompleted                                 += new EventHandler<CameraOperationCompletedEventArgs>(cam_AutoFocusCompleted);
                m_cam.CaptureImageAvailable                              += new EventHandler<ContentReadyEventArgs>(cam_CaptureImageAvailable);
                m_cam.CaptureThumbnailAvailable                          += new EventHandler<ContentReadyEventArgs>(cam_CaptureThumbnailAvailable);

                // Hardware shutter key: a half press focuses, a full press starts or stops a
                // capture, and release cancels focus.
                CameraButtons.ShutterKeyHalfPressed                      += OnCameraButtonHalfPress;
                CameraButtons.ShutterKeyPressed                          += OnCameraButtonFullPress;
                CameraButtons.ShutterKeyReleased                         += OnCameraButtonRelease;

                viewfinderBrush.SetSource(m_cam);
            }

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Settings are saved only when both mode entries exist, which is the case once
        /// cam_Initialized has succeeded; otherwise the stored values are left as they were.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (m_cameraMode != null && m_flashMode != null)
            {
                // write settings to isolated store
                IsolatedStorageSettings settings                         = IsolatedStorageSettings.ApplicationSettings;
                saveValueToIsolatedStore(settings, "captureResolutionIdx", m_captureResIdx);
                saveValueToIsolatedStore(settings, "cameraMode", m_cameraMode.mode);
                saveValueToIsolatedStore(settings, "flashMode", m_flashMode.flashMode);
                settings.Save();
            }

            AccelerometerHelper.Instance.ReadingChanged -= OnAccelerometerHelperReadingChanged;
            AccelerometerHelper.Instance.Active = false;

            CameraButtons.ShutterKeyHalfPressed                          -= OnCameraButtonHalfPress;
            CameraButtons.ShutterKeyPressed                              -= OnCameraButtonFullPress;
            CameraButtons.ShutterKeyReleased                             -= OnCameraButtonRelease;

            // Disposing releases the camera; OnNavigatedTo creates a new one.
            if (m_cam != null)
            {
                m_cam.Dispose();
                m_cam                                                    = null;
            }

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Back closes the open selection list instead of leaving the page; it navigates back only
        /// when no list is showing.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            if(canvasListbox.Visibility                                  == Visibility.Visible)
            {
                m_selectionboxMode                                       = SelectionboxMode.SelMode_None;
                canvasListbox.Visibility                                 = Visibility.Collapsed;
                e.Cancel                                                 = true;
            }
            else
            {
                base.OnBackKeyPress(e);
            }
        }

        /// <summary>
        /// Runs once the camera is open. It builds the resolution, flash and camera-mode lists,
        /// restores the saved choices and applies them to the camera, then updates the buttons and
        /// resolution text on the UI thread. On failure nothing is set, so m_readyForCapture stays
        /// false and capturePicture does nothing.
        /// </summary>
        void cam_Initialized(object sender, CameraOperationCompletedEventArgs e)
        {
            if (e.Succeeded)
            {
                m_readyForCapture                                        = true;

                // get camera resolutions
                m_camResolutions                                         = new List<Size>();
                // Copies the available sizes in camera order. Example: with three sizes and no
                // stored index, m_captureResIdx becomes 2, the last one.
                int count                                                = m_cam.AvailableResolutions.Count();
                for (int i = 0; i < count; ++i)
                {
                    m_camResolutions.Add(m_cam.AvailableResolutions.ElementAt(i));
                }
                if(m_captureResIdx < 0)
                {
                    m_captureResIdx                                      = m_camResolutions.Count - 1;
                }
                // A stored index is used as it is, so it must lie within this camera's list.
                m_cam.Resolution                                         = m_camResolutions[m_captureResIdx];

                // get flash modes
                m_flashModes                                             = new List<FlashModeEntry>();
                // Only flash modes the device supports are listed, so list positions differ
                // between devices. Entries are therefore matched by flashMode value, never by a
                // stored index.
                if (m_cam.IsFlashModeSupported(FlashMode.Auto))
                {
                    m_flashModes.Add(new FlashModeEntry(FlashMode.Auto, "Auto", "/images/btn_flash_auto-01.png"));
                }
                if (m_cam.IsFlashModeSupported(FlashMode.On))
                {
                    m_flashModes.Add(new FlashModeEntry(FlashMode.On, "On", "/images/btn_flash_on-01.png"));
                }
                if (m_cam.IsFlashModeSupported(FlashMode.Off))
                {
                    m_flashModes.Add(new FlashModeEntry(FlashMode.Off, "Off", "/images/btn_flash_off-01.png"));
                }
                if (m_cam.IsFlashModeSupported(FlashMode.RedEyeReduction))
                {
                    m_flashModes.Add(new FlashModeEntry(FlashMode.RedEyeReduction, "Red-eye", "/images/btn_flash_redeye-01.png"));
                }

                // Auto is the default when nothing was stored, and it is chosen only if supported.
                FlashMode savedFlashMode                                 = FlashMode.Auto;
                IsolatedStorageSettings settings                         = IsolatedStorageSettings.ApplicationSettings;
                if (settings.Contains("flashMode"))
                {
                    savedFlashMode                                       = (FlashMode)settings["flashMode"];
                }

                // If the saved flash mode is not supported, the first supported one is used.
                for (int i = 0; i < m_flashModes.Count; ++i)
                {
                    if (m_flashModes[i].flashMode == savedFlashMode)
                    {
                        m_flashMode                                      = m_flashModes[i];
                        m_cam.FlashMode                                  = m_flashMode.flashMode;
                        break;
                    }
                }
                if (m_flashMode == null)
                {
                    m_flashMode                                          = m_flashModes[0];
                    m_cam.FlashMode                                      = m_flashMode.flashMode;
                }

                // All five modes are always listed, and this order is the list order. The labels
                // are shown text, and the image paths must end in -01.png for handleImagePress.
                m_cameraModes                                            = new List<CameraModeEntry>();
                m_cameraModes.Add(new CameraModeEntry(CameraMode.CamMode_Normal, "普通", "/images/btn_cameramode_normal-01.png"));
                m_cameraModes.Add(new CameraModeEntry(CameraMode.CamMode_SelfTimer, "自拍", "/images/btn_cameramode_selftimer-01.png"));
                m_cameraModes.Add(new CameraModeEntry(CameraMode.CamMode_Burst, "连拍", "/images/btn_cameramode_burst-01.png"));
                m_cameraModes.Add(new CameraModeEntry(CameraMode.CamMode_TimeLapse, "延时", "/images/btn_cameramode_timelapse-01.png"));
                m_cameraModes.Add(new CameraModeEntry(CameraMode.CamMode_AntiShake, "防抖", "/images/btn_cameramode_antishake-01.png"));

                // Normal is the default when nothing was stored.
                CameraMode savedCameraMode                               = CameraMode.CamMode_Normal;
                if (settings.Contains("cameraMode"))
                {
                    savedCameraMode                                      = (CameraMode)settings["cameraMode"];
                }

                // A stored value that matches no entry leaves m_cameraMode unchanged.
                for (int i = 0; i < m_cameraModes.Count; ++i)
                {
                    if (m_cameraModes[i].mode == savedCameraMode)
                    {
                        m_cameraMode                                     = m_cameraModes[i];
                        break;
                    }
                }

                // update ui
                this.Dispatcher.BeginInvoke(() =>
                {
                    // m_flashMode and m_cameraMode are set above.
                    handleImagePress(imgFlash, m_flashMode.ImageName, false);
                    // Shows the plain (not pressed) icons of the restored modes.
                    handleImagePress(imgCameraMode, m_cameraMode.ImageName, false);

                    if (m_cam != null)
                    {
                        // Formats the size as whole pixels, for example 2592 x 1944.
                        txtResolution.Text                               = String.Format("{0:d} x {1:d}", (int)m_cam.Resolution.Width, (int)m_cam.Resolution.Height);
                    }
                });
            }
        }

        /// <summary>
        /// Adds the key on first save and overwrites it afterwards; the caller must still call Save
        /// to persist the change.
        /// </summary>
        public static void saveValueToIsolatedStore(IsolatedStorageSettings settings, string key, object value)
        {
            if (!settings.Contains(key))
            {
                settings.Add(key, value);
            }
            else
            {
                settings[key] = value;
            }
        }

        /// <summary>
        /// Loads a button image from a relative resource path. With press true it shows the pressed
        /// variant by inserting _pressed before -01.png, so /images/btn_flash_on-01.png becomes
        /// /images/btn_flash_on_pressed-01.png. In that case the name must contain -01.png, because
        /// IndexOf returns -1 otherwise and Insert throws. Callers with fixed paths pass the
        /// pressed name directly, with press false.
        /// </summary>
        private void handleImagePress(Image img, string name, bool press = false)
        {
            BitmapImage image                                            = new BitmapImage();
            // CreateOptions None loads the image at once instead of deferring creation.
            image.CreateOptions                                          = BitmapCreateOptions.None;
            if (press)
            {
                name                                                     = name.Insert(name.IndexOf("-01.png"), "_pressed");
            }
            image.UriSource                                              = new Uri(name, UriKind.Relative);
            img.Source                                                   = image;
        }

        private void imgTakePic_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            handleImagePress(imgTakePic, "/images/btn_takepicture-01.png", false);
        }

        /// <summary>
        /// Touch shutter. It captures at once unless focusing first applies, which needs Normal
        /// mode, m_touchButtonMode above 0 and a camera with focus support. In that case it only
        /// starts focus, and cam_AutoFocusCompleted does the capture.
        /// </summary>
        void imgTakePic_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            handleImagePress(imgTakePic, "/images/btn_takepicture_pressed-01.png", false);

            // Before the camera has initialized on a first visit there is no mode, so a press only
            // swaps the icon.
            if (m_cameraMode == null)
            {
                return;
            }

            if (!m_cam.IsFocusSupported || m_touchButtonMode == 0 || m_cameraMode.mode != CameraMode.CamMode_Normal)
            {
                takePictureSelection();
            }
            else
            {
                m_fromTouchCapBtn                                        = true;
                doFocus();
            }
        }

        private void imgFocus_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            handleImagePress(imgFocus, "/images/btn_focus-01.png", false);
        }

        /// <summary>
        /// Focus button: focuses without capturing, because m_fromTouchCapBtn stays false.
        /// </summary>
        void imgFocus_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            handleImagePress(imgFocus, "/images/btn_focus_pressed-01.png", false);
            doFocus();
        }

        private void imgFlash_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            if (m_flashMode == null)
            {
                return;
            }
            handleImagePress(imgFlash, m_flashMode.ImageName, true);
        }

        /// <summary>
        /// Releasing the flash button opens the shared list on the flash modes, with the current
        /// one preselected.
        /// </summary>
        private void imgFlash_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (m_flashMode == null)
            {
                return;
            }
            handleImagePress(imgFlash, m_flashMode.ImageName, false);

            txtListboxSelectionHeader.Text                               = "Current flash mode:";
            canvasListbox.Visibility                                     = Visibility.Visible;
            listboxSelection.ItemsSource                                 = m_flashModes;

            // Preselection matches by flashMode because list positions depend on which modes the
            // device supports. Any SelectionChanged raised here is handled under the previous list
            // mode, which is None once the list was closed, so nothing is re-applied.
            for (int i = 0; i < m_flashModes.Count; ++i)
            {
                if (m_flashModes[i].flashMode == m_flashMode.flashMode)
                {
                    listboxSelection.SelectedIndex                       = i;
                    break;
                }
            }
            // Set last, so only from here on do taps in the list change the flash mode.
            m_selectionboxMode                                           = SelectionboxMode.SelMode_Flash;
        }

        /// <summary>
        /// Same flow as the flash list, applied to the camera mode.
        /// </summary>
        private void imgCameraMode_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (m_cameraMode == null)
            {
                return;
            }
            handleImagePress(imgCameraMode, m_cameraMode.ImageName, false);

            txtListboxSelectionHeader.Text                               = "Camera mode:";
            canvasListbox.Visibility                                     = Visibility.Visible;
            listboxSelection.ItemsSource                                 = m_cameraModes;

            for (int i = 0; i < m_cameraModes.Count; ++i)
            {
                if (m_cameraModes[i].mode == m_cameraMode.mode)
                {
                    listboxSelection.SelectedIndex                       = i;
                    break;
                }
            }
            m_selectionboxMode                                           = SelectionboxMode.SelMode_CameraMode;
        }

        private void imgCameraMode_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            if (m_cameraMode == null)
            {
                return;
            }
            handleImagePress(imgCameraMode, m_cameraMode.ImageName, true);
        }

        private void imgSettings_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            handleImagePress(imgSettings, "/images/btn_settings-01.png", false);

            this.NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
        }

        private void imgSettings_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            handleImagePress(imgSettings, "/images/btn_settings_pressed-01.png", false);
        }

        /// <summary>
        /// Lists every camera size with the current index preselected; the entries have no image.
        /// Requires m_camResolutions, which exists only after cam_Initialized has succeeded.
        /// </summary>
        private void txtResolution_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            txtListboxSelectionHeader.Text                               = "Select resolution:";
            canvasListbox.Visibility                                     = Visibility.Visible;
            List<ImageStringModeEntry> resolutions                       = new List<ImageStringModeEntry>();
            for (int i = 0; i < m_camResolutions.Count; ++i)
            {
                resolutions.Add(new ImageStringModeEntry(String.Format("{0:d} x {1:d} pixels", (int)m_camResolutions[i].Width, (int)m_camResolutions[i].Height), ""));
            }
            listboxSelection.ItemsSource                                = resolutions;
            listboxSelection.SelectedIndex                              = m_captureResIdx;
            m_selectionboxMode                                          = SelectionboxMode.SelMode_Resolution;
        }

        /// <summary>
        /// Applies the tapped entry at once. SelectedIndex is read against the list that
        /// m_selectionboxMode names, so that mode must match what ItemsSource shows. Flash and
        /// resolution are pushed to the camera; a camera-mode change only updates the field and
        /// icon, and takes effect at the next capture.
        /// </summary>
        private void listboxSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_selectionboxMode == SelectionboxMode.SelMode_Flash)
            {
                m_flashMode                                              = m_flashModes[listboxSelection.SelectedIndex];
                handleImagePress(imgFlash, m_flashMode.ImageName, false);
                m_cam.FlashMode                                          = m_flashMode.flashMode;
            }
            else if (m_selectionboxMode == SelectionboxMode.SelMode_Resolution)
            {
                m_captureResIdx                                          = listboxSelection.SelectedIndex;
                m_cam.Resolution                                         = m_camResolutions[m_captureResIdx];
                txtResolution.Text                                       = String.Format("{0:d} x {1:d}", (int)m_cam.Resolution.Width, (int)m_cam.Resolution.Height);
            }
            else if (m_selectionboxMode == SelectionboxMode.SelMode_CameraMode)
            {
                m_cameraMode                                             = m_cameraModes[listboxSelection.SelectedIndex];
                handleImagePress(imgCameraMode, m_cameraMode.ImageName, false);
            }
        }

        /// <summary>
        /// Closes the list after a tap. A drag (any translation) counts as scrolling and leaves the
        /// list open. The list hides only when the selected row equals the value in effect, which
        /// holds after SelectionChanged has applied a new row or when the current row is tapped
        /// again.
        /// </summary>
        void listboxSelection_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (e.TotalManipulation.Translation.X != 0.0 || e.TotalManipulation.Translation.Y != 0.0)
            {
                return;
            }

            Boolean hideListbox                                          = false;
            if (m_selectionboxMode == SelectionboxMode.SelMode_Flash)
            {
                hideListbox                                              = m_flashMode == m_flashModes[listboxSelection.SelectedIndex];
            }
            else if (m_selectionboxMode == SelectionboxMode.SelMode_Resolution)
            {
                hideListbox                                              = m_captureResIdx == listboxSelection.SelectedIndex;
            }
            else if (m_selectionboxMode == SelectionboxMode.SelMode_CameraMode)
            {
                hideListbox                                              = m_cameraMode == m_cameraModes[listboxSelection.SelectedIndex];
            }
            if (hideListbox)
            {
                canvasListbox.Visibility                                 = Visibility.Collapsed;
                m_selectionboxMode                                       = SelectionboxMode.SelMode_None;
            }
        }

        /// <summary>
        /// On cameras that support it, starts autofocus with orange brackets, cancelling any
        /// running focus first so each request restarts. Without focus support the brackets are
        /// hidden and no AutoFocusCompleted follows; imgTakePic_ManipulationStarted checks
        /// IsFocusSupported so a touch capture never waits on it.
        /// </summary>
        private void doFocus()
        {
            if (m_cameraMode == null)
            {
                return;
            }

            if (m_cam.IsFocusSupported)
            {
                drawFocusingRect(Colors.Orange, true);
                m_cam.CancelFocus();
                m_cam.Focus();
            }
            else
            {
                drawFocusingRect(Colors.Transparent, false);
            }
        }

        /// <summary>
        /// Colours the brackets green on success and red on failure, and finishes a pending touch
        /// capture: modes 1 and 2 capture after success, only mode 2 after failure. The flag is
        /// cleared in every case, so a later focus from another source does not capture.
        /// </summary>
        void cam_AutoFocusCompleted(object sender, CameraOperationCompletedEventArgs e)
        {
            if (e.Succeeded)
            {
                drawFocusingRect(Colors.Green, true);
                if (m_touchButtonMode > 0 && m_fromTouchCapBtn)
                {
                    takePictureSelection();
                }
            }
            else
            {
                drawFocusingRect(Colors.Red, true);
                if ( (m_touchButtonMode == 2 && m_fromTouchCapBtn) )
                {
                    takePictureSelection();
                }
            }
            m_fromTouchCapBtn                                            = false;
        }

        /// <summary>
        /// Rebuilds the grid overlay, placing lines at the centre of each cell rather than on cell
        /// borders. Example: width 480 and 3 cells give cellwidth 160 and vertical lines at 80, 240
        /// and 400, and rows work the same way. Up to m_gridcells lines are made per direction into
        /// the 2*m_gridcells array, and slots left unset are skipped when adding.
        /// </summary>
        private void initGrid()
        {
            if(m_gridlines != null)
            {
                for(int i = 0; i < m_gridlines.Length; ++i)
                {
                    canvasDraw.Children.Remove(m_gridlines[i]);
                }
            }
            m_gridlines                                                  = null;

            // With the grid off, the old lines are removed and none are drawn.
            if(m_grid)
            {
                m_gridlines                                              = new Line[2*m_gridcells];
                int width                                                = (int)canvasDraw.Width;
                int height                                               = (int)canvasDraw.Height;
                double thickness                                         = 3.0;

                int idx                                                  = 0;
                double cellwidth                                         = (double)width / m_gridcells;
                double x                                                 = cellwidth / 2.0;
                while (x < width)
                {
                    m_gridlines[idx]                                     = getLine(x, 0, x, height, thickness, Colors.Gray);
                    idx                                                  += 1;
                    x                                                    += cellwidth;
                }

                double cellheight                                        = (double)height / m_gridcells;
                double y                                                 = cellheight / 2.0;
                while (y < height)
                {
                    m_gridlines[idx]                                     = getLine(0, y, width, y, thickness, Colors.Gray);
                    idx                                                  += 1;
                    y                                                    += cellheight;
                }

                for (int i = 0; i < m_gridlines.Length; ++i)
                {
                    if (m_gridlines[i] != null)
                    {
                        m_gridlines[i].Visibility                        = Visibility.Visible;
                        m_gridlines[i].Stroke                            = new SolidColorBrush(Colors.Gray);
                        canvasDraw.Children.Add(m_gridlines[i]);
                    }
                }
            }
        }

        void OnAccelerometerHelperReadingChanged(object sender, AccelerometerHelperReadingEventArgs e)
        {
            if(m_horizon)
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    // Tilt angle in degrees from the filtered X and Y: 57.2957795 converts radians
                    // to degrees, then the sign is flipped and 180 is added. Example: Y at -1 with
                    // X near 0 gives an angle near plus or minus pi, so the result is near 0 or
                    // 360 degrees, and both draw a level line.
                    double tilt                                          = System.Math.Atan2(-e.OptimalyFilteredAcceleration.X, e.OptimalyFilteredAcceleration.Y);
                    tilt                                                 *= -1.0 * 57.2957795;
                    tilt                                                 += 180;

                    int width                                            = (int)canvasDraw.Width;
                    int height                                           = (int)canvasDraw.Height;
                    int radius                                           = 150;
                    int size                                             = radius * 2;
                    int left                                             = (width - size) / 2;
                    int top                                              = (height - size) / 2;
                    // 0.0174532925 converts the degrees back to radians. The line endpoints are
                    // the centre plus and minus radius along (cos, sin).
                    double tiltrad                                       = 0.0174532925 * tilt;
                    double cos                                           = System.Math.Cos(tiltrad);
                    double sin                                           = System.Math.Sin(tiltrad);
                    double cx                                            = left + radius;
                    double cy                                            = top + radius;
                    double x1                                            = cos * -radius + cx;
                    double y1                                            = sin * -radius + cy;
                    double x2                                            = cos * radius + cx;
                    double y2                                            = sin * radius + cy;

                    Line line                                            = (Line)m_horizonShapes[5];
                    line.X1                                              = x1;
                    line.Y1                                              = y1;
                    line.X2                                              = x2;
                    line.Y2                                              = y2;

                    // The perpendicular uses the direction (-sin, cos), rotated 90 degrees from
                    // the horizon line.
                    x1                                                   = -sin * -radius + cx;
                    y1                                                   = cos * -radius + cy;
                    x2                                                   = -sin * radius + cx;
                    y2                                                   = cos * radius + cy;

                    Line orthLine                                        = (Line)m_horizonShapes[6];
                    orthLine.X1                                          = x1;
                    orthLine.Y1                                          = y1;
                    orthLine.X2                                          = x2;
                    orthLine.Y2                                          = y2;

                    // Green when the perpendicular's endpoints differ by less than one pixel in x
                    // or in y. With radius 150 that means within 1/300 rad, about a fifth of a
                    // degree, of an axis. Because the two lines are perpendicular, one test covers
                    // both.
                    if (System.Math.Abs(x1 - x2) < 1.0 || System.Math.Abs(y1 - y2) < 1.0)
                    {
                        line.Stroke                                      = new SolidColorBrush(Colors.Green);
                        orthLine.Stroke                                  = new SolidColorBrush(Colors.Green);
                    }
                    else
                    {
                        line.Stroke                                      = new SolidColorBrush(Colors.Gray);
                        orthLine.Stroke                                  = new SolidColorBrush(Colors.Gray);
                    }
                });
            }
            if (m_cameraMode != null)
            {
                if (m_cameraMode.mode == CameraMode.CamMode_AntiShake)
                {
                    // Only pending anti-shake pictures are taken, and only when no capture is in
                    // flight.
                    if (m_remainingPics > 0 && m_readyForCapture)
                    {
                        if (AccelerometerHelper.Instance.DeviceStable)
                        {
                            capturePicture();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the horizon overlay centred on canvasDraw: a 300-pixel ring, four short tick
        /// marks where the ring meets its horizontal and vertical diameters, and two diameters that
        /// the accelerometer handler rotates. Every shape is recoloured gray with thickness 4 when
        /// added, overriding the colour passed to getLine.
        /// </summary>
        void initHorizon()
        {
            if(m_horizonShapes != null)
            {
                for(int i = 0; i < m_horizonShapes.Length; ++i)
                {
                    canvasDraw.Children.Remove(m_horizonShapes[i]);
                }
            }
            m_horizonShapes                                              = null;
            // With the horizon off, the shapes are removed and the accelerometer is not turned on
            // here.
            if(m_horizon)
            {
                m_horizonShapes                                          = new Shape[7];

                int width                                                = (int)canvasDraw.Width;
                int height                                               = (int)canvasDraw.Height;
                int radius                                               = 150;
                int size                                                 = radius * 2;
                int left                                                 = (width - size) / 2;
                int top                                                  = (height - size) / 2;
                int right                                                = left + size;
                int bottom                                               = top + size;
                
                Ellipse ellipse                                          = new Ellipse();
                ellipse.Width                                            = ellipse.Height = size;
                // Positioned by its top-left margin so the ring is centred in the canvas.
                ellipse.Margin                                           = new Thickness(left, top, 0, 0);
                m_horizonShapes[0]                                       = ellipse;

                int x, y, x2, y2;
                // Each tick extends xoffset (5) pixels to both sides of the ring edge.
                int xoffset                                              = 5;
                x                                                        = left - xoffset;
                y                                                        = top + radius;
                x2                                                       = left + xoffset;
                y2                                                       = y;
                m_horizonShapes[1]                                       = getLine(x, y, x2, y2, 4.0, Colors.Red);

                x                                                        = right - xoffset;
                y                                                        = top + radius;
                x2                                                       = right + xoffset;
                y2                                                       = y;
                m_horizonShapes[2]                                       = getLine(x, y, x2, y2, 4.0, Colors.Red);

                x                                                        = left + radius;
                y                                                        = top + xoffset;
                x2                                                       = x;
                y2                                                       = top - xoffset;
                m_horizonShapes[3]                                       = getLine(x, y, x2, y2, 4.0, Colors.Red);

                x                                                        = left + radius;
                y                                                        = bottom + xoffset;
                x2                                                       = x;
                y2                                                       = bottom - xoffset;
                m_horizonShapes[4]                                       = getLine(x, y, x2, y2, 4.0, Colors.Red);

                m_horizonShapes[5]                                       = getLine(left, top + radius, right, top + radius, 4.0, Colors.Red);
                m_horizonShapes[6]                                       = getLine(left + radius, top, left + radius, bottom, 4.0, Colors.Red);

                for (int i = 0; i < m_horizonShapes.Length; ++i)
                {
                    if (m_horizonShapes[i] != null)
                    {
                        m_horizonShapes[i].Visibility                    = Visibility.Visible;
                        m_horizonShapes[i].Stroke                        = new SolidColorBrush(Colors.Gray);
                        m_horizonShapes[i].StrokeThickness               = 4.0;
                        canvasDraw.Children.Add(m_horizonShapes[i]);
                    }
                }

                // Readings are needed to move the horizon, so the sensor is turned on with it.
                AccelerometerHelper.Instance.Active                      = true;
            }
        }

        void initCompass()
        {
            if(Compass.IsSupported)
            {
            }
        }

        /// <summary>
        /// Builds focus brackets centred on canvasDraw: a 200 by 150 box whose four corners each
        /// get a horizontal and a vertical 60-pixel arm, 6 pixels thick. Vertical arms start
        /// halfThickness beyond the corner so they cover the end of the horizontal arm and the
        /// corner looks closed. The lines start collapsed, and drawFocusingRect shows and colours
        /// them.
        /// </summary>
        void initFocusRectangle()
        {
            if (m_focusRect != null)
            {
                for (int i = 0; i < m_focusRect.Length; ++i)
                {
                    canvasDraw.Children.Remove(m_focusRect[i]);
                }
            }
            m_focusRect                                                  = new Line[8];
            int width                                                    = (int)canvasDraw.Width;
            int height                                                   = (int)canvasDraw.Height;

            int rcWidth                                                  = 200;
            int rcHeight                                                 = 150;
            int rcCornerLen                                              = 60;
            double thickness                                             = 6.0;
            double halfThickness                                         = thickness / 2.0;
            // Example: a 480 by 800 canvas gives left 140 and top 325.
            int left                                                     = (width - rcWidth) / 2;
            int top                                                      = (height - rcHeight) / 2;

            m_focusRect[0]                                               = getLine(left, top, left + rcCornerLen, top, thickness, Colors.Red);
            m_focusRect[1]                                               = getLine(left, top - halfThickness, left, top + rcCornerLen, thickness, Colors.Red);
            m_focusRect[2]                                               = getLine(left + rcWidth, top, left + rcWidth - rcCornerLen, top, thickness, Colors.Red);
            m_focusRect[3]                                               = getLine(left + rcWidth, top - halfThickness, left + rcWidth, top + rcCornerLen, thickness, Colors.Red);
            m_focusRect[4]                                               = getLine(left, top + rcHeight, left + rcCornerLen, top + rcHeight, thickness, Colors.Red);
            m_focusRect[5]                                               = getLine(left, top + rcHeight + halfThickness, left, top + rcHeight - rcCornerLen, thickness, Colors.Red);
            m_focusRect[6]                                               = getLine(left + rcWidth, top + rcHeight, left + rcWidth - rcCornerLen, top + rcHeight, thickness, Colors.Red);
            m_focusRect[7]                                               = getLine(left + rcWidth, top + rcHeight + halfThickness, left + rcWidth, top + rcHeight - rcCornerLen, thickness, Colors.Red);

            for (int i = 0; i < m_focusRect.Length; ++i)
            {
                m_focusRect[i].Visibility                                = Visibility.Collapsed;
                canvasDraw.Children.Add(m_focusRect[i]);
            }
        }

        /// <summary>
        /// Creates a line with the given endpoints, stroke colour and thickness; callers add it to
        /// the canvas.
        /// </summary>
        Line getLine(double x1, double y1, double x2, double y2, double thickness, Color color)
        {
            Line line                                                    = new Line();
            line.Stroke                                                  = new SolidColorBrush(color);
            line.StrokeThickness                                         = thickness;
            line.X1                                                      = x1;
            line.Y1                                                      = y1;
            line.X2                                                      = x2;
            line.Y2                                                      = y2;
            return line;
        }

        /// <summary>
        /// Recolours all eight brackets and shows or hides them. It is called from camera callbacks
        /// as well as UI handlers, so the change is queued on the UI dispatcher. m_focusRect must
        /// already exist, which initFocusRectangle ensures in OnNavigatedTo.
        /// </summary>
        private void drawFocusingRect(Color color, bool visible)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                for(int i = 0; i < m_focusRect.Length; ++i)
                {
                    m_focusRect[i].Stroke                                = new SolidColorBrush(color);
                    m_focusRect[i].Visibility                            = visible ? Visibility.Visible : Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Stops any running mode and reports whether there was one. A capture in flight, a live
        /// countdown timer, or remaining pictures or seconds all count as running. In that case it
        /// hides the counter, zeroes both counters, re-opens the capture gate and returns true;
        /// otherwise it changes nothing and returns false. Before the camera modes exist it returns
        /// true, so callers do nothing.
        /// </summary>
        Boolean stopModes()
        {
            if (m_cameraMode == null)
            {
                return true;
            }

            // A capture in flight (m_readyForCapture false) also counts as running, so pressing the
            // shutter during a capture cancels rather than queues.
            Boolean stopped                                              = !m_readyForCapture;
            if (m_secondsTimer != null)
            {
                m_secondsTimer.Stop();
                m_secondsTimer                                           = null;
                stopped                                                  = true;
            }
            if (m_remainingPics > 0 || m_remainingSeconds > 0)
            {
                stopped                                                  = true;
            }

            if(stopped)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    counterTxtBox.Visibility                             = Visibility.Collapsed;
                });
                // Zeroing both counters stops anti-shake readings and timer ticks from capturing
                // again.
                m_remainingPics = m_remainingSeconds                     = 0;
                m_readyForCapture                                        = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Entry point for shutter presses. If a mode is running, the press only stops it.
        /// Otherwise it loads the counters for the mode, then captures at once, starts the
        /// one-second timer, or waits for a stable reading (anti-shake). Example: burst with 5
        /// pictures and delay 1 sets pictures to 5 and seconds to 1, shows 1 and starts the timer;
        /// the first tick reaches 0 and captures.
        /// </summary>
        private void takePictureSelection()
        {
            if (m_cameraMode == null)
            {
                return;
            }

            if (stopModes())
            {
                return;
            }

            // Normal mode sets neither counter, so it falls through to an immediate capture.
            if (m_cameraMode.mode == CameraMode.CamMode_Burst)
            {
                m_remainingPics                                          = m_burstModePics;
                m_remainingSeconds                                       = m_burstModePicsDelay;
            }
            else if (m_cameraMode.mode == CameraMode.CamMode_SelfTimer)
            {
                m_remainingSeconds                                       = m_selfTimerDelay;
            }
            else if (m_cameraMode.mode == CameraMode.CamMode_TimeLapse)
            {
                m_remainingSeconds                                       = 1;         // fixed to 1 second for display; real time value is set after the first image was taken
            }
            else if (m_cameraMode.mode == CameraMode.CamMode_AntiShake)
            {
                AccelerometerHelper.Instance.Active                      = true;
                // capture should be done after device is stable -> anti shake value in accelerometerhelperreadingeventargs
                m_remainingPics                                          = 1;
            }
            // The counter shows seconds while a countdown remains, otherwise the pictures still to
            // go.
            if (m_remainingPics > 0 || m_remainingSeconds > 0)
            {

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    counterTxtBox.Visibility                             = Visibility.Visible;
                    if (m_remainingSeconds > 0)
                    {
                        counterTxt.Text                                  = Convert.ToString(m_remainingSeconds);
                    }
                    else
                    {
                        counterTxt.Text                                  = Convert.ToString(m_remainingPics);
                    }
                });
            }

            // Anti-shake captures from OnAccelerometerHelperReadingChanged, not from here or from
            // a timer.
            if(m_cameraMode.mode == CameraMode.CamMode_AntiShake)
            {
                return;
            }
            // Burst with delay 0 starts here, and cam_CaptureImageAvailable takes the remaining
            // pictures.
            if (m_remainingSeconds <= 0)
            {
                capturePicture();
            }
            else
            {
                // DispatcherTimer ticks on the UI thread. The timer keeps running after the
                // capture and is stopped only by stopModes.
                m_secondsTimer                                           = new DispatcherTimer();
                m_secondsTimer.Interval                                  = new TimeSpan(0, 0, 1);
                m_secondsTimer.Tick                                      += new EventHandler(secondstimer_tick);
                m_secondsTimer.Start();
            }
        }

        /// <summary>
        /// Counts down one second per tick. The capture fires only on the tick that reaches exactly
        /// 0, so later ticks below 0 do nothing until time-lapse reloads the count. The displayed
        /// number changes only while no pictures are pending, so burst keeps showing its picture
        /// count.
        /// </summary>
        private void secondstimer_tick(object sender, EventArgs e)
        {
            --m_remainingSeconds;
            if (m_remainingSeconds >= 0 && m_remainingPics <= 0)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    counterTxt.Text                                      = Convert.ToString(m_remainingSeconds);
                });
            }

            if (m_remainingSeconds == 0)
            {
                capturePicture();
            }

            // Self-timer beeps once per tick for the last five seconds (5 down to 1) when sounds
            // are on.
            if (m_remainingSeconds < 6 && m_remainingSeconds > 0 && m_sounds)
            {
                if (m_cameraMode.mode == CameraMode.CamMode_SelfTimer)
                {
                    // The sound is loaded from the app package on each beep.
                    // FrameworkDispatcher.Update is needed before XNA audio plays outside an XNA
                    // game loop.
                    Stream stream                                        = TitleContainer.OpenStream("sounds/beep.wav");
                    SoundEffect effect                                   = SoundEffect.FromStream(stream);
                    stream.Close();
                    FrameworkDispatcher.Update();
                    effect.Play();
                }
            }
        }

        /// <summary>
        /// m_readyForCapture acts as a one-shot gate. It is cleared before the capture is queued, so
        /// repeated triggers (accelerometer readings, ticks) start at most one capture until
        /// cam_CaptureImageAvailable sets it back to true.
        /// </summary>
        private void capturePicture()
        {
            if (m_readyForCapture)
            {
                m_readyForCapture                                        = false;

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    // The shutter sound and hiding the viewfinder apply only to single-shot modes;
                    // burst and time-lapse stay silent and keep the viewfinder visible.
                    if (m_sounds && m_cameraMode.mode != CameraMode.CamMode_Burst && m_cameraMode.mode != CameraMode.CamMode_TimeLapse)
                    {
                        Stream stream                                    = TitleContainer.OpenStream("sounds/shutter.wav");
                        SoundEffect effect                               = SoundEffect.FromStream(stream);
                        stream.Close();
                        FrameworkDispatcher.Update();
                        effect.Play();
                    }

                    // Hiding the viewfinder rectangle comes before the preview navigation in
                    // cam_CaptureImageAvailable.
                    if(m_previewTimeout > 0 && m_cameraMode.mode != CameraMode.CamMode_Burst && m_cameraMode.mode != CameraMode.CamMode_TimeLapse)
                    {
                        rectangleCamera.Visibility                       = Visibility.Collapsed;
                    }
                    // The image comes back through cam_CaptureImageAvailable.
                    m_cam.CaptureImage();
                });
            }
        }

        void OnCameraButtonHalfPress(object sender, EventArgs e)
        {
            doFocus();
        }

        /// <summary>
        /// A full press starts a mode or, if one is running, stops it (see stopModes).
        /// </summary>
        void OnCameraButtonFullPress(object sender, EventArgs e)
        {
            takePictureSelection();
        }

        /// <summary>
        /// Releasing the shutter key drops any focus and hides the brackets; a capture already
        /// queued is not affected.
        /// </summary>
        void OnCameraButtonRelease(object sender, EventArgs e)
        {
            m_cam.CancelFocus();
            drawFocusingRect(Colors.Transparent, false);
        }

        void cam_CaptureThumbnailAvailable(object sender, ContentReadyEventArgs e)
        {
        }

        /// <summary>
        /// Handles each finished image on the UI thread. Single shots with preview on are decoded
        /// into currentImage, copied to tmp_fullfile.jpg in isolated storage and shown on
        /// ImagePreviewPage. Every other image is saved to the media library under a name built
        /// from the local time. The handler then re-arms capture and advances the mode: burst and
        /// anti-shake count down pictures, time-lapse reloads its interval, and finished modes call
        /// stopModes.
        /// </summary>
        void cam_CaptureImageAvailable(object sender, ContentReadyEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // The accelerometer is paused while the image is handled, so anti-shake readings
                // cannot queue another capture meanwhile; it is turned back on at the end when
                // needed.
                AccelerometerHelper.Instance.Active                      = false;

                // if preview is on: save image to temporary isolated storage and show image
                if (m_previewTimeout > 0 && m_cameraMode.mode != CameraMode.CamMode_Burst && m_cameraMode.mode != CameraMode.CamMode_TimeLapse)
                {
                    // create bitmap (for zoom in ImagePreviewPage)
                    Size size                                            = m_camResolutions[m_captureResIdx];
                    // The bitmap is sized to the chosen capture resolution before the JPEG is
                    // decoded into it.
                    currentImage                                         = new WriteableBitmap((int)size.Width, (int)size.Height);
                    e.ImageStream.Position                               = 0;
                    currentImage.LoadJpeg(e.ImageStream);

                    // The stream is rewound before each read, because LoadJpeg leaves its position
                    // moved.
                    e.ImageStream.Position                               = 0;
                    using (IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        using (IsolatedStorageFileStream isStream = file.OpenFile("tmp_fullfile.jpg", FileMode.Create, FileAccess.Write))
                        {
                            // Copies the whole JPEG through one buffer of the stream's length into
                            // a file that is overwritten on every preview capture.
                            byte[] isBuffer = new byte[e.ImageStream.Length];
                            e.ImageStream.Position = 0;
                            e.ImageStream.Read(isBuffer, 0, isBuffer.Length);
                            isStream.Write(isBuffer, 0, isBuffer.Length);
                            isStream.Close();
                        }
                    }
                    e.ImageStream.Close();

                    // show image
                    this.NavigationService.Navigate(new Uri("/ImagePreviewPage.xaml", UriKind.Relative));
                }
                else
                {
                    e.ImageStream.Position                               = 0;
                    MediaLibrary library                                 = new MediaLibrary();
                    // The name comes from the local time, year first down to seconds, with a .jpg
                    // extension.
                    string dateTime                                      = String.Format(@"{0:yyyy-MM-dd-HH-mm-ss}.jpg", DateTime.Now);
                    library.SavePicture(dateTime, e.ImageStream);
                    e.ImageStream.Close();
                }
                // Re-arms capture before the mode bookkeeping, because the burst branch below
                // calls capturePicture() again and that call does nothing while m_readyForCapture
                // is false.
                m_readyForCapture                                        = true;
                Boolean displayCounterWhenFinished                       = false;
                // Anti-shake loads one picture, so this decrement takes it to 0 and the mode ends
                // after one image.
                if (m_cameraMode.mode == CameraMode.CamMode_Burst || m_cameraMode.mode == CameraMode.CamMode_AntiShake)
                {
                    m_remainingPics -= 1;
                    if(m_remainingPics > 0)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            counterTxt.Text                              = Convert.ToString(m_remainingPics);
                        });
                        // The next burst picture is queued at once, with no delay between
                        // pictures.
                        capturePicture();
                    }
                    else
                    {
                        displayCounterWhenFinished                       = true;
                    }
                }
                else if (m_cameraMode.mode == CameraMode.CamMode_TimeLapse)
                {
                    // Time-lapse restarts the seconds countdown after each image, so the running
                    // timer fires the next capture m_timeLapseInterval ticks later.
                    m_remainingSeconds                                   = m_timeLapseInterval;
                }
                else
                {
                    displayCounterWhenFinished                           = true;
                }
                // Turns the sensor back on after the pause above, either for the horizon or for
                // another anti-shake shot.
                if (m_horizon || m_cameraMode.mode == CameraMode.CamMode_AntiShake)
                {
                    AccelerometerHelper.Instance.Active                  = true;
                }
                // stopModes here hides the counter and zeroes both counters. Time-lapse never
                // reaches it and runs until a shutter press stops it.
                if(displayCounterWhenFinished)
                {
                    stopModes();
                }
            });
        }

        /// <summary>
        /// Renders the page's current visual tree into a bitmap of the page's size, encodes it as
        /// JPEG at quality 100, and saves it to the media library under a time-based name.
        /// </summary>
        void takeScreenShot()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                WriteableBitmap wb = new WriteableBitmap((int)this.ActualWidth, (int)this.ActualHeight);
                wb.Render(this, null);
                wb.Invalidate();

                System.IO.MemoryStream stream = new System.IO.MemoryStream();
                wb.SaveJpeg(stream, wb.PixelWidth, wb.PixelHeight, 0, 100);
                stream.Position = 0;
                MediaLibrary library = new MediaLibrary();
                string dateTime = String.Format(@"{0:yyyy-MM-dd-HH-mm-ss}.jpg", DateTime.Now);
                library.SavePicture(dateTime, stream);
            });
        }
    }
}
