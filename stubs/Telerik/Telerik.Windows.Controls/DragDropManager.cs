// Stand-in for Telerik UI for WPF: drag and drop on the WPF DragDrop. Pressing the mouse on an element
// with AllowDrag and moving it raises DragInitialize; the data the handler sets is dragged with
// System.Windows.DragDrop. Preview drop handlers get the dropped data.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.DragDrop
{
    /// <summary>
    /// Attaches drag and drop to elements.
    /// </summary>
    public static class DragDropManager
    {
        public static readonly DependencyProperty AllowDragProperty =
            DependencyProperty.RegisterAttached("AllowDrag", typeof(bool), typeof(DragDropManager), new PropertyMetadata(false, OnAllowDragChanged));

        /// <summary>
        /// Whether a drag may start while the mouse is captured (as in a tree item).
        /// </summary>
        public static readonly DependencyProperty AllowCapturedDragProperty =
            DependencyProperty.RegisterAttached("AllowCapturedDrag", typeof(bool), typeof(DragDropManager), new PropertyMetadata(false));

        public static readonly RoutedEvent DragInitializeEvent =
            EventManager.RegisterRoutedEvent("DragInitialize", RoutingStrategy.Bubble, typeof(EventHandler<DragInitializeEventArgs>), typeof(DragDropManager));

        private static MouseButtonEventArgs pressArgs;
        private static UIElement pressElement;
        private static Point pressPoint;

        public static void AddDragInitializeHandler(DependencyObject element, EventHandler<DragInitializeEventArgs> handler)
        {
            ((UIElement)element).AddHandler(DragInitializeEvent, handler);
        }

        public static void AddPreviewDropHandler(DependencyObject element, EventHandler<DragEventArgs> handler, bool handledEventsToo)
        {
            UIElement target = (UIElement)element;
            target.AllowDrop = true;
            target.AddHandler(UIElement.PreviewDropEvent, new System.Windows.DragEventHandler((sender, e) =>
            {
                DragEventArgs args = new DragEventArgs(e.Data);
                handler(sender, args);
                if (args.Handled)
                {
                    e.Handled = true;
                }
            }), handledEventsToo);
        }

        private static void OnAllowDragChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element == null)
            {
                return;
            }
            MouseButtonEventHandler down = Element_MouseLeftButtonDown;
            MouseEventHandler move = Element_MouseMove;
            element.RemoveHandler(UIElement.MouseLeftButtonDownEvent, down);
            element.RemoveHandler(UIElement.MouseMoveEvent, move);
            if ((bool)e.NewValue)
            {
                element.AddHandler(UIElement.MouseLeftButtonDownEvent, down, true);
                element.AddHandler(UIElement.MouseMoveEvent, move, true);
            }
        }

        private static void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The innermost element with AllowDrag sees the press first; it owns the drag.
            if (e != pressArgs)
            {
                pressArgs = e;
                pressElement = (UIElement)sender;
                pressPoint = e.GetPosition(pressElement);
            }
        }

        private static void Element_MouseMove(object sender, MouseEventArgs e)
        {
            UIElement element = (UIElement)sender;
            if (element != pressElement || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            if (Mouse.Captured != null && !(bool)element.GetValue(AllowCapturedDragProperty) && !element.IsMouseCaptured)
            {
                return;
            }
            Vector moved = e.GetPosition(element) - pressPoint;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            pressElement = null;
            DragInitializeEventArgs args = new DragInitializeEventArgs(DragInitializeEvent, element);
            element.RaiseEvent(args);
            if (args.Data != null)
            {
                if (element.IsMouseCaptured)
                {
                    element.ReleaseMouseCapture();
                }
                System.Windows.DragDrop.DoDragDrop(element, args.Data, args.AllowedEffects);
            }
        }
    }

    /// <summary>
    /// Lets a handler supply the data, effects and visual of a starting drag.
    /// </summary>
    public class DragInitializeEventArgs : RoutedEventArgs
    {
        public DragInitializeEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
            this.AllowedEffects = DragDropEffects.None;
        }

        public DragDropEffects AllowedEffects { get; set; }

        public object Data { get; set; }

        /// <summary>
        /// What the drag shows; the stand-in drags with the system cursor.
        /// </summary>
        public object DragVisual { get; set; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            EventHandler<DragInitializeEventArgs> handler = genericHandler as EventHandler<DragInitializeEventArgs>;
            if (handler != null)
            {
                handler(genericTarget, this);
            }
            else
            {
                base.InvokeEventHandler(genericHandler, genericTarget);
            }
        }
    }

    /// <summary>
    /// The content shown under the mouse while dragging.
    /// </summary>
    public class DragVisual : ContentControl
    {
    }

    /// <summary>
    /// The data dropped on an element.
    /// </summary>
    public class DragEventArgs : EventArgs
    {
        public DragEventArgs(object data)
        {
            this.Data = data;
        }

        public object Data { get; private set; }

        public bool Handled { get; set; }
    }
}
