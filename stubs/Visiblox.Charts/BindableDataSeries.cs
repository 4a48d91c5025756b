// Stand-in for Visiblox.Charts' BindableDataSeries: a data series read from any collection, each
// item's X and Y taken through XValueBinding and YValueBinding. Changes of a collection that
// reports them are passed on to the chart.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Data;

namespace Visiblox.Charts
{
    public class BindableDataSeries : IDataSeries
    {
        private IEnumerable _itemsSource;
        private Binding _xValueBinding;
        private Binding _yValueBinding;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                if (_itemsSource is INotifyCollectionChanged oldSource)
                {
                    oldSource.CollectionChanged -= OnSourceChanged;
                }
                _itemsSource = value;
                if (_itemsSource is INotifyCollectionChanged newSource)
                {
                    newSource.CollectionChanged += OnSourceChanged;
                }
                OnSourceChanged(this, null);
            }
        }

        public Binding XValueBinding
        {
            get { return _xValueBinding; }
            set
            {
                _xValueBinding = value;
                OnSourceChanged(this, null);
            }
        }

        public Binding YValueBinding
        {
            get { return _yValueBinding; }
            set
            {
                _yValueBinding = value;
                OnSourceChanged(this, null);
            }
        }

        public IEnumerable<IDataPoint> Points
        {
            get
            {
                if (_itemsSource == null || _xValueBinding == null || _yValueBinding == null)
                {
                    yield break;
                }
                var x = new BindingReader(_xValueBinding);
                var y = new BindingReader(_yValueBinding);
                // Copied under a lock on the collection, as the program locks it when binding it.
                var items = new List<object>();
                lock (_itemsSource)
                {
                    foreach (object item in _itemsSource)
                    {
                        items.Add(item);
                    }
                }
                foreach (object item in items)
                {
                    yield return new DataPoint<object, object>(x.Read(item), y.Read(item));
                }
            }
        }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Reads a binding's value for one item by binding a scratch property to it.
        /// </summary>
        private sealed class BindingReader : DependencyObject
        {
            private static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
                "Value", typeof(object), typeof(BindingReader));

            private readonly Binding _template;

            public BindingReader(Binding template)
            {
                _template = template;
            }

            public object Read(object item)
            {
                var binding = new Binding
                {
                    Path = _template.Path,
                    Converter = _template.Converter,
                    ConverterParameter = _template.ConverterParameter,
                    Source = item,
                    Mode = BindingMode.OneTime
                };
                BindingOperations.SetBinding(this, ValueProperty, binding);
                object value = GetValue(ValueProperty);
                BindingOperations.ClearBinding(this, ValueProperty);
                return value;
            }
        }
    }
}
