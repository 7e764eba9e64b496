// Stand-in for the Windows Phone 8 SDK: input events, message boxes, colours, brushes, shapes and bitmaps. JPEG is
// decoded and encoded for real through StbImageSharp and StbImageWriteSharp; Render draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using StandIn;
using StbImageSharp;
using StbImageWriteSharp;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK,
        OKCancel,
    }

    public enum MessageBoxResult
    {
        OK,
        Cancel,
    }

    public static class MessageBox
    {
        /// <summary>Waits for whoever drives the phone to answer.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            // On the phone this shows a modal dialog and returns the button the user taps. Here
            // the box is logged and PhoneDriver.MessageBoxAnswer picks the result. With no answer
            // set, the call throws InvalidOperationException instead of waiting.
            return PhoneDriver.AnswerMessageBox(messageBoxText, caption, button);
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public class ManipulationStartedEventArgs : RoutedEventArgs
    {
    }

    public class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        internal ManipulationCompletedEventArgs(Point translation)
        {
            TotalManipulation = new ManipulationDelta { Translation = translation };
        }

        public ManipulationDelta TotalManipulation { get; }
    }

    public class ManipulationDelta
    {
        public Point Translation { get; internal set; }
    }

    public enum InputScopeNameValue
    {
        Number,
    }

    public class InputScopeName
    {
        public InputScopeNameValue NameValue { get; set; }
    }

    public class InputScope
    {
        public List<InputScopeName> Names { get; } = new List<InputScopeName>();
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Transparent => Argb(0, 255, 255, 255);

        public static Color Black => Argb(255, 0, 0, 0);

        public static Color White => Argb(255, 255, 255, 255);

        public static Color Gray => Argb(255, 128, 128, 128);

        public static Color Red => Argb(255, 255, 0, 0);

        public static Color Green => Argb(255, 0, 128, 0);

        public static Color Orange => Argb(255, 255, 165, 0);

        private static Color Argb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public class Brush
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    /// <summary>Shows a camera's viewfinder; see Microsoft.Devices.CameraVideoBrushExtensions.</summary>
    public class VideoBrush : Brush
    {
    }

    public class ImageSource
    {
    }

    public class Transform
    {
    }
}

namespace System.Windows.Shapes
{
    public class Shape : FrameworkElement
    {
        public Brush Stroke { get; set; }

        public double StrokeThickness { get; set; }

        public Brush Fill { get; set; }
    }

    public class Line : Shape
    {
        public double X1 { get; set; }

        public double Y1 { get; set; }

        public double X2 { get; set; }

        public double Y2 { get; set; }
    }

    public class Ellipse : Shape
    {
    }

    public class Rectangle : Shape
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        None,
        DelayCreation,
    }

    public class BitmapSource : ImageSource
    {
    }

    public class BitmapImage : BitmapSource
    {
        public Uri UriSource { get; set; }

        public BitmapCreateOptions CreateOptions { get; set; } = BitmapCreateOptions.DelayCreation;
    }

    /// <summary>Pixels are ARGB, one int each, row by row.</summary>
    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int PixelWidth { get; private set; }

        public int PixelHeight { get; private set; }

        public int[] Pixels { get; private set; }

        public void Render(UIElement element, Transform transform)
        {
        }

        /// <summary>
        /// On the phone this asks for the bitmap to be redrawn after Pixels change; this stub does
        /// nothing, since no bitmap is ever drawn.
        /// </summary>
        public void Invalidate()
        {
        }

        internal void Load(int width, int height, byte[] rgba)
        {
            PixelWidth = width;
            PixelHeight = height;
            Pixels = new int[width * height];
            for (int i = 0; i < Pixels.Length; ++i)
            {
                Pixels[i] = (rgba[4 * i + 3] << 24) | (rgba[4 * i] << 16) | (rgba[4 * i + 1] << 8) | rgba[4 * i + 2];
            }
        }
    }

    public static class Extensions
    {
        public static void LoadJpeg(this WriteableBitmap bitmap, Stream source)
        {
            ImageResult image = ImageResult.FromStream(source, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            bitmap.Load(image.Width, image.Height, image.Data);
        }

        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            if (targetWidth != bitmap.PixelWidth || targetHeight != bitmap.PixelHeight)
            {
                bitmap = bitmap.Resize(targetWidth, targetHeight, WriteableBitmapExtensions.Interpolation.NearestNeighbor);
            }
            var rgba = new byte[bitmap.Pixels.Length * 4];
            for (int i = 0; i < bitmap.Pixels.Length; ++i)
            {
                int p = bitmap.Pixels[i];
                rgba[4 * i] = (byte)(p >> 16);
                rgba[4 * i + 1] = (byte)(p >> 8);
                rgba[4 * i + 2] = (byte)p;
                rgba[4 * i + 3] = 255;
            }
            new ImageWriter().WriteJpg(rgba, bitmap.PixelWidth, bitmap.PixelHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, targetStream, quality);
        }
    }

    /// <summary>Stand-in for WriteableBitmapEx's resize.</summary>
    public static class WriteableBitmapExtensions
    {
        public enum Interpolation
        {
            NearestNeighbor,
        }

        public static WriteableBitmap Resize(this WriteableBitmap bmp, int width, int height, Interpolation interpolation)
        {
            var result = new WriteableBitmap(width, height);
            for (int y = 0; y < height; ++y)
            {
                int sourceRow = y * bmp.PixelHeight / height * bmp.PixelWidth;
                for (int x = 0; x < width; ++x)
                {
                    result.Pixels[y * width + x] = bmp.Pixels[sourceRow + x * bmp.PixelWidth / width];
                }
            }
            return result;
        }
    }
}
