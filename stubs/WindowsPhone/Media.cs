// Stand-in of Silverlight's media types (System.Windows.Media, .Imaging, .Animation): colours, brushes and
// images are plain holders; a storyboard sets its animations' target properties when its duration ends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Threading;

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        /// <summary>Reads "#AARRGGBB", "#RRGGBB" or a colour name of Colors.</summary>
        public static Color Parse(string text)
        {
            if (!text.StartsWith("#"))
                return (Color)typeof(Colors).GetProperty(text).GetValue(null);
            uint v = uint.Parse(text.Substring(1), NumberStyles.HexNumber);
            return FromArgb(text.Length == 7 ? (byte)255 : (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    /// <summary>
    /// Only six colour names exist here, so Color.Parse fails on names that Silverlight's Colors
    /// class does know, such as Gray or Yellow.
    /// </summary>
    public static class Colors
    {
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color Blue { get { return Color.FromArgb(255, 0, 0, 255); } }
    }

    public class Brush : DependencyObject
    {
        public static Brush Parse(string text)
        {
            return new SolidColorBrush(Color.Parse(text));
        }
    }

    public class SolidColorBrush : Brush
    {
        public Color Color { get; set; }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public override string ToString()
        {
            return Color.ToString();
        }
    }

    public class FontFamily
    {
        public string Source { get; private set; }

        public FontFamily(string familyName)
        {
            Source = familyName;
        }
    }

    public class ImageSource : DependencyObject
    {
    }

    public class Transform : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }
    }

    public class BitmapImage : BitmapSource
    {
        public Uri UriSource { get; set; }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }
    }

    /// <summary>A blank bitmap the size of the element it was taken of.</summary>
    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(UIElement element, Transform transform)
        {
            var e = element as FrameworkElement;
            // Nothing is rendered, unlike Silverlight's WriteableBitmap, which draws the element;
            // without a set Width or Height the size falls back to 480 by 800.
            PixelWidth = e == null || double.IsNaN(e.Width) ? 480 : (int)e.Width;
            PixelHeight = e == null || double.IsNaN(e.Height) ? 800 : (int)e.Height;
        }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal PropertyPath TargetProperty;
        public Duration Duration { get; set; }
        public event EventHandler Completed;

        internal void RaiseCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    /// <summary>Begin sets each animation's target to From at once and to To when the longest duration has
    /// passed on the UI thread, then raises Completed.</summary>
    public class Storyboard : Timeline
    {
        public List<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
            timeline.Target = target;
        }

        public static void SetTargetProperty(Timeline timeline, PropertyPath path)
        {
            timeline.TargetProperty = path;
        }

        public void Begin()
        {
            TimeSpan longest = TimeSpan.Zero;
            foreach (DoubleAnimation a in Children)
            {
                if (a.From.HasValue)
                    Set(a, a.From.Value);
                // Values jump instead of changing over time; an animation without From keeps the
                // current value at the start, and one without To leaves the target at From rather
                // than returning it to its base value.
                longest = a.Duration.TimeSpan > longest ? a.Duration.TimeSpan : longest;
            }
            var timer = new DispatcherTimer { Interval = longest };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                foreach (DoubleAnimation a in Children)
                {
                    if (a.To.HasValue)
                        Set(a, a.To.Value);
                }
                RaiseCompleted();
            };
            timer.Start();
        }

        private static void Set(DoubleAnimation a, double value)
        {
            // The path is taken as a plain property name on the target, so a Silverlight path such
            // as "(UIElement.Opacity)" is not understood here.
            a.Target.GetType().GetProperty(a.TargetProperty.Path).SetValue(a.Target, value);
        }
    }
}
