// Stand-in for Telerik UI for WPF: progress bar, tab control, context menu and split button, each the
// plain WPF control it is nearest to.
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A progress bar (Minimum, Maximum, Value, IsIndeterminate come from <see cref="ProgressBar"/>).
    /// </summary>
    public class RadProgressBar : ProgressBar
    {
    }

    /// <summary>
    /// A tab control.
    /// </summary>
    public class RadTabControl : TabControl
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTabItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is RadTabItem;
        }
    }

    /// <summary>
    /// A tab of a <see cref="RadTabControl"/>.
    /// </summary>
    public class RadTabItem : TabItem
    {
    }

    /// <summary>
    /// A context menu of <see cref="RadMenuItem"/>s.
    /// </summary>
    public class RadContextMenu : ContextMenu
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadMenuItem();
        }
    }

    /// <summary>
    /// A menu item whose Click passes <see cref="RadRoutedEventArgs"/>.
    /// </summary>
    public class RadMenuItem : MenuItem
    {
        public static readonly new RoutedEvent ClickEvent =
            EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadMenuItem));

        public new event RadRoutedEventHandler Click
        {
            add { this.AddHandler(ClickEvent, value); }
            remove { this.RemoveHandler(ClickEvent, value); }
        }

        protected override void OnClick()
        {
            base.OnClick();
            this.RaiseEvent(new RadRoutedEventArgs(ClickEvent, this));
        }
    }

    /// <summary>
    /// A button with a drop-down part: a click raises Click, the drop-down content opens as the
    /// button's context menu (right click).
    /// </summary>
    public class RadSplitButton : Button
    {
        public static readonly DependencyProperty DropDownContentProperty =
            DependencyProperty.Register("DropDownContent", typeof(object), typeof(RadSplitButton), new PropertyMetadata(null, OnDropDownContentChanged));

        public object DropDownContent
        {
            get { return this.GetValue(DropDownContentProperty); }
            set { this.SetValue(DropDownContentProperty, value); }
        }

        private static void OnDropDownContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadSplitButton button = (RadSplitButton)d;
            ContextMenu menu = e.NewValue as ContextMenu;
            if (menu == null && e.NewValue != null)
            {
                menu = new ContextMenu();
                menu.Items.Add(e.NewValue);
            }
            button.ContextMenu = menu;
        }
    }
}
