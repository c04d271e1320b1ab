using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Solvotor.Opf3
{
    partial class ObjectView<T> :
        IList<T>,
        IList
    {
        #region IList/IList<T> Members
        /// <summary>
        /// Adds an item to the collection.
        /// </summary>
        /// <param name="value">Object, the item is added</param>
        int IList.Add(object value)
        {
            ((ICollection<T>)this).Add((T)value);

            // ICollection<T>.Add returns only for null, after AddNew added the new item.
            return this.Count - 1;
        }

        /// <summary>
        /// Removes all items from the collection.
        /// </summary>
        void IList.Clear()
        {
            ((ICollection<T>)this).Clear();
        }

        /// <summary>
        /// Determines whether the object set contains a specific value.
        /// </summary>
        /// <param name="value">The object to locate in the object set.</param>
        bool IList.Contains(object value)
        {
            // A value that is not a T throws InvalidCastException.
            return Contains((T)value);
        }

        /// <summary>
        ///  Determines the index of a specific item in the object set.
        /// </summary>
        /// <param name="value">The object to locate in the object set.</param>
        /// <returns>The index of value if found in the list; otherwise, -1.</returns>
        int IList.IndexOf(object value)
        {
            return _list.IndexOf((T)value);
        }

        /// <summary>
        /// Inserts an item to the collection at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which value should be inserted.</param>
        /// <param name="value">The object to insert into the object set.</param>
        void IList.Insert(int index, object value)
        {
            ((IList<T>)this).Insert(index, (T)value);
        }

        /// <summary>
        /// Gets a value indicating whether the object view has a fixed size.
        /// </summary>
        bool IList.IsFixedSize
        {
            get
            {
                // The size and read-only flags follow the underlying ObjectSet.
                if (ObjectSet != null)
                    return ((IList)ObjectSet).IsFixedSize;

                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the collection is read-only.
        /// </summary>
        bool IList.IsReadOnly
        {
            get
            {
                return ((ICollection<T>)this).IsReadOnly;
            }
        }

        /// <summary>
        /// Removes the first occurrence of a specific object from the collection.
        /// </summary>
        /// <param name="value">The object to remove from the collection.</param>
        void IList.Remove(object value)
        {
            Remove((T)value);
        }

        /// <summary>
        /// Removes the collection item at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the entry to remove.</param>
        void IList.RemoveAt(int index)
        {
            // The item is removed from the ObjectSet, not from _list directly. A Reset is then
            // raised so bound controls reread the list.
            this.RemoveAt(index);

            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, index));
        }

        /// <summary>
        /// Gets or sets the object at the specified index.
        /// </summary>
        object IList.this[int index]
        {
            get
            {
                return ((IList<T>)this)[index];
            }
            set
            {
                ((IList<T>)this)[index] = (T)value;
            }
        }
        #endregion

        #region IList<T> Members
        /// <summary>
        /// Determines the index of a specific item in the collection.
        /// </summary>
        /// <param name="item">The object to locate in the collection.</param>
        /// <returns>The zero-based index of item if found in the list; otherwise, -1.</returns>
        public int IndexOf(T item)
        {
            return _list.IndexOf(item);
        }

        /// <summary>
        /// Inserting at a view position always throws. Objects enter through the ObjectSet.
        /// </summary>
        void IList<T>.Insert(int index, T item)
        {
            throw new ArgumentException("Use the external ObjectSet to insert an object.");
        }

        /// <summary>
        /// Removes the collection item at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the entry to remove.</param> 		
        public void RemoveAt(int index)
        {
            // The index is a view position, which may differ from the set position after sorting.
            // It is turned into the object before removing from the set.
            T obj = _list[index];
            this.ObjectSet.Remove(obj);
        }

        /// <summary>
        /// Gets or sets the element at the specified index.
        /// </summary>
        T IList<T>.this[int index]
        {
            get
            {
                return _list[index];
            }
            set
            {
                throw new ArgumentException("Use the external ObjectSet to modify an object.");
            }
        }
        #endregion

        #region ICollection<T> Members
        /// <summary>
        /// Adds an item to the collection.
        /// </summary>
        /// <param name="item">Object, the item is added at the end of collection, if <see cref="ObjectSet"/>.ObjectSetMode SortAuto or SortOnNext</param>
        void ICollection<T>.Add(T item)
        {
            if (item == null)
            {
                ((IBindingList)this).AddNew();
                return;
            }

            // Additions go through the ObjectSet. This view creates items only through AddNew.
            throw new ArgumentException("Use the external ObjectSet to add new objects to the list. Only AddNew is supported here.");
        }

        /// <summary>
        /// Removes all items from the collection.
        /// </summary>
        void ICollection<T>.Clear()
        {
            throw new ArgumentException("Use the external ObjectSet to clear the objects.");
        }

        /// <summary>
        /// Determines whether the collection contains a specific value.
        /// </summary>
        /// <param name="item">The object to locate in the collection.</param>
        /// <returns>true if item is found in the list; otherwise, false.</returns>
        public bool Contains(T item)
        {
            return _list.Contains(item);
        }

        /// <summary>
        /// Copies the elements of the collection to an <see cref="T:Array"></see>, starting at a particular <see cref="T:Array"></see> index.
        /// </summary>
        /// <param name="array">The <see cref="T:Array"></see> that is the destination of the elements copied from ICollection. The <see cref="T:Array"></see> must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of items contained in the collection.
        /// </summary>
        public int Count
        {
            get
            {
                return _list.Count;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the collection is read-only.
        /// </summary>
        bool ICollection<T>.IsReadOnly
        {
            get
            {
                if (this.ObjectSet != null)
                    return this.ObjectSet.IsReadOnly;

                return false;
            }
        }

        /// <summary>
        /// Removes the first occurrence of a specific object from the collection.
        /// </summary>
        /// <returns>true if item is successfully removed; otherwise, false. This method also returns false if item was not found in the collection. 		
        /// </returns>   
        public bool Remove(T item)
        {
            // Only items present in this view are removed. An item absent from _list returns false
            // and the set is untouched.
            int index = IndexOf(item);

            if (index == -1)
                return false;

            this.ObjectSet.Remove(item);

            return true;
        }
        #endregion

        #region IEnumerable<T> Members

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <value>The enumerator.</value>
        /// <returns>An <see cref="T:IEnumerator"></see> object that can be used to iterate through the collection.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            return _list.GetEnumerator();
        }
        #endregion

        #region ICollection Members
        /// <summary>
        /// The destination is copied into a T[] of the same length, the view's items are written at
        /// index, and the result is copied back. Elements outside the written range are kept. For
        /// example, with length 5, Count 2 and index 1, slots 1 and 2 change and 0, 3 and 4 keep
        /// their values. Every existing element must be castable to T.
        /// </summary>
        void ICollection.CopyTo(Array array, int index)
        {
            T[] objs = new T[array.Length];
            array.CopyTo(objs, 0);
            this.CopyTo(objs, index);
            objs.CopyTo(array, 0);
        }

        int ICollection.Count
        {
            get { return this.Count; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        /// <summary>
        /// SyncRoot is the view itself and IsSynchronized is false, so callers must lock on it
        /// themselves.
        /// </summary>
        object ICollection.SyncRoot
        {
            get { return this; }
        }
        #endregion

        #region IEnumerable Members
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion
    }
}
