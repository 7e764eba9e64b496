// Stand-in for the Windows Phone 8 SDK: what Application.LoadComponent does with a page's markup. It builds the
// elements, sets the attributes that the stand-in types hold (the rest is layout and look, and is skipped), resolves
// {StaticResource}, registers each x:Name and hooks every event attribute to the handler of that name.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace StandIn
{
    internal static class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly string[] s_presentationNamespaces = { "System.Windows.Controls", "System.Windows.Shapes", "System.Windows.Media", "System.Windows" };

        /// <summary>Loads "/Assembly;component/Name.xaml", which the app's build embeds as "Name.xaml".</summary>
        internal static void Load(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString;
            string name = path.Substring(path.IndexOf(";component/", StringComparison.Ordinal) + ";component/".Length);
            XElement root;
            using (Stream markup = component.GetType().Assembly.GetManifestResourceStream(name))
            {
                root = XDocument.Load(markup ?? throw new IOException("No XAML resource " + name + ".")).Root;
            }
            Fill(component, root, component);
        }

        private static void Fill(object target, XElement markup, object root)
        {
            foreach (XAttribute attribute in markup.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                SetAttribute(target, attribute, root);
            }
            foreach (XElement child in markup.Elements())
            {
                if (child.Name.LocalName.Contains('.'))
                {
                    PropertyInfo property = target.GetType().GetProperty(child.Name.LocalName.Split('.')[1]);
                    // A property element naming a property the type lacks is skipped here, where
                    // the XAML parser throws a XamlParseException.
                    if (property == null)
                    {
                        continue;
                    }
                    foreach (XElement item in child.Elements())
                    {
                        object value = Create(item, root);
                        if (property.GetValue(target) is IList list)
                        {
                            list.Add(value);
                        }
                        else
                        {
                            property.SetValue(target, value);
                        }
                    }
                }
                else
                {
                    AddChild(target, Create(child, root));
                }
            }
        }

        private static object Create(XElement markup, object root)
        {
            object element = Activator.CreateInstance(FindType(markup.Name, root));
            Fill(element, markup, root);
            return element;
        }

        private static Type FindType(XName name, object root)
        {
            string xmlns = name.NamespaceName;
            Assembly[] assemblies = { typeof(XamlLoader).Assembly, root.GetType().Assembly };
            string[] namespaces = xmlns == Presentation ? s_presentationNamespaces : new[] { xmlns.Substring("clr-namespace:".Length).Split(';')[0] };
            Type type = namespaces.SelectMany(ns => assemblies.Select(a => a.GetType(ns + "." + name.LocalName))).FirstOrDefault(t => t != null);
            return type ?? throw new InvalidOperationException("The XAML names an unknown type " + name + ".");
        }

        private static void AddChild(object parent, object child)
        {
            if (child is UIElement element)
            {
                element.Parent = parent as UIElement;
            }
            switch (parent)
            {
                case Panel panel:
                    panel.Children.Add((UIElement)child);
                    break;
                case ContentControl control:
                    control.Content = child;
                    break;
                case UserControl control:
                    control.Content = (UIElement)child;
                    break;
                case Border border:
                    border.Child = (UIElement)child;
                    break;
                default:
                    throw new InvalidOperationException(parent.GetType().Name + " holds no content.");
            }
        }

        private static void SetAttribute(object target, XAttribute attribute, object root)
        {
            XName name = attribute.Name;
            if (name.Namespace == X)
            {
                if (name.LocalName == "Name")
                {
                    ((FrameworkElement)root).Names.Add(attribute.Value, target);
                }
                return;
            }
            // Attached properties such as Grid.Row, and attributes in other namespaces, are
            // dropped here, where the XAML parser sets or checks them.
            if (name.Namespace != XNamespace.None || name.LocalName.Contains('.'))
            {
                return;
            }
            EventInfo evt = target.GetType().GetEvent(name.LocalName);
            if (evt != null)
            {
                MethodInfo handler = root.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new MissingMethodException(root.GetType().Name, attribute.Value);
                evt.AddEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType, root, handler));
                return;
            }
            object value = attribute.Value;
            // Only the application's resources are searched here, where {StaticResource} first
            // looks through the resources of the element and its parents up to the page.
            if (attribute.Value.StartsWith("{StaticResource ", StringComparison.Ordinal))
            {
                string key = attribute.Value.Substring(16).TrimEnd('}').Trim();
                value = Application.Current.Resources.TryGetValue(key, out object resource) ? resource : throw new InvalidOperationException("No resource " + key + ".");
            }
            PropertyInfo property = target.GetType().GetProperty(name.LocalName);
            // An attribute naming no writable property is skipped silently here, where the XAML
            // parser throws; a {Binding} value is left unset rather than turned into a data
            // binding.
            if (property != null && property.CanWrite && !attribute.Value.StartsWith("{Binding", StringComparison.Ordinal))
            {
                property.SetValue(target, value is string text ? Convert(text, property.PropertyType) : value);
            }
        }

        private static object Convert(string text, Type type)
        {
            Type plain = Nullable.GetUnderlyingType(type) ?? type;
            if (plain == typeof(string) || plain == typeof(object))
            {
                return text;
            }
            if (plain.IsEnum)
            {
                return Enum.Parse(plain, text);
            }
            if (plain == typeof(Thickness))
            {
                double[] v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return v.Length == 1 ? new Thickness(v[0], v[0], v[0], v[0]) : new Thickness(v[0], v[1], v[2], v[3]);
            }
            // Only color names from Colors are read here, where the XAML parser also takes hex
            // colors such as #FF0000FF.
            if (plain == typeof(Brush))
            {
                return new SolidColorBrush((Color)typeof(Colors).GetProperty(text).GetValue(null));
            }
            if (plain == typeof(ImageSource))
            {
                return new BitmapImage { UriSource = new Uri(text, UriKind.Relative) };
            }
            return System.Convert.ChangeType(text, plain, CultureInfo.InvariantCulture);
        }
    }
}
