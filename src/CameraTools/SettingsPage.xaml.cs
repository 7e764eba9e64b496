/*
 * Mirrors the app's camera settings between the settings page controls and the application's
 * isolated-storage settings. On arrival, the page fills its choice lists (the resolution list is
 * built from MainPage.m_camResolutions), then sets each control from its stored key or from a
 * built-in default. On leaving, it writes every control back under the same keys through
 * MainPage.saveValueToIsolatedStore and calls Save once at the end. The key strings used in
 * loading and saving must stay identical, or a value saved on one visit is not found on the next.
 * Two menu handlers show a fixed about box and open a web page.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace CameraTools
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        public SettingsPage()
        {
            InitializeComponent();
        }


        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The compass checkbox is hidden but is still loaded and saved below, so its stored
            // value is kept.
            cbxCompass.Visibility = System.Windows.Visibility.Collapsed;


            // Each ItemsSource is assigned before any SelectedIndex is set, because the index
            // points into that list. The stored captureButtonModeIdx is a position in this list,
            // so reordering the entries changes the meaning of saved values.
            List<StringEntryBinding> lCamTouchButtonMode = new List<StringEntryBinding>();
            lCamTouchButtonMode.Add(new StringEntryBinding("Capture only"));
            lCamTouchButtonMode.Add(new StringEntryBinding("Focus and capture on success"));
            lCamTouchButtonMode.Add(new StringEntryBinding("Focus and capture everytime"));
            listCameraTouchButtonMode.ItemsSource = lCamTouchButtonMode;


            List<StringEntryBinding> lCamResolutions = new List<StringEntryBinding>();
            for (int i = 0; i < MainPage.m_camResolutions.Count; i++)
            {
                // Width and Height are cast to int so the "d" format applies; for example, 640.0
                // by 480.0 gives "640 x 480 pixels". Entry i matches m_camResolutions[i], so the
                // saved index maps straight back to a resolution.
                lCamResolutions.Add(new StringEntryBinding(String.Format("{0:d} x {1:d} pixels", (int)MainPage.m_camResolutions[i].Width, (int)MainPage.m_camResolutions[i].Height)));
            }
            listResolution.ItemsSource = lCamResolutions;


            // The saved webuploadResizeIdx is a position here: 0 means no resize and 1 is 1600 x
            // 1200, which is also the default chosen below.
            List<StringEntryBinding> lWebResize = new List<StringEntryBinding>();
            lWebResize.Add(new StringEntryBinding("Do not resize"));
            lWebResize.Add(new StringEntryBinding("1600 x 1200 pixels"));
            lWebResize.Add(new StringEntryBinding("1280 x 1024 pixels"));
            lWebResize.Add(new StringEntryBinding("1024 x 768 pixels"));
            lWebResize.Add(new StringEntryBinding("800 x 600 pixels"));
            lWebResize.Add(new StringEntryBinding("640 x 480 pixels"));
            lWebResize.Add(new StringEntryBinding("320 x 240 pixels"));
            listWebResize.ItemsSource = lWebResize;



            IsolatedStorageSettings lSettings = IsolatedStorageSettings.ApplicationSettings;

            if (lSettings.Contains("captureResolutionIdx") == true)
            {
                // A negative stored index, or no stored key at all, selects the last resolution in
                // the list.
                if ((int)lSettings["captureResolutionIdx"] < 0)
                {
                    listResolution.SelectedIndex = lCamResolutions.Count - 1;
                }
                else
                {
                    listResolution.SelectedIndex = (int)lSettings["captureResolutionIdx"];
                }
            }
            else
            {
                listResolution.SelectedIndex = lCamResolutions.Count - 1;
            }


            if (lSettings.Contains("captureButtonModeIdx") == true)
            {
                listCameraTouchButtonMode.SelectedIndex = (int)lSettings["captureButtonModeIdx"];
            }
            else
            {
                listCameraTouchButtonMode.SelectedIndex = 0;
            }


            if (lSettings.Contains("webuploadResizeIdx") == true)
            {
                listWebResize.SelectedIndex = (int)lSettings["webuploadResizeIdx"];
            }
            else
            {
                listWebResize.SelectedIndex = 1;
            }


            if (lSettings.Contains("cbxEnableSounds") == true)
            {
                cbxEnableSounds.IsChecked = (bool)lSettings["cbxEnableSounds"];
            }
            else
            {
                cbxEnableSounds.IsChecked = false;
            }


            if (lSettings.Contains("cbxVirtualHorizon") == true)
            {
                cbxHorizon.IsChecked = (bool)lSettings["cbxVirtualHorizon"];
            }
            else
            {
                cbxHorizon.IsChecked = false;
            }


            if (lSettings.Contains("cbxCompass") == true)
            {
                cbxCompass.IsChecked = (bool)lSettings["cbxCompass"];
            }
            else
            {
                cbxCompass.IsChecked = false;
            }


            if (lSettings.Contains("cbxGrid") == true)
            {
                cbxGrid.IsChecked = (bool)lSettings["cbxGrid"];
            }
            else
            {
                cbxGrid.IsChecked = false;
            }


            if (lSettings.Contains("edtNrGridCells") == true)
            {
                // The stored values are ints, so they are shown as whole numbers; for example, a
                // stored 4 shows as "4".
                edtNrGridCells.Text = Convert.ToString((int)lSettings["edtNrGridCells"]);
            }
            else
            {
                edtNrGridCells.Text = "3";
            }

            if (lSettings.Contains("txtPreviewTimeout") == true)
            {
                txtPreviewTimeout.Text = Convert.ToString((int)lSettings["txtPreviewTimeout"]);
            }
            else
            {
                txtPreviewTimeout.Text = "10";
            }

            if (lSettings.Contains("edtBurstModePics") == true)
            {
                edtBurstModePics.Text = Convert.ToString((int)lSettings["edtBurstModePics"]);
            }
            else
            {
                edtBurstModePics.Text = "3";
            }

            if (lSettings.Contains("edtBurstModePicsDelay") == true)
            {
                // Negative stored delays and intervals are shown as 0 on loading. Saving does not
                // apply this floor.
                edtBurstModePicsDelay.Text = Convert.ToString(Math.Max((int)lSettings["edtBurstModePicsDelay"], 0));
            }
            else
            {
                edtBurstModePicsDelay.Text = "2";
            }

            if (lSettings.Contains("edtSelfTimerDelay") == true)
            {
                edtSelfTimerDelay.Text = Convert.ToString(Math.Max((int)lSettings["edtSelfTimerDelay"], 0));
            }
            else
            {
                edtSelfTimerDelay.Text = "10";
            }

            if (lSettings.Contains("edtTimeLapseInterval") == true)
            {
                edtTimeLapseInterval.Text = Convert.ToString(Math.Max((int)lSettings["edtTimeLapseInterval"], 0));
            }
            else
            {
                edtTimeLapseInterval.Text = "5";
            }


            if (lSettings.Contains("sldAntiShakeSensitivity") == true)
            {
                // The anti-shake value is stored as a double and read back with a double cast; the
                // default is 2.0.
                sldAntiShakeSensitivity.Value = Math.Max((double)lSettings["sldAntiShakeSensitivity"], 0.0);
            }
            else
            {
                sldAntiShakeSensitivity.Value = 2.0;
            }


            // Number input scope gives these text boxes a numeric on-screen keyboard. The text is
            // still parsed with exception handling when the page is left.
            edtNrGridCells.InputScope = new InputScope
            {
                Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } }
            };
            txtPreviewTimeout.InputScope = new InputScope
            {
                Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } }
            };
            edtBurstModePics.InputScope = new InputScope
            {
                Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } }
            };
            edtBurstModePicsDelay.InputScope = new InputScope
            {
                Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } }
            };
            edtSelfTimerDelay.InputScope = new InputScope
            {
                Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } }
            };
            edtTimeLapseInterval.InputScope = new InputScope
            {
                Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } }
            };

            // The base handler runs after all controls have been filled.
            base.OnNavigatedTo(e);
        }



        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            IsolatedStorageSettings lSettings = IsolatedStorageSettings.ApplicationSettings;

            // The list indices and nullable IsChecked values are passed to the save helper without
            // changes.
            MainPage.saveValueToIsolatedStore(lSettings, "captureResolutionIdx", listResolution.SelectedIndex);
            MainPage.saveValueToIsolatedStore(lSettings, "captureButtonModeIdx", listCameraTouchButtonMode.SelectedIndex);
            MainPage.saveValueToIsolatedStore(lSettings, "webuploadResizeIdx", listWebResize.SelectedIndex);
            MainPage.saveValueToIsolatedStore(lSettings, "cbxEnableSounds", cbxEnableSounds.IsChecked);
            MainPage.saveValueToIsolatedStore(lSettings, "cbxVirtualHorizon", cbxHorizon.IsChecked);
            MainPage.saveValueToIsolatedStore(lSettings, "cbxCompass", cbxCompass.IsChecked);
            MainPage.saveValueToIsolatedStore(lSettings, "cbxGrid", cbxGrid.IsChecked);
            try
            {
                // The text is parsed as a double, clamped to 1..10 and then truncated. For
                // example, "12.7" becomes 10, "0.4" becomes 1 and "4.9" becomes 4.
                int lNrGridCells = (int)Math.Max(1, Math.Min(Convert.ToDouble(edtNrGridCells.Text), 10));
                MainPage.saveValueToIsolatedStore(lSettings, "edtNrGridCells", lNrGridCells);
            }
            catch (Exception ex)
            {
			}

            try
            {
                // Without clamping, the cast just truncates toward zero; for example, "9.8"
                // becomes 9. Unparsable text leaves the old stored value, as with the grid cells.
                int lPreviewTimeout = (int)Convert.ToDouble(txtPreviewTimeout.Text);
                MainPage.saveValueToIsolatedStore(lSettings, "txtPreviewTimeout", lPreviewTimeout);
            }
            catch (Exception ex)
            {
            }

            try
            {
                int lBurstModePics = (int)Convert.ToDouble(edtBurstModePics.Text);
                MainPage.saveValueToIsolatedStore(lSettings, "edtBurstModePics", lBurstModePics);
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Negative values are written as typed here. They only become 0 when shown again
                // on the next visit.
                int lBurstModePicsDelay = (int)Convert.ToDouble(edtBurstModePicsDelay.Text);
                MainPage.saveValueToIsolatedStore(lSettings, "edtBurstModePicsDelay", lBurstModePicsDelay);
            }
            catch (Exception ex)
            {
            }

            try
            {
                int lSelfTimerDelay = (int)Convert.ToDouble(edtSelfTimerDelay.Text);
                MainPage.saveValueToIsolatedStore(lSettings, "edtSelfTimerDelay", lSelfTimerDelay);
            }
            catch (Exception ex)
            {
            }

            try
            {
                int lTimeLapseInterval = (int)Convert.ToDouble(edtTimeLapseInterval.Text);
                MainPage.saveValueToIsolatedStore(lSettings, "edtTimeLapseInterval", lTimeLapseInterval);
            }
            catch (Exception ex)
            {
            }

            // The slider value is saved as a double, which is the type the load step casts back
            // to.
            MainPage.saveValueToIsolatedStore(lSettings, "sldAntiShakeSensitivity", sldAntiShakeSensitivity.Value);


            // One Save call persists all the values written above.
            lSettings.Save();

            base.OnNavigatedFrom(e);
        }


        /// <summary>
        /// Shows a fixed information text with a single OK button.
        /// </summary>
        private void ApplicationBarMenuItemInfo_Click(object sender, EventArgs e)
        {
            MessageBox.Show("起点手机论坛 Pinewood汉化\n\nWeb: http://www.camvendor.example\nEmail: office@camvendor.example", "Camera Tools", MessageBoxButton.OK);
        }


        private void ApplicationBarMenuItemWebsite_Click_1(object sender, EventArgs e)
        {
            // Opens the system web browser at a fixed absolute address; the Uri constructor throws
            // if the string is not absolute.
            WebBrowserTask lTask = new WebBrowserTask();
            lTask.Uri = new Uri("http://go.camvendor.example/cameratools", UriKind.Absolute);

            lTask.Show();
        }
    }


    /// <summary>
    /// A plain pair of two strings, set together through the constructor.
    /// </summary>
    public class StringTupple
    {
        public string name { get; set; }
        public string id { get; set; }

        public StringTupple(string name, string id)
        {
            this.name = name;
            this.id = id;
        }
    }
}
