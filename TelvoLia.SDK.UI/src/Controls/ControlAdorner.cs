/*
 * Hosts one Control as the single visual child of an adorner and shifts it onto an optional
 * Placeholder element. Child swaps that visual child, and measure and arrange size it to the space
 * given. Each arrange pass then calls UpdateLocation, which rewrites RenderTransform with the
 * offset to Placeholder while remembering the transform that was there before, so repeated passes
 * do not stack offsets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TelvoLia.SDK.UI.Controls
{
    public class ControlAdorner : Adorner
    {
        private Control _child;

        // Render transform in place before the placeholder offset was applied, and the one applied.
        private System.Windows.Media.Transform _baseTransform;
        private System.Windows.Media.Transform _appliedTransform;

        public AdornedPlaceholder Placeholder { get; set; }

        /// <summary>
        /// The adorned element must be a Control; its DataContext is copied so bindings inside
        /// Child resolve against the same data.
        /// </summary>
        public ControlAdorner(UIElement adornedElement) : base(adornedElement)
        {
            var control = AdornedElement as Control;
            DataContext = control.DataContext;
        }


        /// <summary>
        /// Always reports one child, so Child must be set before layout or rendering.
        /// </summary>
        protected override int VisualChildrenCount => 1;

        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");

            return _child;
        }

        public Control Child
        {
            get { return _child; }
            set
            {
                // The old control is detached before the new one is attached, so only one child is
                // parented here at a time.
                if (_child != null)
                    RemoveVisualChild(_child);

                _child = value;

                if (_child != null)
                    AddVisualChild(_child);
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _child.Measure(constraint);
            return _child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _child.Arrange(new Rect(new Point(0, 0), finalSize));
            UpdateLocation();
            // Reports the child's actual size rather than finalSize.
            return new Size(_child.ActualWidth, _child.ActualHeight);
        }


        /// <summary>
        /// Moves the adorner onto Placeholder by combining the render transform it had before the
        /// offset was applied with the transform to it. An identity transform means nothing moves.
        /// </summary>
        private void UpdateLocation()
        {
            if (Placeholder == null)
                return;

            var newTransform = (System.Windows.Media.Transform)this.TransformToDescendant(Placeholder);
            if (newTransform == System.Windows.Media.Transform.Identity)
                return;

            var tr = RenderTransform;
            // If RenderTransform is still the one set by the last call, start again from the saved
            // base; otherwise it was set elsewhere and becomes the new base.
            if (_appliedTransform != null && ReferenceEquals(tr, _appliedTransform))
                tr = _baseTransform;
            else
                _baseTransform = tr;

            if (tr == null || tr == System.Windows.Media.Transform.Identity)
                RenderTransform = newTransform;
            else
            {
                // The base transform is applied first, then the offset, and the group is flattened
                // into one matrix.
                var group = new TransformGroup();
                group.Children.Add(tr);
                group.Children.Add(newTransform);
                RenderTransform = new MatrixTransform(group.Value);
            }
            _appliedTransform = RenderTransform;
        }
    }
}
