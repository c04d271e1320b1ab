using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Text;

namespace Solvotor.Opf3
{
    partial class ObjectView<T>:
        IBindingList,
        IBindingListView
    {
        #region IBindingList Members
        /// <summary>
        /// Occurs when the list changes or an item in the list changes.
        /// </summary>
        public event ListChangedEventHandler ListChanged;

        /// <summary>
        /// Raises the <see cref="ListChanged"/> event.
        /// </summary>
        private void OnListChanged(ListChangedEventArgs e)
        {
            // Raised synchronously on the calling thread.
            if (ListChanged != null)
                ListChanged(this, e);
        }

        /// <summary>
        /// Adds a new item to the end of the collection.
        /// </summary>
        public object AddNew()
        {
            // The new object comes from ObjectPool and is added to the set. Its view position is
            // stored so CancelNew can undo the addition.
            T obj = default(T);

            try
            {
                obj = (T)ObjectPool.Current.GetObject(typeof(T));
            }
            catch (Exception ex)
            {
                // Any failure while creating the object is reported as NotSupportedException, with
                // the original as the inner exception.
                throw new NotSupportedException("The object must have a public or private constructor without arguments.", ex);
            }

            this.ObjectSet.Add(obj);
            // This is the position in _list at the time of adding. If the item is not in the view
            // yet, it is -1 and CancelNew will do nothing.
            _addNewPos = ((IList)this).IndexOf(obj);

            return obj;
        }

        /// <summary>
        /// Gets a value indicating whether you can update items in the list.
        /// </summary>
        public bool AllowEdit
        {
            get { return true; }
        }

        /// <summary>
        /// Gets whether you can add items to the list using AddNew.
        /// </summary>
        public bool AllowNew
        {
            get { return true; }
        }

        /// <summary>
        /// Gets whether you can remove items from the list, using Remove or RemoveAt.
        /// </summary>
        public bool AllowRemove
        {
            get { return true; }
        }

        /// <summary>
        /// Allow searching.
        /// </summary>
        bool IBindingList.SupportsSearching
        {
            get { return true; }
        }

        /// <summary>
        /// Searches for the index of the item that has the specified property descriptor value.
        /// </summary>
        /// <param name="property">The PropertyDescriptor to search
        /// on. This cannot be null.</param>
        /// <param name="key">The value of the property parameter to search for.</param>
        /// <returns>The zero-based index of the item that matches the property descriptor and contains the specified value.</returns>
        int IBindingList.Find(PropertyDescriptor property, object key)
        {
            // Returns the view position of the first item whose property value Equals key. Null
            // items and items whose property value is null never match.
            return
                _list.FindIndex(
                    obj =>
                    {
                        if (obj == null)
                            return false;
                        
                        object value = property.GetValue(obj);

                        if (value != null)
                        {
                            return value.Equals(key);
                        }

                        return false;
                    });
        }

        /// <summary>
        /// Allow notification of changes to the
        /// collection.
        /// </summary>
        bool IBindingList.SupportsChangeNotification
        {
            get { return true; }
        }

        /// <summary>
        /// Allow sorting.
        /// </summary>
        bool IBindingList.SupportsSorting
        {
            get { return true; }
        }

        /// <summary>
        /// Sorts the list based on a <see cref="PropertyDescriptor"/> and a <see cref="ListSortDirection"/>.
        /// </summary>
        /// <param name="property">The <see cref="PropertyDescriptor"/> to sort by.</param>
        /// <param name="direction">One of the <see cref="ListSortDirection"/> values.</param>
        void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            // A single-column sort becomes a string such as "[Name] DESC" and goes through Sort,
            // so single and multi-column sorts share one path.
            Sort = CreateSortString(property, direction);
        }

        /// <summary>
        /// Gets whether the items in the list are sorted.
        /// </summary>
        bool IBindingList.IsSorted
        {
            get
            {
                return _sorted;
            }
        }

        /// <summary>
        /// Removes any sort applied with ApplySort(@).
        /// </summary>
        void IBindingList.RemoveSort()
        {
            // Reset clears the sort and rebuilds _list in the set's order.
            Reset();
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        /// <summary>
        /// Gets the direction of the sort.
        /// </summary>
        ListSortDirection IBindingList.SortDirection
        {
            get
            {
                // With several sort columns, SortDirection reports Ascending and SortProperty
                // reports null. SortDescriptions holds the full list.
                if (_listSortDescription != null && _listSortDescription.Count == 1)
                    return _listSortDescription[0].SortDirection;

                return ListSortDirection.Ascending;
            }
        }

        /// <summary>
        /// Gets the property descriptor that is used for sorting the list.
        /// </summary>
        PropertyDescriptor IBindingList.SortProperty
        {
            get
            {
                if (_listSortDescription != null && _listSortDescription.Count == 1)
                    return _listSortDescription[0].PropertyDescriptor;

                return null;
            }
        }

        /// <summary>
        /// Indexes are not kept. Find always scans _list.
        /// </summary>
        void IBindingList.AddIndex(PropertyDescriptor property)
        {
        }

        void IBindingList.RemoveIndex(PropertyDescriptor property)
        {
        }
        #endregion

        #region IRaiseItemChangedEvents Members
        /// <summary>Gets whether an item on the list has raised an ItemChanged event if it has changed.</summary>
        bool IRaiseItemChangedEvents.RaisesItemChangedEvents
        {
            get
            {
                return ((IRaiseItemChangedEvents)this.ObjectSet).RaisesItemChangedEvents;
            }
        }
        #endregion

        #region ICancelAddNew Members
        /// <summary>
        /// Details Herein: http://msdn.microsoft.com/en-us/library/system.componentmodel.icanceladdnew(VS.80).aspx
        /// </summary>
        /// <param name="itemIndex">The index of the item that was being added.</param>
        void ICancelAddNew.CancelNew(int itemIndex)
        {
            // Only the item from the latest AddNew can be cancelled, and only once. itemIndex must
            // equal the stored position.
            if (_addNewPos >= 0 && _addNewPos == itemIndex)
            {
                //Item aus Set löschen
                T obj = _list[_addNewPos];
                this.ObjectSet.Remove(obj);

                //Hack, um den Object Zustand auf transient zu setzen
                this.ObjectSet.RemovedList.Remove(obj);
                // Cleared so a repeated CancelNew with the same index does nothing.
                _addNewPos = -1;
            }
        }

        /// <summary>
        /// Details Herein: http://msdn.microsoft.com/en-us/library/system.componentmodel.icanceladdnew(VS.80).aspx
        /// </summary>
        /// <param name="itemIndex">The index of the item being added.</param>
        void ICancelAddNew.EndNew(int itemIndex)
        {
            if (_addNewPos >= 0 && _addNewPos == itemIndex)
                _addNewPos = -1;
        }
        #endregion

        #region IBindingListView Member

        private string CreateSortString(PropertyDescriptor property, ListSortDirection direction)
        {
            // Property "Name" with Descending gives "[Name] DESC". Ascending gives "[Name]" with
            // no suffix, which ParseSortString reads as ascending.
            StringBuilder sortString = new StringBuilder();

            sortString.Append('[');
            sortString.Append(property.Name);
            sortString.Append(']');

            if (ListSortDirection.Descending == direction)
                sortString.Append(" DESC");

            return sortString.ToString();
        }

        /// <summary>
        /// Gets or sets the sort string used to order the items of the view.
        /// </summary>
        public string Sort
        {
            get
            {
                return _sort;
            }
            set
            {
                // Parsing comes first, so an invalid string throws before _sort or _sorted change.
                _listSortDescription = ParseSortString(value);
                _sort = value;
                _sorted = _listSortDescription.Count > 0;
                // The sort moves the pending AddNew item, so it is ended and CancelNew removes nothing.
                ((ICancelAddNew)this).EndNew(_addNewPos);

                // List<T>.Sort is not stable. Items equal on every sort column may change their
                // relative order. An empty sort puts the view back in the set's order.
                if (_sorted)
                    _list.Sort(new PropertyComparer(_listSortDescription));
                else
                    _list = new List<T>(_innerList);

                // A Reset with index -1 makes bound controls reread the whole list.
                OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
            }
        }

        /// <summary>
        /// Compares two items column by column in the order of the sort descriptions.
        /// </summary>
        private sealed class PropertyComparer :
            IComparer<T>
        {
            private ListSortDescriptionCollection _listSortCollection;

            public PropertyComparer(ListSortDescriptionCollection listSortCollection)
            {
                if (listSortCollection == null)
                    throw new ArgumentNullException("listSortCollection");

                _listSortCollection = listSortCollection;
            }

            public int Compare(T x, T y)
            {
                return Compare(x, y, 0);
            }

            /// <summary>
            /// iteration is the index of the column being compared. Reaching Count means the items
            /// are equal on all columns.
            /// </summary>
            public int Compare(T x, T y, int iteration)
            {
                if (_listSortCollection.Count == iteration)
                    return 0;

                PropertyDescriptor prop = _listSortCollection[iteration].PropertyDescriptor;

                int retVal;

                object lv = prop.GetValue(x);
                object rv = prop.GetValue(y);

                // Two nulls are equal. A null sorts before any value in ascending order and after
                // it in descending order.
                if (lv == null && rv == null)
                    retVal = 0;
                else if (lv == null && rv != null)
                    retVal = -1;
                else if (lv != null && rv == null)
                    retVal = 1;
                else
                {
                    // Only the left value's IComparable is used. Values without one are compared
                    // by their ToString text.
                    IComparable comparable = lv as IComparable;

                    if (comparable != null)
                        retVal = comparable.CompareTo(rv);
                    else
                    {
                        //Vergleicht Strings
                        retVal = lv.ToString().CompareTo(rv.ToString());
                    }
                }

                if (retVal == 0)
                {
                    //Dann das nächst Item vergleichen
                    return Compare(x, y, iteration + 1);
                }
                else
                {
                    //Je nach Sortierung
                    return retVal * (_listSortCollection[iteration].SortDirection == ListSortDirection.Ascending ? 1 : -1);
                }
            }
        }

        /// <summary>
        /// Parses a comma-separated list. Each entry is a property name, optionally in brackets,
        /// optionally ending in " ASC" or " DESC" in any case. "[Age] desc, Name" gives Age
        /// descending, then Name ascending. Null or empty gives an empty collection, under which
        /// every pair compares equal.
        /// </summary>
        private ListSortDescriptionCollection ParseSortString(string value)
        {
            if (value == null || value.Length == 0)
                return new ListSortDescriptionCollection();

            // ReflectPropertyDescriptor is not public, so it is looked up by name. CreateInstance
            // below relies on its constructor taking the seven arguments passed.
            Type descriptorType = Assembly.GetAssembly(typeof(PropertyDescriptor)).
                GetType("System.ComponentModel.ReflectPropertyDescriptor");                

            string[] sorts = value.Split(',');

            ListSortDescription[] descriptions = new ListSortDescription[sorts.Length];

            for (int i = 0; i < sorts.Length; i++)
            {
                string propertyName = sorts[i].Trim();
                int len = propertyName.Length;
                ListSortDirection direction = ListSortDirection.Ascending;

                // The length checks require at least one character before the suffix, for example
                // "A ASC" (5) or "A DESC" (6).
                if (len >= 5 && string.Compare(propertyName, len - 4, " ASC", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
                    propertyName = propertyName.Substring(0, len - 4).Trim();
                else if (len >= 6 && string.Compare(propertyName, len - 5, " DESC", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    direction = ListSortDirection.Descending;
                    propertyName = propertyName.Substring(0, len - 5).Trim();
                }

                // "[Name]" becomes "Name". "[Name" without the closing bracket throws.
                if (propertyName.StartsWith("[", StringComparison.Ordinal))
                {
                    if (!propertyName.EndsWith("]", StringComparison.Ordinal))
                        throw new ArgumentException(string.Format("If the property name '{0}' starts with a [ it must also end with a ]", propertyName));

                    propertyName = propertyName.Substring(1, propertyName.Length - 2);
                }

                // Only instance properties without index parameters match, whether public or not.
                // Indexers are never found.
                PropertyInfo pinfo = typeof(T).GetProperty(propertyName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, null, new Type[0], null);

                if (pinfo == null)
                    throw new ArgumentException(string.Format("Property '{0}' not found.", propertyName));

                // The descriptor constructor expects Attribute[], not object[].
                object[] temp = pinfo.GetCustomAttributes(true);
                Attribute[] attrs = new Attribute[temp.Length];
                Array.Copy(temp, attrs, temp.Length);

                PropertyDescriptor prop = (PropertyDescriptor)Activator.CreateInstance(descriptorType, BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { 
                        typeof(T), propertyName, pinfo.PropertyType, 
                        pinfo, pinfo.GetGetMethod(true),
                        pinfo.GetSetMethod(true),
                        attrs }, null);

                descriptions[i] = new ListSortDescription(prop, direction);
            }

            return new ListSortDescriptionCollection(descriptions);
        }

        /// <summary>
        /// Null entries are skipped. Each property must exist on T, public or not. The descriptions
        /// are turned back into a sort string, so this path also ends in Sort and ParseSortString.
        /// </summary>
        void IBindingListView.ApplySort(ListSortDescriptionCollection sorts)
        {
            if (sorts == null)
                throw new ArgumentNullException("sorts");

            StringBuilder sortString = new StringBuilder();

            for (int i = 0; i < sorts.Count; i++)
            {
                var listSortDescription = sorts[i];

                if (listSortDescription == null)
                    continue;

                PropertyDescriptor prop = listSortDescription.PropertyDescriptor;

                //Gibt es die Property im Typ auch?
                if (typeof(T).GetProperty(prop.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null)
                    throw new ArgumentException(string.Format("Property '{0}' not found.", prop.Name));

                if (sortString.Length > 0) sortString.Append(',');

                sortString.Append(CreateSortString(prop, listSortDescription.SortDirection));
            }

            this.Sort = sortString.ToString();
        }

        bool IBindingListView.SupportsAdvancedSorting
        {
            get { return true; }
        }

        ListSortDescriptionCollection IBindingListView.SortDescriptions
        {
            get { return _listSortDescription; }
        }

        bool IBindingListView.SupportsFiltering
        {
            // Filtering is not supported and Filter throws. RemoveFilter is an empty method so
            // that Reset can call it.
            get { return false; } 
        }

        string IBindingListView.Filter
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        void IBindingListView.RemoveFilter()
        {            
        }
        #endregion
    }
}
