using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Jalrodor.Common.BindingListViewCollection {
    /// <summary>
    /// A cached, sortable view over List. Count, the indexer and enumeration show the view, which
    /// is rebuilt from List by UpdateView and whenever Sort is set. A selection flag is kept per
    /// item, so it follows the item when a sort moves it.
    /// </summary>
    public class CachedBindingListViewCollection<T> : IEnumerable<T> {
        readonly List<T> _list = new List<T>();
        List<T> _view = new List<T>();
        readonly HashSet<T> _selectedItems = new HashSet<T>();
        string _sort = string.Empty;
        readonly bool _raiseListChangedEvents;

        public event ListChangedEventHandler ListChanged;

        /// <param name="raiseListChangedEvents">Whether ListChanged is raised.</param>
        public CachedBindingListViewCollection(bool raiseListChangedEvents) {
            _raiseListChangedEvents = raiseListChangedEvents;
        }

        /// <summary>
        /// The source items. Changes show in the view after UpdateView.
        /// </summary>
        public List<T> List {
            get { return _list; }
        }

        public int Count {
            get { return _view.Count; }
        }

        public T this[int index] {
            get { return _view[index]; }
        }

        /// <summary>
        /// The view index of the item, or -1.
        /// </summary>
        public int IndexOf(object item) {
            return item is T ? _view.IndexOf((T)item) : -1;
        }

        /// <summary>
        /// Sort keys such as "Article.Name ASC, Code DESC": dotted property paths, in order of
        /// precedence. Ties keep List order; an empty string means List order.
        /// </summary>
        public string Sort {
            get { return _sort; }
            set {
                _sort = value;
                UpdateView();
            }
        }

        /// <summary>
        /// Rebuilds the view from List in the Sort order.
        /// </summary>
        public void UpdateView() {
            IOrderedEnumerable<T> ordered = null;
            foreach (string key in _sort.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] words = key.Trim().Split(' ');
                string path = words[0];
                bool descending = words.Length > 1 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
                Func<T, object> keySelector = item => GetValue(item, path);
                if (ordered == null) {
                    ordered = descending ? _list.OrderByDescending(keySelector) : _list.OrderBy(keySelector);
                }
                else {
                    ordered = descending ? ordered.ThenByDescending(keySelector) : ordered.ThenBy(keySelector);
                }
            }
            _view = new List<T>(ordered ?? (IEnumerable<T>)_list);
            OnListChanged();
        }

        static object GetValue(object item, string path) {
            foreach (string name in path.Split('.')) {
                item = item.GetType().GetProperty(name).GetValue(item, null);
            }
            return item;
        }

        public void SetItemSelection(int index, bool selected) {
            if (selected) {
                _selectedItems.Add(_view[index]);
            }
            else {
                _selectedItems.Remove(_view[index]);
            }
        }

        public bool IsSelected(int index) {
            return _selectedItems.Contains(_view[index]);
        }

        /// <summary>
        /// Empties List and the view.
        /// </summary>
        public void Clear() {
            _list.Clear();
            _view.Clear();
            _selectedItems.Clear();
            OnListChanged();
        }

        void OnListChanged() {
            if (_raiseListChangedEvents && ListChanged != null) {
                ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
            }
        }

        public IEnumerator<T> GetEnumerator() {
            return _view.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
