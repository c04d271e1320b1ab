using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Solvotor.Opf3
{
    /// <summary>
    /// ObjectView stellt eine gefilterte oder sortierte View
    /// auf einen ObjectSet zur Verfügung.
    /// </summary>   
    /// <typeparam name="T">Typ des Objekts</typeparam>
    public sealed partial class ObjectView<T> : 
        IList<T>,            
        IList,
        IRaiseItemChangedEvents,
        ICancelAddNew,
        IBindingListView
    {
        #region Private Members
        
        /// <summary>
        /// The view registers with this set's ObjectViewManager. Changes to the set reach the view
        /// through NotifyListChanged, whose NewIndex values are positions in the set.
        /// </summary>
        private ObjectSet<T> _objectSet;

        /// <summary>
        /// _innerList keeps the set's order, so a set index from a change event can be turned into
        /// an item. _list is what the view exposes and sorts.
        /// </summary>
        private List<T> _innerList;
        private List<T> _list;

        private ListSortDescriptionCollection _listSortDescription;

        /// <summary>
        /// -1 means there is no pending AddNew item, so CancelNew does nothing.
        /// </summary>
        private int _addNewPos = -1;
        private bool _sorted = false;
        private string _sort = String.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// Erstellt eine neue Instanz von <see cref="ObjectView{T}"/> Klasse.
        /// </summary>
        /// <param name="objectSet">ObjectSet auf den die View gemacht werden soll!</param>
        public ObjectView(ObjectSet<T> objectSet)
        {
            ObjectSet = objectSet;
        }

        #endregion

        #region Change Object's View

        /// <summary>
        /// Both lists start as copies of the set in set order. Sorting later reorders only _list.
        /// </summary>
        private void CreateObjectViewData(ObjectSet<T> objectSet)
        {
            _innerList = new List<T>(objectSet);
            _list = new List<T>(objectSet);
        }

        internal void NotifyListChanged(object sender, ListChangedEventArgs e)
        {
            // Each case updates both lists before the event is raised, so ListChanged handlers
            // already see the updated view, and gives the item's position in the view.
            int index = e.NewIndex;

            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded: //Ein Item wurde ADDED
                    index = ItemAdded(e);
                    break;
                case ListChangedType.ItemMoved: //Ein Item wurde MOVED
                    // A move in the set changes nothing in a sorted view and raises no ListChanged.
                    if (!ItemMoved(e))
                        return;
                    break;
                case ListChangedType.ItemDeleted: //Ein Item wurde DELETED
                    index = ItemDeleted(e);
                    break;
                case ListChangedType.Reset:
                    Reset();
                    break;
                case ListChangedType.ItemChanged:
                    // An ItemChanged for an item that is not in _list is dropped and raises no
                    // ListChanged.
                    index = ItemChanged(e);
                    if (index == -1)
                        return;
                    break;
                default:
                    // Other change types, such as property descriptor changes, throw rather than
                    // leave the two lists out of step.
                    throw new NotSupportedException("Not supported! Please, add the case to the ObjectView<T>.");
            }

            // A change to the pending AddNew item leaves it pending. Any other change ends it.
            if (e.ListChangedType != ListChangedType.ItemChanged || index != _addNewPos)
                ((ICancelAddNew)this).EndNew(_addNewPos);

            // The raised event carries the view position. In an unsorted view, which keeps the
            // set's order, it equals the set position and the set's event args are forwarded.
            OnListChanged(index == e.NewIndex ? e : new ListChangedEventArgs(e.ListChangedType, index, e.PropertyDescriptor));
        }

        private int ItemChanged(ListChangedEventArgs e)
        {
            // NewIndex is a set position, so the item is taken from _innerList, which shares the
            // set's order.
            T item = _innerList[e.NewIndex];

            return _list.IndexOf(item);
        }

        private int ItemDeleted(ListChangedEventArgs e)
        {
            // The item is read before RemoveAt so it can still be found in _list, whose order
            // may differ.
            var item = _innerList[e.NewIndex];
            int index = _list.IndexOf(item);

            _innerList.RemoveAt(e.NewIndex);
            _list.RemoveAt(index);
            return index;
        }

        private bool ItemMoved(ListChangedEventArgs e)
        {
            var item = _innerList[e.OldIndex];

            _innerList.RemoveAt(e.OldIndex);
            _innerList.Insert(e.NewIndex, ObjectSet[e.NewIndex]);

            if (_sorted)
                return false;

            _list.RemoveAt(e.OldIndex);
            _list.Insert(e.NewIndex, item);
            return true;
        }

        private int ItemAdded(ListChangedEventArgs e)
        {
            // The new item is inserted at its set position in _innerList and, in an unsorted view,
            // in _list. A sorted view is not re-sorted here, so the item goes to its end and stays
            // there until Sort is set again.
            T item = _objectSet[e.NewIndex];
            int index = _sorted ? _list.Count : e.NewIndex;

            _list.Insert(index, item);
            _innerList.Insert(e.NewIndex, item);
            return index;
        }

        #endregion

        #region Find, FindAll, FindLast, FindIndex, Exists

        /// <summary>
        /// Guckt ob das Item im Set existiert.
        /// </summary>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public bool Exists(Predicate<T> match)
        {
            return _list.Exists(match);
        }

        /// <summary>
        /// Liefert das erste Objekt.
        /// </summary>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public T Find(Predicate<T> match)
        {
            return _list.Find(match);
        }

        /// <summary>
        /// Liefert alle Objekte die übereinstimmen.
        /// </summary>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public ObjectView<T> FindAll(Predicate<T> match)
        {
            // The result is a new view on a new ObjectSet, registered with that set, not this one.
            // Matches come in this view's current order.
            return new ObjectView<T>(new ObjectSet<T>(_list.FindAll(match)));
        }

        /// <summary>
        /// Liefert die Position des ersten Objekts.
        /// </summary>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public int FindIndex(Predicate<T> match)
        {
            return _list.FindIndex(match);
        }

        /// <summary>
        /// Liefert die Position des ersten Objekts.
        /// </summary>
        /// <param name="startIndex">Start index.</param>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public int FindIndex(int startIndex, Predicate<T> match)
        {
            return _list.FindIndex(startIndex, match);
        }

        /// <summary>
        /// Liefert die Position des ersten Objekts.
        /// </summary>
        /// <param name="startIndex">Start index.</param>
        /// <param name="count">Number of objects checked.</param>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public int FindIndex(int startIndex, int count, Predicate<T> match)
        {
            return _list.FindIndex(startIndex, count, match);
        }

        /// <summary>
        /// Liefert das letzte Objekt.
        /// </summary>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public T FindLast(Predicate<T> match)
        {
            return _list.FindLast(match);
        }

        /// <summary>
        /// Liefert die Position des letzten Objekts.
        /// </summary>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public int FindLastIndex(Predicate<T> match)
        {
            return _list.FindLastIndex(match);
        }

        /// <summary>
        /// Liefert die Position des letzten Objekts.
        /// </summary>
        /// <param name="startIndex">Start index.</param>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public int FindLastIndex(int startIndex, Predicate<T> match)
        {
            return _list.FindLastIndex(startIndex, match);
        }

        /// <summary>
        /// Liefert die Position des letzten Objekts.
        /// </summary>
        /// <param name="startIndex">Start index.</param>
        /// <param name="count">Number of objects checked.</param>
        /// <param name="match">Predicate object.</param>
        /// <returns></returns>
        public int FindLastIndex(int startIndex, int count, Predicate<T> match)
        {
            return _list.FindLastIndex(startIndex, count, match);
        }

        #endregion

        #region ObjectSet / Apply Filter / Remove Filter
        
        /// <summary>
        /// Liefert oder setzt den ObjectSet, auf dem die View basiert.
        /// </summary>
        public ObjectSet<T> ObjectSet
        {
            get
            {
                return _objectSet;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                Initialize(value);
            }
        }

        private void Initialize(ObjectSet<T> value)
        {
            // Unregister from the previous set first, so the old set stops notifying this view.
            UnRegisterViewInManager();

            _objectSet = value;
            _objectSet.ObjectViewManager.RegisterView(this);

            // Rebuilding from the new set also drops any sort.
            Reset();
        }
        
        private void UnRegisterViewInManager()
        {
            if (_objectSet != null)
            {
                _objectSet.ObjectViewManager.UnRegisterView(this);
            }
        }
                
        /// <summary>
        /// Die View wird zurückgesetzt.
        /// </summary>
        public void Reset()
        {
            _sorted = false;
            _sort = String.Empty;
            _listSortDescription = null;
            ((IBindingListView)this).RemoveFilter();

            // The rebuilt _list is in set order. This method raises no ListChanged itself.
            CreateObjectViewData(_objectSet);
        }
        #endregion

        #region ToObjectSet
        /// <summary>
        /// Projiziert die Objecte auf ein neues ObjectSet.
        /// </summary>
        /// <returns></returns>
        public ObjectSet<T> ToObjectSet()
        {
            // The new set holds the items in the view's current sort order.
            return new ObjectSet<T>(_list);
        }
        #endregion

        #region Indexer
        /// <summary>
        /// Liefert das Objekt an der angegebenen Position.
        /// </summary>
        public T this[int index]
        {
            get
            {
                // Read-only here. Setting through IList<T> always throws.
                return ((IList<T>)this)[index];
            }
        }
        #endregion

        #region ToString()
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return string.Format("{0}, Count = {1}",
                base.ToString(),
                this.Count);
        }
        #endregion
    }
}
