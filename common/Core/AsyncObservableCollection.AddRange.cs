using System.Collections.Generic;

namespace priteZaCommon
{
    public partial class AsyncObservableCollection<T>
    {
        /// <summary>Adds the items in order, each raising its own change event.</summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }
}
