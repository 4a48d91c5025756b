// Stand-in for FontAwesome.WPF's ImageAwesome: an image of an icon drawn in the Foreground brush,
// turning continuously while Spin is true. The icon shapes are simple drawings of their own.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FontAwesome.WPF
{
    /// <summary>
    /// Offers only Icon, Foreground and Spin; FontAwesome.WPF's ImageAwesome also has Rotation,
    /// FlipOrientation and SpinDuration, which this stub lacks.
    /// </summary>
    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome), new PropertyMetadata(FontAwesomeIcon.None, OnDrawingChanged));

        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
            nameof(Foreground), typeof(Brush), typeof(ImageAwesome), new PropertyMetadata(Brushes.Black, OnDrawingChanged));

        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(
            nameof(Spin), typeof(bool), typeof(ImageAwesome), new PropertyMetadata(false, OnSpinChanged));

        private static readonly Dictionary<FontAwesomeIcon, Geometry> Shapes = new Dictionary<FontAwesomeIcon, Geometry>
        {
            { FontAwesomeIcon.Spinner, SpinnerShape() },
            { FontAwesomeIcon.Tint, Geometry.Parse("M8,0.5 C8,0.5 2.5,7.5 2.5,10.5 A5.5,5.5 0 0 0 13.5,10.5 C13.5,7.5 8,0.5 8,0.5 Z") },
            { FontAwesomeIcon.Users, Geometry.Parse("M3.5,6 A2.5,2.5 0 1 0 8.5,6 A2.5,2.5 0 1 0 3.5,6 Z M0.5,16 C0.5,10.5 11.5,10.5 11.5,16 Z "
                + "M9,4 A2,2 0 1 0 13,4 A2,2 0 1 0 9,4 Z M10,9 C13,8.5 16,10 16,14 L12.5,14 C12.5,12 11.5,10 10,9 Z") }
        };

        public ImageAwesome()
        {
            Stretch = Stretch.Uniform;
            RenderTransformOrigin = new Point(0.5, 0.5);
        }

        public FontAwesomeIcon Icon
        {
            get { return (FontAwesomeIcon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public bool Spin
        {
            get { return (bool)GetValue(SpinProperty); }
            set { SetValue(SpinProperty, value); }
        }

        private static Geometry SpinnerShape()
        {
            var dots = new GeometryGroup();
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4;
                dots.Children.Add(new EllipseGeometry(new Point(8 + 6 * Math.Sin(angle), 8 - 6 * Math.Cos(angle)), 1.8 - i * 0.12, 1.8 - i * 0.12));
            }
            return dots;
        }

        private static void OnDrawingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (ImageAwesome)d;
            if (!Shapes.TryGetValue(image.Icon, out Geometry shape))
            {
                image.Source = null;
                return;
            }
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
            drawing.Children.Add(new GeometryDrawing(image.Foreground, null, shape));
            image.Source = new DrawingImage(drawing);
        }

        private static void OnSpinChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (ImageAwesome)d;
            if ((bool)e.NewValue)
            {
                var rotation = new RotateTransform();
                image.RenderTransform = rotation;
                // Each turn takes a fixed second here, whereas FontAwesome.WPF's ImageAwesome
                // takes its length from SpinDuration.
                rotation.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever });
            }
            else
            {
                image.RenderTransform = Transform.Identity;
            }
        }
    }
}
