/*
 * Presents a large read-only list whose items are fetched from an IItemsProvider in fixed-size
 * pages, only when they are read. The indexer loads the page that holds an index and may load the
 * neighbour on the side the index lies toward. It then drops pages left unused longer than the
 * timeout; page 0 is always kept. The enumerator fetches real items only within a range around the
 * last page read and yields default values elsewhere. Every mutating member throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace MelviRix.WPF.Controls.Monitor
{
    public class VirtualizingCollection<T> : IList<T>, IList
    {
        /// <summary>
        /// Gets the IItemsProvider.
        /// </summary>
        public IItemsProvider<T> ItemsProvider
        {
            get { return itemsProvider; }
        }

        /// <summary>
        /// Gets size of the pages.
        /// </summary>
        public int PageSize
        {
            get { return pageSize; }
        }

        /// <summary>
        /// Gets the page timeout.
        /// </summary>
        public long PageTimeout
        {
            get { return pageTimeout; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualizingCollection&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="itemsProvider">The items provider.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="pageTimeout">The page timeout.</param>
        public VirtualizingCollection(IItemsProvider<T> itemsProvider, int pageSize, int pageTimeout)
        {
            this.itemsProvider = itemsProvider;
            this.pageSize = pageSize; this.pageTimeout = pageTimeout;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualizingCollection&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="itemsProvider">The items provider.</param>
        /// <param name="pageSize">Size of the page.</param>
        public VirtualizingCollection(IItemsProvider<T> itemsProvider, int pageSize)
        {
            this.itemsProvider = itemsProvider;
            this.pageSize = pageSize;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualizingCollection&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="itemsProvider">The items provider.</param>
        public VirtualizingCollection(IItemsProvider<T> itemsProvider)
        {
            this.itemsProvider = itemsProvider;
        }

        /// <summary>
        /// Cleans up any unused pages.
        /// </summary>
        public void CleanUpPages()
        {
            // The keys are copied first because entries are removed during the loop.
            List<int> keys = new List<int>(pageTouchTimes.Keys);
            foreach (int key in keys)
            {
                if(key != 0)
                    // Remove if unused for more than PageTimeout
                    if ((DateTime.Now - pageTouchTimes[key]).TotalMilliseconds > PageTimeout)
                    {
                        pages.Remove(key);
                        pageTouchTimes.Remove(key);
                    }
            }
        }

        private readonly int pageSize = 100;
        private readonly long pageTimeout = 10000;
        /// <summary>
        /// Stores the fetched page only if RequestPage has already reserved its slot.
        /// </summary>
        protected virtual void PopulatePage(int pageIndex, IList<T> page)
        {
            if (pages.ContainsKey(pageIndex))
                pages[pageIndex] = page;
        }

        public GetIndex<T> GetItemIndex = null;
        private IItemsProvider<T> itemsProvider;
        /// <summary>
        /// -1 means the count has not been read yet. The first read of Count asks the provider, and
        /// later reads return that cached value until a subclass sets it.
        /// </summary>
        private int count = -1;

        public virtual int Count
        {
            get
            {
                if (count == -1)
                {
                    count = ItemsProvider.GetCount();
                }
                return count;
            }
            protected set
            {
                count = value;
            }
        }
        private Dictionary<int, IList<T>> pages = new Dictionary<int, IList<T>>();
        private int currentPageIndex = 0;
        /// <summary>
        /// Example with PageSize 100: index 270 is page 2, offset 70. Because 70 &gt; 50, page 3 is
        /// also requested, provided 2 &lt; Count/100. Offset 30 would request page 1 instead, and
        /// offset 50 requests neither neighbour.
        /// </summary>
        public T this[int index]
        {
            get
            {
                int pageIndex = index / PageSize;
                int pageOffset = index % PageSize;

                // request primary page
                RequestPage(pageIndex);

                // Load interationally
                if (pageOffset > PageSize / 2 && pageIndex < Count / PageSize)
                {
                    RequestPage(pageIndex + 1);
                }
                if (pageOffset < PageSize / 2 && pageIndex > 0)
                {
                    RequestPage(pageIndex - 1);
                }

                // Runs on every read, after the requests, so the pages just touched have fresh
                // timestamps and survive.
                CleanUpPages();

                if(pages[pageIndex] == null)
                    return default(T);
                // Remembered so the enumerator can centre its real-data range on the page last
                // read.
                currentPageIndex = pageIndex;
                return pages[pageIndex][pageOffset];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Example: if the last page read is 3 and the page size is 100, the range is 200 to 400
        /// inclusive. Those indexes go through the indexer, and every other index up to Count
        /// yields default(T).
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            // Find current page
            int current, end;
            GetEnumeratorRange(out current, out end);
            int i = 0;
            while (i < Count)
            {
                if(i < current || i > end)
                    yield return default(T);

            	if(i >= current && i <= end)
                    yield return this[i];

                ++i;
            }
        }

        /// <summary>
        /// start is one page before the current page, or 0 when the current page is 0. end is the
        /// first index of the page after the current one.
        /// </summary>
        private void GetEnumeratorRange(out int start,out int end)
        {
            start = 0;
            end = 0;

            if(currentPageIndex > 0)
                start = (currentPageIndex - 1) * this.pageSize;
            end = ((currentPageIndex + 1) * this.pageSize);
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(T item)
        {
            throw new NotSupportedException();
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        bool IList.Contains(object value)
        {
            return Contains((T)value);
        }

        public bool Contains(T item)
        {
            return false;
        }

        public void Clear()
        {
            pages.Clear();
            pageTouchTimes.Clear();
        }

        int IList.IndexOf(object value)
        {
            return IndexOf((T)value);
        }

        /// <summary>
        /// Returns -1 unless GetItemIndex has been set, in which case that delegate decides the
        /// result.
        /// </summary>
        public int IndexOf(T item)
        {
            int result = -1;
            if(this.GetItemIndex != null)
                result = this.GetItemIndex(item);
            return result;
        }

        public void Insert(int index, T item)
        {
            throw new NotSupportedException();
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (T)value);
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        public bool Remove(T item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }

        public object SyncRoot
        {
            get { return this; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        private Dictionary<int, DateTime> pageTouchTimes = new Dictionary<int, DateTime>();

        /// <summary>
        /// The slot is reserved as null before loading, so PopulatePage accepts the result. A page
        /// that is already known only has its touch time refreshed.
        /// </summary>
        protected virtual void RequestPage(int pageIndex)
        {
            if (!pages.ContainsKey(pageIndex))
            {
                pages.Add(pageIndex, null);
                pageTouchTimes.Add(pageIndex, DateTime.Now);
                LoadPage(pageIndex);
            }
            else
            {
                pageTouchTimes[pageIndex] = DateTime.Now;
            }
        }

        protected virtual void LoadPage(int pageIndex)
        {
            PopulatePage(pageIndex, FetchPage(pageIndex));
        }

        protected IList<T> FetchPage(int pageIndex)
        {
            return ItemsProvider.GetRange(pageIndex * PageSize, PageSize);
        }
    }
}
