// Stand-in of the Silverlight for Windows Phone core (System.Windows): the element tree, resources,
// the application object and message boxes. Plain: nothing is drawn or laid out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { NoWrap, Wrap }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None, OK, Cancel }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;

        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public static Thickness Parse(string text)
        {
            var v = Array.ConvertAll(text.Split(','), s => double.Parse(s, CultureInfo.InvariantCulture));
            return v.Length == 1 ? new Thickness(v[0]) : v.Length == 2 ? new Thickness(v[0], v[1], v[0], v[1]) : new Thickness(v[0], v[1], v[2], v[3]);
        }
    }

    public struct CornerRadius
    {
        public double Radius;

        public CornerRadius(double radius)
        {
            Radius = radius;
        }
    }

    public struct FontWeight
    {
        public int Weight;
    }

    public static class FontWeights
    {
        public static FontWeight Normal { get { return new FontWeight { Weight = 400 }; } }
        public static FontWeight Bold { get { return new FontWeight { Weight = 700 }; } }
    }

    public struct Duration
    {
        public TimeSpan TimeSpan;

        public static implicit operator Duration(TimeSpan time)
        {
            return new Duration { TimeSpan = time };
        }
    }

    public class PropertyPath
    {
        public string Path { get; private set; }

        public PropertyPath(string path)
        {
            Path = path;
        }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }

        public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class DependencyObject
    {
        public Dispatcher Dispatcher { get { return Dispatcher.Current; } }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class Style
    {
    }

    /// <summary>A template keeps its markup and builds its content when asked, with a data item for bindings.</summary>
    public class FrameworkTemplate : DependencyObject
    {
        internal System.Xml.Linq.XElement Markup;

        public DependencyObject LoadContent(object dataContext)
        {
            return (DependencyObject)XamlLoader.Build(Markup, dataContext);
        }
    }

    public class DataTemplate : FrameworkTemplate
    {
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event KeyEventHandler KeyUp;

        /// <summary>Host input: a finger touching this element; the event bubbles up through its parents.</summary>
        public void RaiseMouseLeftButtonDown()
        {
            var args = new MouseButtonEventArgs();
            // Every handler from this element up to the root runs with the same args and no
            // handled check, unlike Silverlight, where a handler that marks a mouse event handled
            // stops it from reaching further parents.
            for (UIElement e = this; e != null; e = (e as FrameworkElement)?.Parent as UIElement)
                e.MouseLeftButtonDown?.Invoke(e, args);
        }

        /// <summary>Host input: a key released while this element has the focus.</summary>
        public void RaiseKeyUp(Key key)
        {
            KeyUp?.Invoke(this, new KeyEventArgs(key));
        }
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> Names;
        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public DependencyObject Parent { get; internal set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public Style Style { get; set; }

        public object FindName(string name)
        {
            object found = null;
            for (FrameworkElement e = this; e != null && found == null; e = e.Parent as FrameworkElement)
            {
                if (e.Names != null)
                    e.Names.TryGetValue(name, out found);
            }
            return found;
        }
    }

    /// <summary>A list of child elements that gives each added child its parent.</summary>
    public class ElementCollection<T> : Collection<T> where T : UIElement
    {
        private readonly DependencyObject _owner;

        public ElementCollection(DependencyObject owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            // Nothing stops adding an element that already has a parent, unlike Silverlight, which
            // throws when an element is given to a second parent.
            base.InsertItem(index, item);
            if (item is FrameworkElement)
                (item as FrameworkElement).Parent = _owner;
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }

        public ApplicationUnhandledExceptionEventArgs(Exception e)
        {
            ExceptionObject = e;
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public UIElement RootVisual { get; set; }
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public Application()
        {
            Current = this;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>Raises UnhandledException; false when no handler marked the error handled.</summary>
        internal bool Handle(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(e);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    /// <summary>The phone's message box, printed to standard output; OK/Cancel is answered by the next input line.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            // Silverlight shows a modal dialog on the phone; here the caption and text only go to
            // standard output, and with an OK button the call returns OK at once.
            Console.WriteLine("[message] " + (caption.Length > 0 ? caption + ": " : "") + messageBoxText);
            if (button == MessageBoxButton.OK)
                return MessageBoxResult.OK;
            // For OK/Cancel the next line of standard input decides: only "ok" after trimming
            // gives OK, and any other text or the end of input gives Cancel, where the phone waits
            // for a tap.
            string answer = Console.In.ReadLine();
            return answer != null && answer.Trim() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}
