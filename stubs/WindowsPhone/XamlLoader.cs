// Stand-in of Silverlight's runtime XAML reader behind Application.LoadComponent: builds an object tree from
// the XAML embedded in the app, with resources, {StaticResource}, events wired to the root's methods,
// templates kept for later and {Binding} applied when a template is built for a data item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows
{
    internal class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] RuntimeNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Media.Imaging" };
        private static readonly string[] ContentProperties = { "Children", "Child", "Content", "Items", "Layers", "Buttons", "Text" };

        /// <summary>Resources the phone's theme provides.</summary>
        private static readonly Dictionary<string, object> Theme = new Dictionary<string, object>
        {
            { "PhoneFontFamilyNormal", new FontFamily("Segoe WP") },
            { "PhoneFontSizeNormal", 20.0 },
            { "PhoneForegroundBrush", new SolidColorBrush(Colors.White) },
            { "PhoneTextTitle1Style", new Style() }
        };

        private readonly object _root;
        private readonly object _dataContext;
        private readonly List<object> _building = new List<object>();
        private readonly Dictionary<string, object> _names = new Dictionary<string, object>();

        private XamlLoader(object root, object dataContext)
        {
            _root = root;
            _dataContext = dataContext;
        }

        public static void Load(object component, Uri resourceLocator)
        {
            var loader = new XamlLoader(component, null);
            loader.Fill(component, Read(resourceLocator.OriginalString));
            if (component is FrameworkElement)
                (component as FrameworkElement).Names = loader._names;
        }

        /// <summary>Creates the x:Class of the XAML at a path of the app, e.g. "/Tools/Attributes.xaml"; null when
        /// the app has no such XAML.</summary>
        public static object CreatePage(string path)
        {
            XElement xaml = Read(path);
            return xaml == null ? null : Activator.CreateInstance(FindType((string)xaml.Attribute(X + "Class")));
        }

        public static object Build(XElement markup, object dataContext)
        {
            var loader = new XamlLoader(null, dataContext);
            object built = loader.Create(markup);
            if (built is FrameworkElement)
                (built as FrameworkElement).Names = loader._names;
            return built;
        }

        private static XElement Read(string path)
        {
            // The assembly named before ";component/" is ignored and every assembly from
            // Assemblies is searched in turn for a manifest resource of that name, unlike
            // Silverlight, which reads from the named assembly.
            int component = path.IndexOf(";component/");
            string name = component < 0 ? path.TrimStart('/') : path.Substring(component + 11);
            foreach (Assembly assembly in Assemblies())
            {
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    if (stream != null)
                        return XElement.Load(stream);
                }
            }
            return null;
        }

        private static IEnumerable<Assembly> Assemblies()
        {
            Assembly app = Application.Current.GetType().Assembly;
            yield return app;
            yield return typeof(XamlLoader).Assembly;
            yield return typeof(string).Assembly;
            foreach (AssemblyName reference in app.GetReferencedAssemblies())
                yield return Assembly.Load(reference);
        }

        private static Type FindType(string fullName)
        {
            return Assemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null) ?? throw new InvalidOperationException("XAML type not found: " + fullName);
        }

        private static Type ElementType(XName name)
        {
            string ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:"))
                return FindType(ns.Substring(14).Split(';')[0] + "." + name.LocalName);
            foreach (string runtime in RuntimeNamespaces)
            {
                Type t = typeof(XamlLoader).Assembly.GetType(runtime + "." + name.LocalName);
                if (t != null)
                    return t;
            }
            throw new InvalidOperationException("XAML element not known: " + name.LocalName);
        }

        private object Create(XElement element)
        {
            Type type = ElementType(element.Name);
            if (type == typeof(string))
                return element.Value;
            object built = Activator.CreateInstance(type);
            Fill(built, element);
            return built;
        }

        private void Fill(object target, XElement element)
        {
            if (target is FrameworkTemplate)
            {
                (target as FrameworkTemplate).Markup = element.Elements().First();
                return;
            }
            _building.Add(target);
            Type type = target.GetType();
            foreach (XAttribute attribute in element.Attributes())
            {
                // Attributes whose name holds a dot, such as attached properties, are never set
                // here, unlike Silverlight, which applies them to the element.
                if (attribute.IsNamespaceDeclaration || attribute.Name == X + "Class" || attribute.Name == X + "Key")
                    continue;
                if (attribute.Name == X + "Name" || attribute.Name.LocalName == "Name")
                {
                    _names[attribute.Value] = target;
                    type.GetProperty("Name")?.SetValue(target, attribute.Value);
                }
                else if (!attribute.Name.LocalName.Contains('.'))
                    SetMember(target, attribute.Name.LocalName, attribute.Value);
            }
            foreach (XElement child in element.Elements())
            {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot >= 0)
                {
                    PropertyInfo property = type.GetProperty(child.Name.LocalName.Substring(dot + 1));
                    foreach (XElement value in child.Elements())
                        AddTo(target, property, value);
                }
                else
                    AddTo(target, ContentProperty(type), child);
            }
            if (!element.HasElements && element.Value.Trim().Length > 0)
                ContentProperty(type).SetValue(target, element.Value.Trim());
            _building.Remove(target);
        }

        private static PropertyInfo ContentProperty(Type type)
        {
            return ContentProperties.Select(n => type.GetProperty(n)).First(p => p != null);
        }

        /// <summary>Sets a property to a child element, or adds the child to the collection or dictionary the
        /// property holds.</summary>
        private void AddTo(object target, PropertyInfo property, XElement child)
        {
            object value = Create(child);
            object existing = property.GetValue(target);
            if (existing is IDictionary)
                (existing as IDictionary)[(string)child.Attribute(X + "Key")] = value;
            else if (existing is IList && !property.PropertyType.IsInstanceOfType(value))
                (existing as IList).Add(value);
            else
                property.SetValue(target, value);
        }

        private void SetMember(object target, string name, string text)
        {
            EventInfo e = target.GetType().GetEvent(name);
            if (e != null)
            {
                MethodInfo handler = _root.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                e.AddEventHandler(target, handler.CreateDelegate(e.EventHandlerType, _root));
                return;
            }
            PropertyInfo property = target.GetType().GetProperty(name) ?? throw new InvalidOperationException(target.GetType().Name + " has no " + name);
            // Only StaticResource and Binding are understood; any other markup extension, such as
            // x:Null or TemplateBinding, leaves the property at its default, unlike Silverlight,
            // which supports them.
            Match markup = Regex.Match(text, @"^\{(\w+)\s*(.*)\}$");
            if (!markup.Success)
                property.SetValue(target, Convert(text, property.PropertyType));
            else if (markup.Groups[1].Value == "StaticResource")
                property.SetValue(target, FindResource(markup.Groups[2].Value.Trim()));
            else if (markup.Groups[1].Value == "Binding" && _dataContext != null)
                property.SetValue(target, Bind(markup.Groups[2].Value, property.PropertyType));
        }

        private object FindResource(string key)
        {
            object found;
            for (int i = _building.Count - 1; i >= 0; i--)
            {
                if (_building[i] is FrameworkElement && (_building[i] as FrameworkElement).Resources.TryGetValue(key, out found))
                    return found;
            }
            if (Application.Current.Resources.TryGetValue(key, out found) || Theme.TryGetValue(key, out found))
                return found;
            throw new InvalidOperationException("Resource not found: " + key);
        }

        /// <summary>{Binding Path, Converter={StaticResource Key}, ConverterParameter=Text} on the data item; a
        /// path step may index a dictionary, as in Attributes[Name].</summary>
        private object Bind(string binding, Type targetType)
        {
            // A binding is evaluated once while the template is built and the result is stored as
            // a plain value, unlike Silverlight, which keeps a live binding that follows later
            // changes of the source.
            var parts = Regex.Split(binding, @",\s*(?![^{]*\})").Select(p => p.Trim()).ToList();
            string path = parts.FirstOrDefault(p => !p.Contains('=')) ?? parts.Where(p => p.StartsWith("Path=")).Select(p => p.Substring(5)).FirstOrDefault();
            object value = _dataContext;
            foreach (Match step in Regex.Matches(path ?? "", @"(\w+)(?:\[(\w+)\])?"))
            {
                value = value?.GetType().GetProperty(step.Groups[1].Value).GetValue(value);
                if (step.Groups[2].Success)
                {
                    var dictionary = value as IDictionary;
                    value = dictionary != null && dictionary.Contains(step.Groups[2].Value) ? dictionary[step.Groups[2].Value] : null;
                }
            }
            string converter = parts.Where(p => p.StartsWith("Converter=")).Select(p => Regex.Match(p, @"StaticResource\s+(\w+)").Groups[1].Value).FirstOrDefault();
            if (converter != null)
            {
                string parameter = parts.Where(p => p.StartsWith("ConverterParameter=")).Select(p => p.Substring(19)).FirstOrDefault();
                value = (FindResource(converter) as IValueConverter).Convert(value, targetType, parameter, CultureInfo.CurrentCulture);
            }
            return targetType == typeof(string) ? value?.ToString() : value;
        }

        private static object Convert(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(Uri))
                return new Uri(text, UriKind.RelativeOrAbsolute);
            if (type.IsPrimitive)
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            MethodInfo parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, new[] { typeof(string) }) ?? throw new InvalidOperationException("XAML cannot convert text to " + type.Name);
            return parse.Invoke(null, new object[] { text });
        }
    }
}
