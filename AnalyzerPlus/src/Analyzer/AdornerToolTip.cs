using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LanleLia.Goldfish.Client;

namespace Analyzer
{
    /// <summary>
    /// Adorner that shows a TutorialTooltip over a target element, which has to be a Grid or the
    /// constructor throws.
    /// </summary>
    public class AdornerToolTip : Adorner
    {
        VisualCollection visualChildren;
        private TutorialTooltip toolTip;
        private Grid target;

        public AdornerToolTip(UIElement targetElement, TutorialTooltip toolTip)
            : base(targetElement)
        {
            this.visualChildren = new VisualCollection(this);
            this.toolTip = toolTip;
            this.target = (Grid)targetElement;
            // Added to visualChildren so the tooltip becomes this adorner's only visual child.
            this.visualChildren.Add(toolTip);
        }

        protected override int VisualChildrenCount
        {
            get { return visualChildren.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return visualChildren[index];
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Placed at the adorner origin at its own set Width and Height; position comes from
            // the offset transform.
            Rect rect = new Rect(0, 0, toolTip.Width, toolTip.Height);
            toolTip.Arrange(rect);

            return finalSize;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            this.toolTip.Measure(constraint);

            // The adorner takes the adorned element's size, whatever the tooltip measures.
            return AdornedElement.RenderSize;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(transform);
            // Applied after the layer's own transform, so OffsetX and OffsetY shift the tooltip
            // from the adorned element's origin.
            result.Children.Add(new TranslateTransform(OffsetX, OffsetY));
            return result;
        }

        #region event OffsetX

        /// <summary>
        /// Identifies the OffsetX dependency property.
        /// </summary>
        public static readonly DependencyProperty OffsetXProperty =
            DependencyProperty.Register("OffsetX", typeof(double), typeof(AdornerToolTip),
                new FrameworkPropertyMetadata(0.0,
                    FrameworkPropertyMetadataOptions.AffectsArrange
                    | FrameworkPropertyMetadataOptions.AffectsParentArrange,
                    new PropertyChangedCallback(OnOffsetXChanged)));

        /// <summary>
        /// Called when [offset x changed].
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnOffsetXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AdornerToolTip)d).OnOffsetXChanged(e);
        }

        /// <summary>
        /// Called when [offset x changed].
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void OnOffsetXChanged(DependencyPropertyChangedEventArgs e)
        {
            // The getter reads this cached field, so it only follows the dependency property
            // through this callback.
            m_OffsetX = (double)e.NewValue;
            if (OffsetXChanged != null)
            {
                OffsetXChanged(this, e);
            }
        }

        public event PropertyChangedCallback OffsetXChanged;

        private double m_OffsetX;

        /// <summary>
        /// Gets or sets the offset x.
        /// </summary>
        /// <value>The offset x.</value>
        public double OffsetX
        {
            get
            {
                return m_OffsetX;
            }
            set
            {
                // Setting goes through the dependency property, so arrange is invalidated and the
                // callback updates the cache.
                this.SetValue(OffsetXProperty, value);
            }
        }

        #endregion

        #region event OffsetY
        /// <summary>
        /// Identifies the OffsetY dependency property.
        /// </summary>
        public static readonly DependencyProperty OffsetYProperty =
            DependencyProperty.Register("OffsetY", typeof(double), typeof(AdornerToolTip),
                new FrameworkPropertyMetadata(0.0,
                    FrameworkPropertyMetadataOptions.AffectsArrange
                    | FrameworkPropertyMetadataOptions.AffectsParentArrange,
                    new PropertyChangedCallback(OnOffsetYChanged)));

        /// <summary>
        /// Called when [offset y changed].
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnOffsetYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AdornerToolTip)d).OnOffsetYChanged(e);
        }

        /// <summary>
        /// Called when [offset y changed].
        /// </summary>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void OnOffsetYChanged(DependencyPropertyChangedEventArgs e)
        {
            // The cache for OffsetY is kept in step the same way as for OffsetX.
            m_OffsetY = (double)e.NewValue;
            if (OffsetYChanged != null)
            {
                OffsetYChanged(this, e);
            }
        }

        /// <summary>
        /// Occurs when [offset y changed].
        /// </summary>
        public event PropertyChangedCallback OffsetYChanged;

        private double m_OffsetY;

        /// <summary>
        /// Gets or sets the offset y.
        /// </summary>
        /// <value>The offset y.</value>
        public double OffsetY
        {
            get
            {
                return m_OffsetY;
            }
            set
            {
                this.SetValue(OffsetYProperty, value);
            }
        }
        #endregion
    }
}
