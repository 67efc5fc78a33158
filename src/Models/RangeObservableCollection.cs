/*
 * Provides an ObservableCollection that can take many items with one collection-change
 * notification instead of one per item, and a quota record model used by the user and plan models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ObroLio.Resources.Models
{
    public class RangeObservableCollection<T> : ObservableCollection<T>
    {
        private bool _suppressNotification = false;

        public RangeObservableCollection() : base()
        {
        }

        /// <summary>
        /// Both copying constructors null-check the input, reporting the caller's parameter name,
        /// and copy it into a new List before the base class sees it.
        /// </summary>
        public RangeObservableCollection(IEnumerable<T> collection) : base(CreateCopy(collection, "collection"))
        {
        }

        public RangeObservableCollection(List<T> list) : base(CreateCopy(list, "list"))
        {
        }

        private static List<T> CreateCopy(IEnumerable<T> collection, string paramName)
        {
            if (collection == null)
                throw new ArgumentNullException(paramName);

            return new List<T>(collection);
        }

        /// <summary>
        /// While the flag is set, CollectionChanged is held back; ObservableCollection still raises
        /// PropertyChanged for Count and the indexer on each Add.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!_suppressNotification)
                base.OnCollectionChanged(e);
        }

        public void AddRange(IEnumerable<T> list)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));

            _suppressNotification = true;

            foreach (T item in list)
            {
                Add(item);
            }
            _suppressNotification = false;
            // One Reset makes bound views reread the whole list; it is raised even when the
            // sequence was empty.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    public class QuotaExtraModel
    {
        public int id { get; set; }
        public int uid { get; set; }
        public long quota { get; set; }
        public int add_time { get; set; }
        public int end_time { get; set; }
        public string remark { get; set; }
        public string type { get; set; }
        /// <summary>
        /// The @ lets the keyword be used as an identifier; the property's name is operator,
        /// without the @.
        /// </summary>
        public string @operator { get; set; }
        public string creator { get; set; }
    }
}
