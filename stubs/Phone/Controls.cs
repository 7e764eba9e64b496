// Stand-in for the Windows Phone 8 SDK: elements and controls as plain objects that hold their properties and raise
// their events. Layout and look are not rebuilt.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed,
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }

        public double Height { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DependencyObject
    {
        public Dispatcher Dispatcher => Deployment.Current.Dispatcher;
    }

    public class UIElement : DependencyObject
    {
        /// <summary>The element that holds this one in the page's markup.</summary>
        internal UIElement Parent;

        public Visibility Visibility { get; set; }

        public event EventHandler<GestureEventArgs> Tap;

        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;

        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        internal bool IsShown => Visibility == Visibility.Visible && (Parent == null || Parent.IsShown);

        /// <summary>A finger on the element, moved by the given translation, then lifted; a tap when it did not move.</summary>
        internal void Touch(Point translation, Action whileDown = null)
        {
            ManipulationStarted?.Invoke(this, new ManipulationStartedEventArgs());
            whileDown?.Invoke();
            ManipulationCompleted?.Invoke(this, new ManipulationCompletedEventArgs(translation));
            if (translation.X == 0 && translation.Y == 0)
            {
                Tap?.Invoke(this, new GestureEventArgs());
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();

        public double Width { get; set; } = double.NaN;

        public double Height { get; set; } = double.NaN;

        /// <summary>
        /// No layout runs, so ActualWidth and ActualHeight are just Width and Height, or 0 while
        /// unset (NaN), where the phone reports the arranged size.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;

        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;

        public Thickness Margin { get; set; }

        public object FindName(string name)
        {
            return Names.TryGetValue(name, out object element) ? element : null;
        }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public double FontSize { get; set; }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }
    }

    public class Panel : FrameworkElement
    {
        public Brush Background { get; set; }

        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class Canvas : Panel
    {
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class Border : FrameworkElement
    {
        public Brush Background { get; set; }

        public UIElement Child { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";

        public double FontSize { get; set; }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = "";

        public bool AcceptsReturn { get; set; }

        public InputScope InputScope { get; set; }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class CheckBox : ContentControl
    {
        public bool? IsChecked { get; set; } = false;
    }

    public class RangeBase : Control
    {
        private double m_minimum;
        private double m_maximum;
        private double m_value;

        public double Minimum
        {
            get { return m_minimum; }
            set { m_minimum = value; Maximum = Math.Max(m_maximum, value); }
        }

        public double Maximum
        {
            get { return m_maximum; }
            set { m_maximum = Math.Max(value, m_minimum); Value = m_value; }
        }

        public double Value
        {
            get { return m_value; }
            set { m_value = Math.Max(m_minimum, Math.Min(value, m_maximum)); }
        }
    }

    public class Slider : RangeBase
    {
        public Slider()
        {
            Maximum = 10;
        }
    }

    public class ProgressBar : RangeBase
    {
        public ProgressBar()
        {
            Maximum = 100;
        }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    /// <summary>
    /// Carries no AddedItems or RemovedItems, which the phone's selection event lists.
    /// </summary>
    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }

    public class ListBox : Primitives.Selector
    {
    }
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>A list of items with one selected entry; a new ItemsSource clears the selection.</summary>
    public class Selector : Control
    {
        private IEnumerable m_itemsSource;
        private int m_selectedIndex = -1;

        public IEnumerable ItemsSource
        {
            get { return m_itemsSource; }
            set { m_itemsSource = value; SelectedIndex = -1; }
        }

        internal List<object> Items => m_itemsSource == null ? new List<object>() : m_itemsSource.Cast<object>().ToList();

        public int SelectedIndex
        {
            get { return m_selectedIndex; }
            set
            {
                if (value < -1 || value >= Items.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                if (value != m_selectedIndex)
                {
                    m_selectedIndex = value;
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
                }
            }
        }

        /// <summary>
        /// Read-only here, where the phone's Selector also lets code set SelectedItem.
        /// </summary>
        public object SelectedItem => m_selectedIndex < 0 ? null : Items[m_selectedIndex];

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }
}
