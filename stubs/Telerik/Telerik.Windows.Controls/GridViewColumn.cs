// Stand-in for Telerik UI for WPF: grid columns, built on the WPF DataGrid's template column. A data
// column shows its DataMemberBinding in a text block (a text box while editing); a check box column
// shows it in a check box.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A column of a <see cref="RadGridView"/>, showing its CellTemplate.
    /// </summary>
    public class GridViewColumn : DataGridTemplateColumn
    {
        public bool IsVisible
        {
            get { return this.Visibility == Visibility.Visible; }
            set { this.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// The header as text, for export.
        /// </summary>
        internal string HeaderText
        {
            get
            {
                TextBlock block = this.Header as TextBlock;
                return block != null ? block.Text : (this.Header != null ? this.Header.ToString() : string.Empty);
            }
        }
    }

    /// <summary>
    /// A column bound to a member of the row's item.
    /// </summary>
    public class GridViewDataColumn : GridViewColumn
    {
        private Binding dataMemberBinding;

        public Binding DataMemberBinding
        {
            get
            {
                return this.dataMemberBinding;
            }
            set
            {
                this.dataMemberBinding = value;
                if (value != null && value.Path != null)
                {
                    this.SortMemberPath = value.Path.Path;
                    if (this.Header == null)
                    {
                        this.Header = value.Path.Path;
                    }
                }
            }
        }

        /// <summary>
        /// A composite format ("{0:0.0}") for the shown value.
        /// </summary>
        public string DataFormatString { get; set; }

        /// <summary>
        /// A copy of <see cref="DataMemberBinding"/> in the given mode, with the column's format.
        /// </summary>
        protected Binding CreateBinding(BindingMode mode)
        {
            Binding source = this.DataMemberBinding;
            Binding binding = new Binding
            {
                Path = source.Path,
                Converter = source.Converter,
                ConverterParameter = source.ConverterParameter,
                StringFormat = this.DataFormatString ?? source.StringFormat,
                Mode = mode,
            };
            return binding;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (this.CellTemplate != null || this.DataMemberBinding == null)
            {
                return base.GenerateElement(cell, dataItem);
            }
            TextBlock block = new TextBlock { Margin = new Thickness(2, 0, 2, 0) };
            block.SetBinding(TextBlock.TextProperty, this.CreateBinding(BindingMode.OneWay));
            return block;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            if (this.CellTemplate != null || this.CellEditingTemplate != null || this.DataMemberBinding == null)
            {
                return base.GenerateEditingElement(cell, dataItem);
            }
            TextBox box = new TextBox();
            Binding binding = this.CreateBinding(BindingMode.TwoWay);
            binding.StringFormat = null;
            box.SetBinding(TextBox.TextProperty, binding);
            return box;
        }

        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            TextBox box = editingElement as TextBox;
            if (box == null)
            {
                return base.PrepareCellForEdit(editingElement, editingEventArgs);
            }
            box.Focus();
            box.SelectAll();
            return box.Text;
        }
    }

    /// <summary>
    /// A column that shows a boolean member as a check box.
    /// </summary>
    public class GridViewCheckBoxColumn : GridViewDataColumn
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            return this.GenerateCheckBox(false);
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            return this.GenerateCheckBox(!this.IsReadOnly);
        }

        private FrameworkElement GenerateCheckBox(bool editable)
        {
            CheckBox box = new CheckBox { IsEnabled = editable, HorizontalAlignment = HorizontalAlignment.Center };
            if (this.DataMemberBinding != null)
            {
                box.SetBinding(CheckBox.IsCheckedProperty, this.CreateBinding(editable ? BindingMode.TwoWay : BindingMode.OneWay));
            }
            return box;
        }
    }

    /// <summary>
    /// The columns of a <see cref="RadGridView"/>.
    /// </summary>
    public class GridViewColumnCollection : ObservableCollection<GridViewColumn>
    {
    }
}
