// Stand-in for the Windows Phone 8 SDK: the camera, its shutter key, the accelerometer and compass, the phone's
// pictures, the app's own files and sound output. The driver (Phone) plays the person holding the phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using StandIn;
using StbImageWriteSharp;

namespace Microsoft.Devices
{
    public enum FlashMode
    {
        On = 1,
        Off = 2,
        Auto = 3,
        RedEyeReduction = 4,
    }

    public class CameraOperationCompletedEventArgs : EventArgs
    {
        internal CameraOperationCompletedEventArgs(bool succeeded)
        {
            Succeeded = succeeded;
        }

        public bool Succeeded { get; }
    }

    public class ContentReadyEventArgs : EventArgs
    {
        internal ContentReadyEventArgs(Stream imageStream)
        {
            ImageStream = imageStream;
        }

        public Stream ImageStream { get; }
    }

    /// <summary>Raises its events off the UI thread, as the phone's camera does.</summary>
    public class PhotoCamera : IDisposable
    {
        /// <summary>
        /// A fixed list of three sizes whatever the phone, where the phone lists its own sensor's
        /// resolutions.
        /// </summary>
        private static readonly Size[] s_resolutions = { new Size(320, 240), new Size(640, 480), new Size(1280, 960) };
        private static int s_shots;
        public event EventHandler<CameraOperationCompletedEventArgs> Initialized;

        public event EventHandler<CameraOperationCompletedEventArgs> AutoFocusCompleted;

        public event EventHandler<ContentReadyEventArgs> CaptureImageAvailable;

        public event EventHandler<ContentReadyEventArgs> CaptureThumbnailAvailable;

        public IEnumerable<Size> AvailableResolutions => s_resolutions;

        public Size Resolution { get; set; } = s_resolutions[0];

        public FlashMode FlashMode { get; set; } = FlashMode.Auto;

        /// <summary>
        /// Always true here, and any flash mode counts as supported, where the phone answers from
        /// its hardware.
        /// </summary>
        public bool IsFocusSupported => true;

        public bool IsFlashModeSupported(FlashMode mode)
        {
            return true;
        }

        public void Focus()
        {
            bool succeeded = PhoneDriver.FocusSucceeds;
            Deployment.Current.Dispatcher.Background(() => AutoFocusCompleted?.Invoke(this, new CameraOperationCompletedEventArgs(succeeded)));
        }

        /// <summary>
        /// Does nothing here: a focus already started still raises AutoFocusCompleted, where the
        /// phone stops the focus under way.
        /// </summary>
        public void CancelFocus()
        {
        }

        /// <summary>Delivers a JPEG of the current resolution, a picture that differs from shot to shot.</summary>
        public void CaptureImage()
        {
            int width = (int)Resolution.Width;
            int height = (int)Resolution.Height;
            int shot = ++s_shots;
            Deployment.Current.Dispatcher.Background(() =>
            {
                var rgba = new byte[width * height * 4];
                for (int i = 0; i < width * height; ++i)
                {
                    rgba[4 * i] = (byte)(i % width * 255 / width);
                    rgba[4 * i + 1] = (byte)(i / width * 255 / height);
                    rgba[4 * i + 2] = (byte)(shot * 40);
                    rgba[4 * i + 3] = 255;
                }
                var jpeg = new MemoryStream();
                new ImageWriter().WriteJpg(rgba, width, height, ColorComponents.RedGreenBlueAlpha, jpeg, 90);
                PhoneDriver.Report(string.Format("camera shot {0} x {1}, flash {2}", width, height, FlashMode));
                CaptureThumbnailAvailable?.Invoke(this, new ContentReadyEventArgs(new MemoryStream(jpeg.ToArray())));
                CaptureImageAvailable?.Invoke(this, new ContentReadyEventArgs(new MemoryStream(jpeg.ToArray())));
            });
        }

        /// <summary>
        /// Only drops the handlers, so a capture already under way raises nothing.
        /// </summary>
        public void Dispose()
        {
            Initialized = null;
            AutoFocusCompleted = null;
            CaptureImageAvailable = null;
            CaptureThumbnailAvailable = null;
        }

        /// <summary>The camera starts once a VideoBrush shows it.</summary>
        internal void Start()
        {
            Deployment.Current.Dispatcher.Background(() => Initialized?.Invoke(this, new CameraOperationCompletedEventArgs(true)));
        }
    }

    public static class CameraVideoBrushExtensions
    {
        /// <summary>
        /// The brush is ignored and no preview is shown; it only starts the camera, so Initialized
        /// follows.
        /// </summary>
        public static void SetSource(this VideoBrush brush, PhotoCamera camera)
        {
            camera.Start();
        }
    }

    public static class CameraButtons
    {
        public static event EventHandler ShutterKeyHalfPressed;

        public static event EventHandler ShutterKeyPressed;

        public static event EventHandler ShutterKeyReleased;

        internal static void Reset()
        {
            ShutterKeyHalfPressed = ShutterKeyPressed = ShutterKeyReleased = null;
        }

        internal static void HalfPress() => ShutterKeyHalfPressed?.Invoke(null, EventArgs.Empty);

        internal static void FullPress() => ShutterKeyPressed?.Invoke(null, EventArgs.Empty);

        internal static void Release() => ShutterKeyReleased?.Invoke(null, EventArgs.Empty);
    }
}

namespace Microsoft.Devices.Sensors
{
    public class AccelerometerReadingEventArgs : EventArgs
    {
        internal AccelerometerReadingEventArgs(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }

    /// <summary>While started, reads the phone's tilt fifty times a second, off the UI thread.</summary>
    public sealed class Accelerometer
    {
        private Dispatcher m_dispatcher;
        private object m_timer;

        public event EventHandler<AccelerometerReadingEventArgs> ReadingChanged;

        public void Start()
        {
            if (m_timer == null)
            {
                m_dispatcher = Deployment.Current.Dispatcher;
                m_timer = m_dispatcher.Schedule(TimeSpan.FromMilliseconds(20), Read);
            }
        }

        public void Stop()
        {
            if (m_timer != null)
            {
                m_dispatcher.Cancel(m_timer);
                m_timer = null;
            }
        }

        private void Read()
        {
            m_timer = m_dispatcher.Schedule(TimeSpan.FromMilliseconds(20), Read);
            double[] tilt = PhoneDriver.Tilt;
            m_dispatcher.Background(() => ReadingChanged?.Invoke(this, new AccelerometerReadingEventArgs(tilt[0], tilt[1], tilt[2])));
        }
    }

    public sealed class Compass
    {
        /// <summary>
        /// Always false here, where the phone reports whether it has a compass.
        /// </summary>
        public static bool IsSupported => false;
    }
}

namespace Microsoft.Xna.Framework
{
    public static class TitleContainer
    {
        /// <summary>Opens one of the app's own files, installed beside it.</summary>
        public static Stream OpenStream(string name)
        {
            return File.OpenRead(Path.Combine(PhoneDriver.AppFolder, name));
        }
    }

    public static class FrameworkDispatcher
    {
        /// <summary>
        /// Does nothing here, where XNA processes its pending framework messages, which sound
        /// playback on the phone depends on.
        /// </summary>
        public static void Update()
        {
        }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public class SoundEffect
    {
        private readonly string m_name;
        private readonly TimeSpan m_duration;

        private SoundEffect(string name, TimeSpan duration)
        {
            m_name = name;
            m_duration = duration;
        }

        /// <summary>Reads a PCM WAV file: its format and the length of its data.</summary>
        public static SoundEffect FromStream(Stream stream)
        {
            var reader = new BinaryReader(stream);
            if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE")
            {
                throw new ArgumentException("The stream is not a WAV file.");
            }
            int bytesPerSecond = 0;
            while (stream.Position < stream.Length)
            {
                string chunk = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                if (chunk == "fmt ")
                {
                    reader.ReadBytes(8);
                    bytesPerSecond = reader.ReadInt32();
                    reader.ReadBytes(size - 12);
                }
                else if (chunk == "data" && bytesPerSecond > 0)
                {
                    return new SoundEffect(Path.GetFileName((stream as FileStream)?.Name), TimeSpan.FromSeconds((double)size / bytesPerSecond));
                }
                else
                {
                    reader.ReadBytes(size);
                }
            }
            throw new ArgumentException("The WAV file has no sound data.");
        }

        /// <summary>
        /// Plays nothing and always returns true: it only reports the file name and length, where
        /// XNA plays the sound and can return false.
        /// </summary>
        public bool Play()
        {
            PhoneDriver.Report(string.Format("sound {0} ({1:0.00} s)", m_name, m_duration.TotalSeconds));
            return true;
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public class MediaLibrary
    {
        /// <summary>Keeps the picture as a file in the phone's picture folder; a name already taken gets a number.</summary>
        public void SavePicture(string name, Stream source)
        {
            Directory.CreateDirectory(PhoneDriver.PicturesFolder);
            string path = Path.Combine(PhoneDriver.PicturesFolder, name);
            for (int i = 2; File.Exists(path); ++i)
            {
                path = Path.Combine(PhoneDriver.PicturesFolder, string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(name), i, Path.GetExtension(name)));
            }
            using (FileStream file = File.Create(path))
            {
                source.CopyTo(file);
            }
            PhoneDriver.Report(string.Format("picture saved {0} ({1} bytes)", Path.GetFileName(path), new FileInfo(path).Length));
        }
    }
}
