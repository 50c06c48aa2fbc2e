/*
 * Draws a dashed steel-blue ring that StartAnimate sets turning and StopAnimate halts, both by
 * animating the angle of one shared RotateTransform.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace IDGARDILOGIN
{
    /// <summary>
    /// The busy indicator: a turning arc while animated.
    /// </summary>
    public class AnimatedGIFControl : ContentControl
    {
        /// <summary>
        /// The ring renders through this transform with origin (0.5, 0.5), so changing its angle
        /// turns the ring about its centre.
        /// </summary>
        private readonly RotateTransform rotation = new RotateTransform();

        public AnimatedGIFControl()
        {
            Content = new Ellipse
            {
                Stroke = Brushes.SteelBlue,
                StrokeThickness = 4,
                StrokeDashArray = new DoubleCollection { 6, 3 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = rotation
            };
        }

        public void StartAnimate()
        {
            // Replaces any running animation with one full turn per second, repeated forever.
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }

        public void StopAnimate()
        {
            // Passing null removes the animation, so the angle returns to its base value of 0.
            rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
