using System.Collections.Generic;
using System.ComponentModel;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Passes the changes of an ObjectSet, with positions in the set, to the views registered on it.
	/// </summary>
	internal sealed class ObjectViewManager<T>
	{
		private List<ObjectView<T>> _views = new List<ObjectView<T>>();

		public void RegisterView(ObjectView<T> view)
		{
			this._views.Add(view);
		}

		public void UnRegisterView(ObjectView<T> view)
		{
			this._views.Remove(view);
		}

		public void NotifyListChanged(object sender, ListChangedEventArgs e)
		{
			foreach (ObjectView<T> view in this._views.ToArray())
				view.NotifyListChanged(sender, e);
		}
	}
}
