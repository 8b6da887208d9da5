// Stand-in for Telerik UI for WPF: the grid, built on the WPF DataGrid. Its sort, filter and group
// descriptors drive the items view, Rebind refreshes it, and Export writes the shown rows as CSV or
// Excel XML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A <see cref="DataGrid"/> with Telerik's column, descriptor and export members.
    /// </summary>
    public class RadGridView : DataGrid
    {
        /// <summary>
        /// Only stored: nothing in this stub reads it, so no group panel is ever shown. In
        /// Telerik's grid, true shows a panel that column headers can be dragged onto to group by
        /// them.
        /// </summary>
        public static readonly DependencyProperty ShowGroupPanelProperty =
            DependencyProperty.Register("ShowGroupPanel", typeof(bool), typeof(RadGridView), new PropertyMetadata(true));

        public static readonly DependencyProperty GroupHeaderTemplateProperty =
            DependencyProperty.Register("GroupHeaderTemplate", typeof(DataTemplate), typeof(RadGridView), new PropertyMetadata(null, (d, e) => ((RadGridView)d).ApplyDescriptors()));

        private readonly GridViewColumnCollection columns = new GridViewColumnCollection();
        private readonly List<GridViewColumn> autoColumns = new List<GridViewColumn>();

        public RadGridView()
        {
            this.CanUserAddRows = false;
            this.CanUserDeleteRows = false;
            this.SortDescriptors = new ObservableCollection<SortDescriptor>();
            this.FilterDescriptors = new ObservableCollection<FilterDescriptor>();
            this.GroupDescriptors = new ObservableCollection<GroupDescriptor>();
            this.SortDescriptors.CollectionChanged += (s, e) => this.ApplyDescriptors();
            this.FilterDescriptors.CollectionChanged += (s, e) => this.ApplyDescriptors();
            this.GroupDescriptors.CollectionChanged += (s, e) => this.ApplyDescriptors();
            this.columns.CollectionChanged += this.Columns_CollectionChanged;
            // Telerik's SelectionChanged is its own event: the DataGrid's does not bubble to parents.
            this.AddHandler(SelectionChangedEvent, new SelectionChangedEventHandler((s, e) =>
            {
                if (e.OriginalSource == this)
                {
                    e.Handled = true;
                }
            }));
        }

        /// <summary>
        /// Raised when the selected rows change.
        /// </summary>
        public new event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        /// <summary>
        /// Raised when the insert row asks for a new item.
        /// </summary>
        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;

        public new GridViewColumnCollection Columns
        {
            get { return this.columns; }
        }

        public bool ShowGroupPanel
        {
            get { return (bool)this.GetValue(ShowGroupPanelProperty); }
            set { this.SetValue(ShowGroupPanelProperty, value); }
        }

        /// <summary>
        /// Whether the row for a new item is shown.
        /// </summary>
        public bool ShowInsertRow
        {
            get { return this.CanUserAddRows; }
            set { this.CanUserAddRows = value; }
        }

        /// <summary>
        /// Whether the row headers are shown.
        /// </summary>
        public Visibility RowIndicatorVisibility
        {
            get { return (this.HeadersVisibility & DataGridHeadersVisibility.Row) != 0 ? Visibility.Visible : Visibility.Collapsed; }
            set { this.HeadersVisibility = value == Visibility.Visible ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column; }
        }

        public DataTemplate GroupHeaderTemplate
        {
            get { return (DataTemplate)this.GetValue(GroupHeaderTemplateProperty); }
            set { this.SetValue(GroupHeaderTemplateProperty, value); }
        }

        public ObservableCollection<SortDescriptor> SortDescriptors { get; private set; }

        public ObservableCollection<FilterDescriptor> FilterDescriptors { get; private set; }

        public ObservableCollection<GroupDescriptor> GroupDescriptors { get; private set; }

        /// <summary>
        /// The row being edited, or null.
        /// </summary>
        public GridViewRow RowInEditMode { get; private set; }

        /// <summary>
        /// Re-reads the items from the source.
        /// </summary>
        public void Rebind()
        {
            this.Items.Refresh();
        }

        private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.Columns.Clear();
            foreach (GridViewColumn column in this.columns)
            {
                base.Columns.Add(column);
            }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            foreach (GridViewColumn column in this.autoColumns)
            {
                this.columns.Remove(column);
            }
            this.autoColumns.Clear();
            base.OnItemsSourceChanged(oldValue, newValue);
            this.ApplyDescriptors();
        }

        /// <summary>
        /// Generated columns are data columns in <see cref="Columns"/>, as declared ones are.
        /// </summary>
        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            base.OnAutoGeneratingColumn(e);
            if (!e.Cancel)
            {
                e.Cancel = true;
                GridViewDataColumn column = new GridViewDataColumn { Header = e.PropertyName, DataMemberBinding = new Binding(e.PropertyName) };
                this.autoColumns.Add(column);
                this.columns.Add(column);
            }
        }

        private void ApplyDescriptors()
        {
            ICollectionView view = this.Items;
            using (view.DeferRefresh())
            {
                view.SortDescriptions.Clear();
                foreach (SortDescriptor sort in this.SortDescriptors)
                {
                    view.SortDescriptions.Add(new SortDescription(sort.Member, sort.SortDirection));
                }
                view.GroupDescriptions.Clear();
                foreach (GroupDescriptor group in this.GroupDescriptors)
                {
                    view.GroupDescriptions.Add(new PropertyGroupDescription(group.Member));
                }
                FilterDescriptor[] filters = this.FilterDescriptors.ToArray();
                view.Filter = filters.Length == 0 ? (Predicate<object>)null : item => filters.All(f => f.SatisfiesFilter(item));
            }
            this.GroupStyle.Clear();
            if (this.GroupDescriptors.Count > 0)
            {
                this.GroupStyle.Add(new GroupStyle { HeaderTemplate = this.GroupHeaderTemplate });
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new GridViewRow();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is GridViewRow;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            EventHandler<SelectionChangeEventArgs> handler = this.SelectionChanged;
            if (handler != null)
            {
                // The args here carry only the rows removed from the selection. Telerik's
                // SelectionChangeEventArgs also carries the added rows (AddedItems).
                handler(this, new SelectionChangeEventArgs(e.RemovedItems));
            }
        }

        protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
        {
            base.OnBeginningEdit(e);
            if (!e.Cancel)
            {
                this.RowInEditMode = e.Row as GridViewRow;
            }
        }

        protected override void OnRowEditEnding(DataGridRowEditEndingEventArgs e)
        {
            base.OnRowEditEnding(e);
            if (!e.Cancel)
            {
                this.RowInEditMode = null;
            }
        }

        protected override void OnAddingNewItem(AddingNewItemEventArgs e)
        {
            base.OnAddingNewItem(e);
            EventHandler<GridViewAddingNewEventArgs> handler = this.AddingNewDataItem;
            if (handler != null)
            {
                GridViewAddingNewEventArgs args = new GridViewAddingNewEventArgs();
                handler(this, args);
                if (args.NewObject != null)
                {
                    e.NewItem = args.NewObject;
                }
            }
        }

        /// <summary>
        /// Writes the shown rows and data columns to the stream, as CSV or Excel XML.
        /// </summary>
        public void Export(Stream stream, GridViewExportOptions options)
        {
            GridViewDataColumn[] shown = this.columns.OfType<GridViewDataColumn>().Where(c => c.IsVisible && c.DataMemberBinding != null).ToArray();
            object[] rows = this.Items.Cast<object>().Where(i => i != CollectionView.NewItemPlaceholder).ToArray();
            Encoding encoding = options.Encoding ?? Encoding.UTF8;
            // Every format other than ExcelML falls through to the CSV writer below.
            if (options.Format == ExportFormat.ExcelML)
            {
                this.ExportExcelML(stream, options, shown, rows, encoding);
                return;
            }
            GridViewCsvExportOptions csv = options as GridViewCsvExportOptions;
            string delimiter = csv != null && csv.ColumnDelimiter != null ? csv.ColumnDelimiter : ",";
            StreamWriter writer = new StreamWriter(stream, encoding);
            if (options.ShowColumnHeaders)
            {
                writer.WriteLine(string.Join(delimiter, shown.Select(c => CsvField(c.HeaderText, delimiter))));
            }
            foreach (object row in rows)
            {
                writer.WriteLine(string.Join(delimiter, shown.Select(c => CsvField(FormatCell(c, row), delimiter))));
            }
            writer.Flush();
        }

        private void ExportExcelML(Stream stream, GridViewExportOptions options, GridViewDataColumn[] shown, object[] rows, Encoding encoding)
        {
            const string ss = "urn:schemas-microsoft-com:office:spreadsheet";
            XmlWriter xml = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding, Indent = true });
            xml.WriteStartDocument();
            xml.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
            xml.WriteStartElement("Workbook", ss);
            xml.WriteAttributeString("xmlns", "ss", null, ss);
            xml.WriteStartElement("Worksheet", ss);
            xml.WriteAttributeString("Name", ss, "Sheet1");
            xml.WriteStartElement("Table", ss);
            if (options.ShowColumnHeaders)
            {
                xml.WriteStartElement("Row", ss);
                foreach (GridViewDataColumn column in shown)
                {
                    WriteExcelCell(xml, ss, column.HeaderText, false);
                }
                xml.WriteEndElement();
            }
            foreach (object row in rows)
            {
                xml.WriteStartElement("Row", ss);
                foreach (GridViewDataColumn column in shown)
                {
                    object value = MemberPath.GetValue(row, column.DataMemberBinding.Path.Path);
                    bool number = column.DataMemberBinding.Converter == null && column.DataFormatString == null && value != null && value is IConvertible && !(value is string) && !(value is bool) && !(value is DateTime) && !(value is Enum);
                    WriteExcelCell(xml, ss, number ? Convert.ToString(value, CultureInfo.InvariantCulture) : FormatCell(column, row), number);
                }
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndDocument();
            xml.Flush();
        }

        private static void WriteExcelCell(XmlWriter xml, string ss, string text, bool number)
        {
            xml.WriteStartElement("Cell", ss);
            xml.WriteStartElement("Data", ss);
            xml.WriteAttributeString("Type", ss, number ? "Number" : "String");
            xml.WriteString(text);
            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        /// <summary>
        /// The cell text as the column shows it: the member through the binding's converter and the
        /// column's format.
        /// </summary>
        private static string FormatCell(GridViewDataColumn column, object row)
        {
            Binding binding = column.DataMemberBinding;
            object value = MemberPath.GetValue(row, binding.Path.Path);
            if (binding.Converter != null)
            {
                value = binding.Converter.Convert(value, typeof(string), binding.ConverterParameter, CultureInfo.CurrentCulture);
            }
            string format = column.DataFormatString ?? binding.StringFormat;
            if (format != null)
            {
                return string.Format(CultureInfo.CurrentCulture, format.Contains("{") ? format : "{0:" + format + "}", value);
            }
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        private static string CsvField(string text, string delimiter)
        {
            if (text.Contains(delimiter) || text.Contains("\"") || text.Contains("\n") || text.Contains("\r"))
            {
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }
    }

    /// <summary>
    /// A row of a <see cref="RadGridView"/>.
    /// </summary>
    public class GridViewRow : DataGridRow
    {
        /// <summary>
        /// Commits the edit of this row.
        /// </summary>
        public bool CommitEdit()
        {
            DataGrid grid = ItemsControl.ItemsControlFromItemContainer(this) as DataGrid;
            return grid != null && grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }

    /// <summary>
    /// The rows removed from a grid's selection.
    /// </summary>
    public class SelectionChangeEventArgs : EventArgs
    {
        public SelectionChangeEventArgs(IList removedItems)
        {
            this.RemovedItems = removedItems;
        }

        public IList RemovedItems { get; private set; }
    }

    /// <summary>
    /// The file format of <see cref="RadGridView.Export"/>.
    /// </summary>
    public enum ExportFormat
    {
        /// <summary>
        /// Telerik's ExportFormat also has Html and Text members, which this stub does not have.
        /// </summary>
        Csv,
        ExcelML
    }

    /// <summary>
    /// What <see cref="RadGridView.Export"/> writes.
    /// </summary>
    public class GridViewExportOptions
    {
        public GridViewExportOptions()
        {
            this.Encoding = Encoding.UTF8;
        }

        public ExportFormat Format { get; set; }

        public bool ShowColumnHeaders { get; set; }

        /// <summary>
        /// Group footers: the stand-in grid has no aggregates, so there are none to write.
        /// </summary>
        public bool ShowGroupFooters { get; set; }

        /// <summary>
        /// Column footers: the stand-in grid has no aggregates, so there are none to write.
        /// </summary>
        public bool ShowColumnFooters { get; set; }

        public Encoding Encoding { get; set; }
    }

    /// <summary>
    /// CSV export with a chosen delimiter.
    /// </summary>
    public class GridViewCsvExportOptions : GridViewExportOptions
    {
        public GridViewCsvExportOptions()
        {
            this.Format = ExportFormat.Csv;
            this.ColumnDelimiter = ",";
        }

        public string ColumnDelimiter { get; set; }
    }

    /// <summary>
    /// Finds an element's ancestor of a type.
    /// </summary>
    public static class ParentOfTypeExtensions
    {
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            DependencyObject current = element;
            while (current != null)
            {
                DependencyObject parent = current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
                T found = parent as T;
                if (found != null)
                {
                    return found;
                }
                current = parent;
            }
            return null;
        }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>
    /// Lets the handler supply the item a grid's insert row adds.
    /// </summary>
    public class GridViewAddingNewEventArgs : EventArgs
    {
        public object NewObject { get; set; }
    }
}
