// Stand-in for Telerik UI for WPF: the tree view, built on the WPF TreeView. It adds extended
// selection (Ctrl toggles an item), load on demand (expanding an empty item raises LoadOnDemand),
// ItemPrepared for each container, and paths of header texts.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A <see cref="TreeView"/> with Telerik's selection, load-on-demand and path members.
    /// </summary>
    public class RadTreeView : TreeView
    {
        public static readonly DependencyProperty IsLoadOnDemandEnabledProperty =
            DependencyProperty.Register("IsLoadOnDemandEnabled", typeof(bool), typeof(RadTreeView), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register("SelectionMode", typeof(SelectionMode), typeof(RadTreeView), new PropertyMetadata(SelectionMode.Single));

        public static readonly RoutedEvent LoadOnDemandEvent =
            EventManager.RegisterRoutedEvent("LoadOnDemand", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeView));

        public static readonly RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadTreeView));

        public RadTreeView()
        {
            this.SelectedItems = new ObservableCollection<object>();
            this.PathSeparator = "\\";
        }

        /// <summary>
        /// Raised when an item's container is made ready.
        /// </summary>
        public event EventHandler<RadTreeViewItemPreparedEventArgs> ItemPrepared;

        public event RadRoutedEventHandler LoadOnDemand
        {
            add { this.AddHandler(LoadOnDemandEvent, value); }
            remove { this.RemoveHandler(LoadOnDemandEvent, value); }
        }

        public event SelectionChangedEventHandler SelectionChanged
        {
            add { this.AddHandler(SelectionChangedEvent, value); }
            remove { this.RemoveHandler(SelectionChangedEvent, value); }
        }

        public bool IsLoadOnDemandEnabled
        {
            get { return (bool)this.GetValue(IsLoadOnDemandEnabledProperty); }
            set { this.SetValue(IsLoadOnDemandEnabledProperty, value); }
        }

        /// <summary>
        /// Single, or Extended/Multiple: Ctrl-click adds or removes an item.
        /// </summary>
        public SelectionMode SelectionMode
        {
            get { return (SelectionMode)this.GetValue(SelectionModeProperty); }
            set { this.SetValue(SelectionModeProperty, value); }
        }

        public ObservableCollection<object> SelectedItems { get; private set; }

        /// <summary>
        /// The container of the selected item.
        /// </summary>
        public RadTreeViewItem SelectedContainer { get; private set; }

        /// <summary>
        /// Separates the header texts in <see cref="RadTreeViewItem.FullPath"/>.
        /// </summary>
        public string PathSeparator { get; set; }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is RadTreeViewItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            this.OnItemPrepared((RadTreeViewItem)element);
        }

        internal void OnItemPrepared(RadTreeViewItem container)
        {
            EventHandler<RadTreeViewItemPreparedEventArgs> handler = this.ItemPrepared;
            if (handler != null)
            {
                handler(this, new RadTreeViewItemPreparedEventArgs(container));
            }
        }

        internal void OnItemSelected(RadTreeViewItem container)
        {
            object item = container.Item;
            object[] removed = this.SelectedItems.ToArray();
            // Ctrl is needed to toggle an item in both Extended and Multiple mode, and Shift
            // selects no range. In Telerik's tree, Multiple toggles on a plain click and Extended
            // also takes Shift ranges.
            bool toggle = this.SelectionMode != SelectionMode.Single && (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (toggle)
            {
                removed = new object[0];
                if (!this.SelectedItems.Remove(item))
                {
                    this.SelectedItems.Add(item);
                }
            }
            else
            {
                this.SelectedItems.Clear();
                this.SelectedItems.Add(item);
            }
            this.SelectedContainer = container;
            this.RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, removed.Where(i => !this.SelectedItems.Contains(i)).ToList(), new[] { item }));
        }

        /// <summary>
        /// The container of an item at any depth of the expanded tree, or null.
        /// </summary>
        public RadTreeViewItem ContainerFromItemRecursive(object item)
        {
            return FindContainer(this, item);
        }

        private static RadTreeViewItem FindContainer(ItemsControl parent, object item)
        {
            RadTreeViewItem container = parent.ItemContainerGenerator.ContainerFromItem(item) as RadTreeViewItem;
            if (container != null)
            {
                return container;
            }
            foreach (object child in parent.Items)
            {
                RadTreeViewItem childContainer = parent.ItemContainerGenerator.ContainerFromItem(child) as RadTreeViewItem;
                if (childContainer != null)
                {
                    container = FindContainer(childContainer, item);
                    if (container != null)
                    {
                        return container;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Expands the items along a path of header texts joined by <see cref="PathSeparator"/>.
        /// </summary>
        public void ExpandItemByPath(string path)
        {
            ItemsControl current = this;
            foreach (string part in path.Split(new[] { this.PathSeparator }, StringSplitOptions.None))
            {
                current.UpdateLayout();
                RadTreeViewItem next = null;
                foreach (object child in current.Items)
                {
                    RadTreeViewItem container = current.ItemContainerGenerator.ContainerFromItem(child) as RadTreeViewItem;
                    if (container != null && container.HeaderText == part)
                    {
                        next = container;
                        break;
                    }
                }
                if (next == null)
                {
                    return;
                }
                next.IsExpanded = true;
                current = next;
            }
        }
    }

    /// <summary>
    /// An item of a <see cref="RadTreeView"/>.
    /// </summary>
    public class RadTreeViewItem : TreeViewItem
    {
        public static readonly DependencyProperty IsLoadOnDemandEnabledProperty =
            RadTreeView.IsLoadOnDemandEnabledProperty.AddOwner(typeof(RadTreeViewItem), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// The image shown for the item.
        /// </summary>
        public static readonly DependencyProperty DefaultImageSrcProperty =
            DependencyProperty.Register("DefaultImageSrc", typeof(object), typeof(RadTreeViewItem), new PropertyMetadata(null));

        public bool IsLoadOnDemandEnabled
        {
            get { return (bool)this.GetValue(IsLoadOnDemandEnabledProperty); }
            set { this.SetValue(IsLoadOnDemandEnabledProperty, value); }
        }

        /// <summary>
        /// The value is only stored: no template here shows it. Telerik's item draws this image
        /// beside its header.
        /// </summary>
        public object DefaultImageSrc
        {
            get { return this.GetValue(DefaultImageSrcProperty); }
            set { this.SetValue(DefaultImageSrcProperty, value); }
        }

        /// <summary>
        /// The data item this container shows (the container itself when it was added directly).
        /// </summary>
        public object Item
        {
            get
            {
                ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(this);
                object item = owner == null ? DependencyProperty.UnsetValue : owner.ItemContainerGenerator.ItemFromContainer(this);
                return item == DependencyProperty.UnsetValue ? this : item;
            }
        }

        /// <summary>
        /// The item this one is a child of, or null at the top.
        /// </summary>
        public RadTreeViewItem ParentItem
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as RadTreeViewItem; }
        }

        /// <summary>
        /// The header texts from the top down to this item, joined by the tree's PathSeparator.
        /// </summary>
        public string FullPath
        {
            get
            {
                RadTreeView tree = this.ParentTreeView;
                string separator = tree != null ? tree.PathSeparator : "\\";
                return this.ParentItem == null ? this.HeaderText : this.ParentItem.FullPath + separator + this.HeaderText;
            }
        }

        internal string HeaderText
        {
            get
            {
                object header = this.Header ?? this.Item;
                return header == null ? string.Empty : header.ToString();
            }
        }

        internal RadTreeView ParentTreeView
        {
            get
            {
                ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(this);
                while (owner is RadTreeViewItem)
                {
                    owner = ItemsControl.ItemsControlFromItemContainer(owner);
                }
                return owner as RadTreeView;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is RadTreeViewItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            RadTreeView tree = this.ParentTreeView;
            if (tree != null)
            {
                tree.OnItemPrepared((RadTreeViewItem)element);
            }
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            RadTreeView tree = this.ParentTreeView;
            if (tree != null && e.OriginalSource == this)
            {
                tree.OnItemSelected(this);
            }
        }

        protected override void OnExpanded(RoutedEventArgs e)
        {
            base.OnExpanded(e);
            // Only an item with no children raises LoadOnDemand. The plain WPF template shows no
            // expander on such an item, so a click cannot expand it and only code that sets
            // IsExpanded reaches this. Telerik's tree shows the expander on these items while load
            // on demand is enabled.
            if (e.OriginalSource == this && this.IsLoadOnDemandEnabled && this.Items.Count == 0)
            {
                this.RaiseEvent(new RadRoutedEventArgs(RadTreeView.LoadOnDemandEvent, this));
            }
        }
    }

    /// <summary>
    /// The container a <see cref="RadTreeView"/> has made ready.
    /// </summary>
    public class RadTreeViewItemPreparedEventArgs : EventArgs
    {
        public RadTreeViewItemPreparedEventArgs(RadTreeViewItem preparedItem)
        {
            this.PreparedItem = preparedItem;
        }

        public RadTreeViewItem PreparedItem { get; private set; }
    }
}
