/*
 * Shows an animated image inside a templated scroll viewer, sizes it to fit the viewport or to a
 * chosen scale, and lets the user drag the view with the mouse and fling it. Changes to Source,
 * ScalingMode, Scaling and the control's size all lead to ScaleImage, which does nothing until the
 * template parts are bound and the viewport has height. If the image is still loading, scaling
 * waits for its LoadingCompleted event, which is handled through the dispatcher. Mouse handlers
 * set the drag flags and record the last three pointer positions. One dispatcher timer, created on
 * the first move after a press, scrolls by the recent velocity, then keeps scrolling by decaying
 * momentum, and removes itself only once the momentum's length is zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Windows.Threading;
using ImageTools.Controls;
using ImageTools.Helpers;
using ImageTools.IO;
using ImageTools;

namespace ComicTool
{
    /// <summary>
    /// A template must provide the ScrollViewer part, because BindXamlElements attaches mouse
    /// handlers to it directly. ScaleImage on its own tolerates either part being absent.
    /// </summary>
    [TemplatePart(Name = ScrollViewerElementPart, Type = typeof(ScrollViewer))]
    [TemplatePart(Name = ImagePart, Type = typeof(AnimatedImage))]
    public class ImageEditorContainerEx : Control
    {
        #region public int RequiredSelectionHeight

        /// <summary>
        /// Registered with no metadata, so it defaults to 0 and a change triggers no callback.
        /// </summary>
        public static readonly DependencyProperty RequiredSelectionHeightProperty =
            DependencyProperty.Register("RequiredSelectionHeight", typeof(int), typeof(ImageEditorContainerEx), null);

        public int RequiredSelectionHeight
        {
            get { return (int)GetValue(RequiredSelectionHeightProperty); }
            set { SetValue(RequiredSelectionHeightProperty, value); }
        }
        #endregion

        #region public int RequiredSelectionWidth
        /// <summary>
		///  	Gets or sets the RequiredSelectionWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty RequiredSelectionWidthProperty =
            DependencyProperty.Register("RequiredSelectionWidth", typeof(int), typeof(ImageEditorContainerEx), null);

        /// <summary>
        /// Gets or sets the RequiredSelectionWidth.
        /// </summary>
        /// <value>
		/// The RequiredSelectionWidth.
		/// </value>
        public int RequiredSelectionWidth
        {
            get { return (int)GetValue(RequiredSelectionWidthProperty); }
            set { SetValue(RequiredSelectionWidthProperty, value); }
        }

        #endregion
        /// <summary>
        /// Gets or sets the Source.
        /// </summary>
        public ExtendedImage Source
        {
            get { return (ExtendedImage)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Source dependency property.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ExtendedImage), typeof(ImageEditorContainerEx), new PropertyMetadata(OnSourceChanged));

        /// <summary>
        /// Detaches this container from the previous image's LoadingCompleted before handling the
        /// new value, so an old image that finishes loading later cannot rescale the control.
        /// </summary>
        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var con = d as ImageEditorContainerEx;
            if (con != null)
            {
                if (e.OldValue != null)
                {
                    ((ExtendedImage)e.OldValue).LoadingCompleted -= con.Source_LoadingCompleted;
                }
                con.OnSourceChanged();

            }
        }

        /// <summary>
        /// If the new image is not yet filled, scaling waits for LoadingCompleted; otherwise it
        /// happens at once. A null Source leaves the image element at its last size.
        /// </summary>
        private void OnSourceChanged()
        {
            if (Source != null)
            {
                if (Source.IsFilled == false)
                {
                    Source.LoadingCompleted += Source_LoadingCompleted;
                }
                else
                {
                    this.ScaleImage();
                }
            }
        }

        /// <summary>
        /// Re-runs the change logic through Dispatcher.BeginInvoke, so it executes on the control's
        /// thread whichever thread raised the event. If the image is filled by then, ScaleImage
        /// runs; if not, the handler is attached again.
        /// </summary>
        void Source_LoadingCompleted(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => OnSourceChanged()));
        }

        #region public ImageEditorScalingMode ScalingMode

        /// <summary>
        /// Defaults to Page, where ScaleImage computes Scaling from the viewport. In Custom mode,
        /// Scaling is used as the caller set it. Any change re-runs ScaleImage.
        /// </summary>
        public static readonly DependencyProperty ScalingModeProperty =
            DependencyProperty.Register("ScalingMode", typeof(ImageEditorScalingMode), typeof(ImageEditorContainerEx), new PropertyMetadata(ImageEditorScalingMode.Page, OnScalingModeChanged));

        public ImageEditorScalingMode ScalingMode
        {
            get { return (ImageEditorScalingMode)GetValue(ScalingModeProperty); }
            set { SetValue(ScalingModeProperty, value); }
        }

        private static void OnScalingModeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var con = o as ImageEditorContainerEx;
            if (con != null)
            {
                con.ScaleImage();
            }
        }

        #endregion

        #region public double Scaling
        /// <summary>
        /// 	Gets or sets the Scaling dependency property.
        /// </summary>
        public static readonly DependencyProperty ScalingProperty =
            DependencyProperty.Register("Scaling", typeof(double), typeof(ImageEditorContainerEx), new PropertyMetadata(OnScalingChanged));

        /// <summary>
        /// Gets or sets the scaling factor of the image.
        /// </summary>
        public double Scaling
        {
            get { return (double)GetValue(ScalingProperty); }
            set { SetValue(ScalingProperty, value); }
        }

        /// <summary>
        /// Gets called when the <see cref="ScalingProperty"/> property changes.
        /// </summary>
        /// <param name="d"> The dependency object the property belongs to.</param>
        /// <param name="e">The event data, containing the old and new values of the property.</param>
        private static void OnScalingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var con = d as ImageEditorContainerEx;
            if (con != null)
            {
                con.OnScalingChanged();
            }
        }
        /// <summary>
        /// Gets called whenever the <see cref="Scaling"/> property is changed.
        /// </summary>
        private void OnScalingChanged()
        {
            // The guard runs before any resizing, so a Scaling of zero or less is rejected here
            // rather than producing a zero or negative image size.
            Guard.GreaterThan(Scaling, 0, "Scaling", "Scaling cannot be less or equals than zero.");
            ScaleImage();
        }
        #endregion

        #region public bool MoveSelection

        public static readonly DependencyProperty MoveSelectionProperty =
            DependencyProperty.Register("MoveSelection", typeof(bool), typeof(ImageEditorContainerEx), null);

        /// <summary>
		/// Gets or sets a value indicating whether [move selection].
		/// </summary>
		/// <value><c>true</c> if [move selection]; otherwise, <c>false</c>.</value>
		public bool MoveSelection
		{
			get { return (bool)GetValue(MoveSelectionProperty); }
			set { SetValue(MoveSelectionProperty, value); }
		}
        #endregion
        /// <summary>
        /// Constant for Element Name of Scrollviewer.
        /// </summary>
        public const string ScrollViewerElementPart = "ScrollViewer";
        /// <summary>
        /// Constant for Element Name of Image.
        /// </summary>
        public const string ImagePart = "Image";
        #region Private fields


        /// <summary>
        /// Filled by BindXamlElements from the template. They are null before the template is
        /// applied, and ScaleImage checks for that.
        /// </summary>
        private ScrollViewer _scrollViewer;
        private AnimatedImage _imageElement;
        #endregion
        /// <summary>
        /// Initializes a new instance of the <see cref="ImageEditorContainerEx"/> class.
        /// </summary>
        public ImageEditorContainerEx()
        {
            // The type key selects this control's default style, which supplies the template
            // holding both parts. The SizeChanged handler lets Page mode follow the container's
            // size.
            this.DefaultStyleKey = typeof(ImageEditorContainerEx);
            this.SizeChanged += this.ImageEditorContainer_SizeChanged;
        }

        #region Overrides of ControlTemplate
        /// <summary>
        /// Gets called when style is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The parts are bound first so that ScaleImage can find them. Scaling is skipped
            // inside the design tool.
            this.BindXamlElements();
            if (DesignerProperties.IsInDesignTool == false)
            {
                ScaleImage();
            }
            base.OnApplyTemplate();
        }

        /// <summary>
        /// Binds control the xaml elements to program logic.
        /// </summary>
        private void BindXamlElements()
        {
            this._imageElement = GetTemplateChild(ImagePart) as AnimatedImage;
            this._scrollViewer = GetTemplateChild(ScrollViewerElementPart) as ScrollViewer;

            ShortcutKeyManager.Instance.AddListener(this);
            ShortcutKeyManager.Instance.AddListener(_scrollViewer);
            ShortcutKeyManager.Instance.AddListener(this._imageElement);

            // Mouse-down is attached both to the scroll viewer and, through
            // WrapScrollViewerContents, to its content element. Move and button-up are handled on
            // the scroll viewer only.
            this._scrollViewer.MouseLeave += new MouseEventHandler(WrappedScrollViewer_MouseLeave);
            this._scrollViewer.MouseLeftButtonDown += new MouseButtonEventHandler(WrappedScrollViewer_MouseLeftButtonDown);

            WrapScrollViewerContents();

            this._scrollViewer.MouseMove += new MouseEventHandler(WrappedScrollViewer_MouseMove);
            this._scrollViewer.MouseLeftButtonUp += new MouseButtonEventHandler(WrappedScrollViewer_MouseLeftButtonUp);
        }
        #endregion

        private void WrapScrollViewerContents()
        {
            // Only content that is a UIElement gets the extra mouse-down handler; any other
            // content leaves the scroll viewer's handler as the only one.
            UIElement element = this._scrollViewer.Content as UIElement;
            if (element != null)
                element.MouseLeftButtonDown += new MouseButtonEventHandler(WrappedScrollViewer_MouseLeftButtonDown);
        }

        /// <summary>
        /// Release passes the velocity between the two older samples to CancelDrag, which turns it
        /// into momentum only if a drag was under way.
        /// </summary>
        private void WrappedScrollViewer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CancelDrag(PreviousVelocity);
        }

        /// <summary>
        /// Every move records the pointer position. Only the first move after a press sets dragging
        /// and starts the timer; after that, TickDragScroll reads the recorded position.
        /// </summary>
        private void WrappedScrollViewer_MouseMove(object sender, MouseEventArgs e)
        {
            _currentPoint = e.GetPosition(_scrollViewer);
            if (_mouseDown && !_isDragging)
            {
                _isDragging = true;
                DragScroll();
            }
        }

        private void WrappedScrollViewer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // All three samples start at the press point, so both velocities begin at zero.
            // Clearing Momentum halts any fling still coasting from an earlier drag.
            _previousPreviousPoint = _previousPoint = _currentPoint = e.GetPosition(_scrollViewer);
            Momentum = new Vector(0, 0);
            BeginDrag();
        }

        /// <summary>
        /// Leaving the viewer ends the drag exactly as a button release does.
        /// </summary>
        private void WrappedScrollViewer_MouseLeave(object sender, MouseEventArgs e)
        {
            CancelDrag(PreviousVelocity);
        }

        /// <summary>
        /// Holds velocity and momentum in pixels per timer tick. Length is Euclidean; for example,
        /// (3, 4) has Length 5.
        /// </summary>
        private class Vector
        {
            public Vector(double x, double y)
            {
                X = x;
                Y = y;
            }

            public double Length
            {
                get
                {
                    return Math.Sqrt((X * X) + (Y * Y));
                }
            }

            public double X { get; set; }
            public double Y { get; set; }

            /// <summary>
            /// Returns a new Vector, so Momentum *= f replaces the momentum object instead of
            /// changing it.
            /// </summary>
            public static Vector operator *(Vector vector, double scalar)
            {
                return new Vector(vector.X * scalar, vector.Y * scalar);
            }
        }

        /// <summary>
        /// With the default friction of 0.2, each coasting tick keeps 1 - 0.2 / 4 = 0.95 of the
        /// momentum.
        /// </summary>
        private double _friction = DEFAULT_FRICTION;
        private const double DEFAULT_FRICTION = 0.2;
        private const double MINIMUM_FRICTION = 0;
        private const double MAXIMUM_FRICTION = 1;
        private const double DRAG_POLLING_INTERVAL = 10; // milliseconds

        /// <summary>
        /// _mouseDown is set on press, but _isDragging is set only after the first move, so a click
        /// without movement never scrolls or builds momentum.
        /// </summary>
        private bool _mouseDown = false;
        private bool _isDragging = false;

        /// <summary>
        /// The three most recent pointer positions relative to the scroll viewer, oldest first.
        /// TickDragScroll shifts them once per tick while dragging.
        /// </summary>
        private Point _previousPreviousPoint;
        private Point _previousPoint;
        private Point _currentPoint;
        /// <summary>
        /// Created by DragScroll and torn down by TickDragScroll once dragging has ended and
        /// momentum is zero, so at most one timer exists at a time.
        /// </summary>
        private DispatcherTimer _dragScrollTimer = null;

        public double Friction
        {
            get { return _friction; }
            set
            {
                // Clamped to the range 0 to 1; for example, 1.5 becomes 1 and -0.3 becomes 0.
                _friction = Math.Min(Math.Max(value, MINIMUM_FRICTION), MAXIMUM_FRICTION);
            }
        }

        private void BeginDrag()
        {
            _mouseDown = true;
            _scrollViewer.Cursor = System.Windows.Input.Cursors.Hand;
        }

        /// <summary>
        /// Momentum is replaced only if a drag was under way. After a press and release without
        /// movement, it stays at the zero set on mouse-down.
        /// </summary>
        private void CancelDrag(Vector velocityToUse)
        {
            if (_isDragging)
                Momentum = velocityToUse;

            _isDragging = false;
            _mouseDown = false;
            _scrollViewer.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Does nothing if the timer already exists, for example while a fling from the previous
        /// drag is still coasting; that timer then serves the new drag.
        /// </summary>
        protected void DragScroll()
        {
            if (_dragScrollTimer == null)
            {
                _dragScrollTimer = new DispatcherTimer();
                _dragScrollTimer.Tick += TickDragScroll;
                _dragScrollTimer.Interval = TimeSpan.FromMilliseconds(DRAG_POLLING_INTERVAL);
                _dragScrollTimer.Start();
            }
        }

        /// <summary>
        /// Each tick is in one of three states: dragging (scroll with the pointer), coasting
        /// (scroll by decaying momentum), or idle (remove the timer).
        /// </summary>
        private void TickDragScroll(object sender, EventArgs e)
        {
            if (_isDragging)
            {
                // Transforming the scroll viewer to itself gives offset (0, 0), so extents runs
                // from the origin to RenderSize. Scrolling happens only while the pointer is
                // inside it.
                var transform = _scrollViewer.TransformToVisual(_scrollViewer);
                Point offset = transform.Transform(new Point(0, 0));
                Rect extents = new Rect(offset, _scrollViewer.RenderSize);

                if (extents.Contains(_currentPoint))
                {
                    // Uses the velocity between the two older samples, which is one tick behind
                    // the pointer.
                    PerformScroll(PreviousVelocity);
                }

                if (!_mouseDown)
                {
                    CancelDrag(Velocity);
                }

                // Shifts the samples so the next tick measures displacement over exactly one
                // interval.
                _previousPreviousPoint = _previousPoint;
                _previousPoint = _currentPoint;
            }
            else if (Momentum.Length > 0)
            {
                // Scales the momentum by 1 - Friction / 4, then scrolls by it. For example, a
                // fling of (0, 20) at the default friction scrolls 19 pixels, then 18.05, and so
                // on.
                Momentum *= 1 - (Friction / 4);
                PerformScroll(Momentum);
            }
            else if (_dragScrollTimer != null)
            {
                // Detaching and clearing the field lets the next drag create a new timer through
                // DragScroll.
                _dragScrollTimer.Tick -= TickDragScroll;
                _dragScrollTimer.Stop();
                _dragScrollTimer = null;
            }
        }
        private void CancelDrag()
        {
            _isDragging = false;
            Momentum = Velocity;
        }

        /// <summary>
        /// Displacement is subtracted so the content follows the pointer; dragging down (positive
        /// Y) moves toward the top. Only the lower bound, 0, is clamped here.
        /// </summary>
        private void PerformScroll(Vector displacement)
        {
            double newVerticalOffset = Math.Max(0, _scrollViewer.VerticalOffset - displacement.Y);
            _scrollViewer.ScrollToVerticalOffset(newVerticalOffset);

            double newHorizontalOffset = Math.Max(0, _scrollViewer.HorizontalOffset - displacement.X);
            _scrollViewer.ScrollToHorizontalOffset(newHorizontalOffset);
        }

        /// <summary>
        /// Null until the first mouse-down sets it. TickDragScroll reads its Length whenever no
        /// drag is under way.
        /// </summary>
        private Vector Momentum { get; set; }

        /// <summary>
        /// The latest displacement: the current sample minus the previous one.
        /// </summary>
        private Vector Velocity
        {
            get
            {
                return new Vector(_currentPoint.X - _previousPoint.X, _currentPoint.Y - _previousPoint.Y);
            }
        }

        /// <summary>
        /// The displacement one step older: the previous sample minus the one before it.
        /// </summary>
        private Vector PreviousVelocity
        {
            get
            {
                return new Vector(_previousPoint.X - _previousPreviousPoint.X, _previousPoint.Y - _previousPreviousPoint.Y);
            }
        }

        /// <summary>
        /// Null until the template has been applied.
        /// </summary>
        public ScrollViewer Viewer
        {
            get
            {
                return this._scrollViewer;
            }
        }
        /// <summary>
        /// Called when the ImageEditorContainer has changed its size.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.SizeChangedEventArgs"/> instance containing the event data.</param>
        void ImageEditorContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Rescales so that Page mode keeps the image fitted to the new size.
            this.ScaleImage();
        }

        /// <summary>
        /// Scales the image.
        /// </summary>
        private void ScaleImage()
        {
            // Before layout, ViewportHeight is 0 and this pass does nothing. A later SizeChanged
            // or property change triggers the real pass.
            if (_scrollViewer != null && _scrollViewer.ViewportHeight > 0 && _imageElement != null)
            {
                if (this.ScalingMode == ImageEditorScalingMode.Page)
                {
                    if (this.Source != null && this.Source.IsFilled)
                    {
                        double width = 0;
                        // The viewport's width-to-height ratio is compared with the image's
                        // PixelRatio, taken as width over height, to choose whether height or
                        // width limits the fit.
                        var containerRatio = _scrollViewer.ViewportWidth/(_scrollViewer.ViewportHeight);
                        if (containerRatio > Source.PixelRatio)
                        {
                            // Fits whichever side is tighter, leaving a 20 px margin but at least 1 px,
                            // as Scaling must stay above zero. For example,
                            // a 1000x800 viewport with a 1200x1800 image gives ratio 1.25 > 0.667,
                            // so the width is 780 * 0.667 = 520 and Scaling is 520 / 1200, about
                            // 0.433.
                            width = Math.Max(1, _scrollViewer.ViewportHeight - 20)*Source.PixelRatio;
                        }
                        else
                        {
                            // The viewport is narrower than the image, so the width limits the
                            // fit. For example, a 600x1000 viewport (ratio 0.6) with a 1200x1800
                            // image (ratio 0.667) gives width 580 and Scaling 580 / 1200, about
                            // 0.483.
                            width = Math.Max(1, _scrollViewer.ViewportWidth - 20);
                        }

                        // Assigning Scaling raises OnScalingChanged, which re-enters ScaleImage.
                        // The nested pass computes the same value, and an equal value raises no
                        // further change callback, so the recursion stops after one level.
                        this.Scaling = width/this.Source.PixelWidth;
                    }
                }

                // Scaling is 0 until first set, so nothing is sized before then.
                if (Scaling > 0)
                {
                    if (Source != null)
                    {
                        // Both dimensions use the same factor, so the image keeps its aspect
                        // ratio. In Custom mode, this factor is the caller's Scaling.
                        _imageElement.Width = Source.PixelWidth*Scaling;
                        _imageElement.Height = Source.PixelHeight*Scaling;
                    }
                }
            }
        }
    }
}
