// Stand-in of the Silverlight for Windows Phone controls (System.Windows.Controls): each control holds its
// properties and raises its events; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }

    public class ControlTemplate : FrameworkTemplate
    {
    }

    public class RowDefinition : DependencyObject
    {
        public string Height { get; set; }
    }

    public class Panel : FrameworkElement
    {
        public ElementCollection<UIElement> Children { get; private set; }
        public Brush Background { get; set; }

        public Panel()
        {
            Children = new ElementCollection<UIElement>(this);
        }
    }

    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Canvas : Panel
    {
    }

    public class Border : FrameworkElement
    {
        private UIElement _child;
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }

        public UIElement Child
        {
            get { return _child; }
            set
            {
                _child = value;
                if (value is FrameworkElement)
                    (value as FrameworkElement).Parent = this;
            }
        }
    }

    public class Control : FrameworkElement
    {
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                _content = value;
                if (value is FrameworkElement)
                    (value as FrameworkElement).Parent = this;
            }
        }
    }

    public class UserControl : ContentControl
    {
    }

    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    }

    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>Host input: a finger tapping the button.</summary>
        public virtual void RaiseClick()
        {
            // Click is raised even when IsEnabled is false, unlike Silverlight, where a disabled
            // button takes no tap.
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class Button : ButtonBase
    {
    }

    public class CheckBox : ButtonBase
    {
        public bool? IsChecked { get; set; } = false;

        public override void RaiseClick()
        {
            // Only IsChecked changes here; the Checked and Unchecked events that a Silverlight
            // CheckBox raises on a tap do not exist in this stub.
            IsChecked = IsChecked != true;
            base.RaiseClick();
        }
    }

    public class Slider : Control
    {
        private double _value;
        private double _minimum;

        /// <summary>As on the phone, a value below a new minimum is raised to it.</summary>
        public double Minimum
        {
            get { return _minimum; }
            set
            {
                _minimum = value;
                Value = _value;
            }
        }

        /// <summary>
        /// Setting Maximum below the current Value leaves Value as it is in this stub, whereas
        /// Silverlight's RangeBase coerces Value down to the new Maximum.
        /// </summary>
        public double Maximum { get; set; } = 10;
        public double SmallChange { get; set; }
        public double LargeChange { get; set; }
        public event RoutedPropertyChangedEventHandler<double> ValueChanged;

        public double Value
        {
            get { return _value; }
            set
            {
                double old = _value;
                _value = Math.Max(Minimum, Math.Min(Maximum, value));
                if (old != _value)
                    ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<double>(old, _value));
            }
        }
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public Brush Foreground { get; set; }
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public TextWrapping TextWrapping { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }

    /// <summary>Items are the elements shown: the children given in markup, or one element per item of
    /// ItemsSource made from the ItemTemplate.</summary>
    public class ItemsControl : Control
    {
        private IEnumerable _itemsSource;
        public List<object> Items { get; } = new List<object>();
        public DataTemplate ItemTemplate { get; set; }

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                _itemsSource = value;
                Items.Clear();
                // A null ItemsSource throws here, whereas Silverlight accepts null and clears the
                // items; later changes to the source collection are not followed, and Items holds
                // the generated elements rather than the data items.
                foreach (object item in value)
                    Items.Add(ItemTemplate == null ? item : ItemTemplate.LoadContent(item));
            }
        }
    }

    public class ListBox : ItemsControl
    {
    }
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>A popup over the page; open ones are listed for the host's screen.</summary>
    public class Popup : FrameworkElement
    {
        public static readonly List<Popup> Opened = new List<Popup>();
        public UIElement Child { get; set; }

        public bool IsOpen
        {
            get { return Opened.Contains(this); }
            set
            {
                Opened.Remove(this);
                if (value)
                    Opened.Add(this);
            }
        }
    }
}
