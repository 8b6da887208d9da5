// Stand-in for Telerik UI for WPF: the sort, filter and group descriptors a RadGridView applies to its
// items view.
using System;
using System.ComponentModel;
using System.Globalization;

namespace Telerik.Windows.Data
{
    /// <summary>
    /// Sorts the grid by a member.
    /// </summary>
    public class SortDescriptor
    {
        public string Member { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }

    /// <summary>
    /// Groups the grid by a member.
    /// </summary>
    public class GroupDescriptor
    {
        public string Member { get; set; }
    }

    /// <summary>
    /// How a <see cref="FilterDescriptor"/> compares the member with its value.
    /// </summary>
    public enum FilterOperator
    {
        IsLessThanOrEqualTo
    }

    /// <summary>
    /// Keeps the items whose member compares with <see cref="Value"/> as <see cref="Operator"/> says.
    /// </summary>
    public class FilterDescriptor
    {
        public FilterDescriptor(string member, FilterOperator filterOperator, object filterValue, bool isCaseSensitive, Type memberType)
        {
            this.Member = member;
            this.Operator = filterOperator;
            this.Value = filterValue;
            this.IsCaseSensitive = isCaseSensitive;
            this.MemberType = memberType;
        }

        public string Member { get; set; }

        public FilterOperator Operator { get; set; }

        public object Value { get; set; }

        public bool IsCaseSensitive { get; set; }

        public Type MemberType { get; set; }

        /// <summary>
        /// Whether the item passes the filter.
        /// </summary>
        public bool SatisfiesFilter(object item)
        {
            object member = MemberPath.GetValue(item, this.Member);
            if (member == null || this.Value == null)
            {
                return member == this.Value;
            }
            Type type = this.MemberType ?? member.GetType();
            IComparable left = (IComparable)Convert.ChangeType(member, type, CultureInfo.InvariantCulture);
            object right = Convert.ChangeType(this.Value, type, CultureInfo.InvariantCulture);
            int comparison = left is string && !this.IsCaseSensitive
                ? string.Compare((string)left, (string)right, StringComparison.OrdinalIgnoreCase)
                : left.CompareTo(right);
            switch (this.Operator)
            {
                case FilterOperator.IsLessThanOrEqualTo:
                    return comparison <= 0;
                default:
                    throw new ArgumentOutOfRangeException("Operator");
            }
        }
    }

    /// <summary>
    /// Reads a dotted property path ("Measurement.StartTime") from an object.
    /// </summary>
    internal static class MemberPath
    {
        public static object GetValue(object item, string path)
        {
            object value = item;
            foreach (string name in path.Split('.'))
            {
                if (value == null)
                {
                    return null;
                }
                PropertyDescriptor property = TypeDescriptor.GetProperties(value).Find(name, false);
                if (property == null)
                {
                    return null;
                }
                value = property.GetValue(value);
            }
            return value;
        }
    }
}
