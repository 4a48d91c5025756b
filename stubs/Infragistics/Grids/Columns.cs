// Stand-in for the columns of Infragistics.Controls.Grids.XamGrid (Infragistics XamGrid): ColumnBase, TextColumn,
// TemplateColumn, UnboundColumn, ColumnLayout (a child band) and their collections. Data columns are WPF
// DataGridColumns whose cells are CellControls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Infragistics.Controls.Grids
{
    public abstract class ColumnBase : DataGridColumn
    {
        public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(
            nameof(Key), typeof(string), typeof(ColumnBase), new PropertyMetadata(null, OnKeyChanged));

        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register(
            nameof(HeaderText), typeof(string), typeof(ColumnBase), new PropertyMetadata(null, OnHeaderTextChanged));

        /// <summary>The data item property (a dotted path) that the column shows.</summary>
        public string Key
        {
            get { return (string)GetValue(KeyProperty); }
            set { SetValue(KeyProperty, value); }
        }

        public string HeaderText
        {
            get { return (string)GetValue(HeaderTextProperty) ?? Key; }
            set { SetValue(HeaderTextProperty, value); }
        }

        public FilterColumnSettings FilterColumnSettings
        {
            get
            {
                if (filterColumnSettings == null)
                {
                    filterColumnSettings = new FilterColumnSettings(this);
                }
                return filterColumnSettings;
            }
        }

        private FilterColumnSettings filterColumnSettings;

        internal XamGrid Grid { get; set; }

        internal bool IsGenerated { get; set; }

        private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var column = (ColumnBase)d;
            column.SortMemberPath = (string)e.NewValue;
            if (column.ReadLocalValue(HeaderTextProperty) == DependencyProperty.UnsetValue)
            {
                column.Header = e.NewValue;
            }
        }

        private static void OnHeaderTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ColumnBase)d).Header = e.NewValue;
        }

        /// <summary>The value of this column for a data item.</summary>
        internal virtual object ValueOf(object dataItem)
        {
            return DataValue.Get(dataItem, Key);
        }

        /// <summary>A copy carrying the same settings, for the grid of another child band.</summary>
        internal virtual ColumnBase Copy()
        {
            var copy = (ColumnBase)Activator.CreateInstance(GetType());
            var values = GetLocalValueEnumerator();
            while (values.MoveNext())
            {
                if (!values.Current.Property.ReadOnly)
                {
                    copy.SetValue(values.Current.Property, values.Current.Value);
                }
            }
            return copy;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            return GenerateElement(cell, dataItem);
        }
    }

    public class TextColumn : ColumnBase
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) };
            if (!string.IsNullOrEmpty(Key))
            {
                text.SetBinding(TextBlock.TextProperty, new Binding(Key) { Mode = BindingMode.OneWay });
            }
            return new CellControl(this) { Content = text };
        }
    }

    /// <summary>A column whose cells show the row's data item through ItemTemplate.</summary>
    public class TemplateColumn : ColumnBase
    {
        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
            nameof(ItemTemplate), typeof(DataTemplate), typeof(TemplateColumn));

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var control = new CellControl(this) { ContentTemplate = ItemTemplate };
            control.SetBinding(ContentControl.ContentProperty, new Binding());
            return control;
        }
    }

    /// <summary>A template column that is not tied to a data property: its value is the data item.</summary>
    public class UnboundColumn : TemplateColumn
    {
        internal override object ValueOf(object dataItem)
        {
            return string.IsNullOrEmpty(Key) ? dataItem : DataValue.Get(dataItem, Key);
        }
    }

    /// <summary>Describes a child band: the collection property named by Key and the columns of its rows.</summary>
    [ContentProperty(nameof(Columns))]
    public class ColumnLayout : ColumnBase
    {
        public ColumnLayout()
        {
            Columns = new ColumnBaseCollection();
        }

        public ColumnBaseCollection Columns { get; }

        internal override ColumnBase Copy()
        {
            var copy = (ColumnLayout)base.Copy();
            foreach (var column in Columns)
            {
                copy.Columns.Add(column.Copy());
            }
            return copy;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            return new CellControl(this);
        }
    }

    public class ColumnBaseCollection : ObservableCollection<ColumnBase>
    {
        public ColumnBase this[string key]
        {
            get { return this.FirstOrDefault(c => c.Key == key); }
        }

        /// <summary>The columns that show data, without the child band layouts.</summary>
        public DataColumnCollection DataColumns
        {
            get { return new DataColumnCollection(this.Where(c => !(c is ColumnLayout)).ToList()); }
        }

        internal IEnumerable<ColumnLayout> ColumnLayouts
        {
            get { return this.OfType<ColumnLayout>(); }
        }
    }

    public class DataColumnCollection : ReadOnlyCollection<ColumnBase>
    {
        internal DataColumnCollection(IList<ColumnBase> columns) : base(columns)
        {
        }

        public ColumnBase this[string key]
        {
            get { return this.FirstOrDefault(c => c.Key == key); }
        }
    }

    /// <summary>Reads a (dotted) property path from a data item, including DataRowView columns.</summary>
    internal static class DataValue
    {
        internal static object Get(object item, string path)
        {
            if (item == null || string.IsNullOrEmpty(path))
            {
                return null;
            }
            object current = item;
            foreach (var part in path.Split('.'))
            {
                if (current == null)
                {
                    return null;
                }
                var property = System.ComponentModel.TypeDescriptor.GetProperties(current)[part];
                if (property == null)
                {
                    return null;
                }
                current = property.GetValue(current);
            }
            return current;
        }
    }
}
