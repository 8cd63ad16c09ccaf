/*
 * An ObservableCollection that can add, insert or remove many items with a single Reset notice,
 * and can reorder itself in place by a key. Each bulk method sets suppressNotify, goes through the
 * base one-item methods, clears the flag and then raises Reset. This works because
 * OnCollectionChanged drops every change event while the flag is set. Sorting builds the new order
 * with LINQ and then moves the existing items to their new indexes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace AppsCommon.UI.Util
{
	public class SortableObservableCollection<T>
		:
		ObservableCollection<T>
	{
		#region Constructors

		public SortableObservableCollection()
		{ }


		public SortableObservableCollection(List<T> list)
			: base(list)
		{ 
		}

		[SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Collections.ObjectModel.ObservableCollection`1<!0>.#.ctor(System.Collections.Generic.IEnumerable`1<!0>)", Justification="This was a bad SCA hit")]
		public SortableObservableCollection(IEnumerable<T> collection)
			: base(collection)
		{ 
		}

		#endregion



		#region Public methods


		/// <summary>
		/// A null list does nothing; an empty list still raises one Reset.
		/// </summary>
		public void AddRange(List<T> addList)
		{
			if (addList == null)
			{
				return;
			}

			suppressNotify = true;

			foreach (T item in addList)
			{
				this.Add(item);
			}

			// The flag is cleared before the Reset below, which would otherwise be dropped too.
			// The base class has still raised its Count and indexer property notices for each
			// item.
			suppressNotify = false;

			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}


		public void InsertRange(List<T> insertList, int index)
		{
			if (insertList == null)
			{
				return;
			}

			suppressNotify = true;

			foreach (T item in insertList)
			{
				this.Insert(index++, item);
			}

			suppressNotify = false;

			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}


		public void RemoveRange(IEnumerable<T> removeList)
		{
			if (removeList == null)
			{
				return;
			}

			suppressNotify = true;

			foreach (T item in removeList)
			{
				// Items not in the collection are skipped, and each repeat in removeList removes
				// one more equal item.
				this.Remove(item);
			}

			suppressNotify = false;

			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}


		public void Refresh()
		{
			this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}


		/// <summary>
		/// Sort the collection using the keySelector property
		/// For ddletails see:
		/// http://support.microsoft.com/kb/2241757
		/// </summary>
		/// <typeparam name="TKey"></typeparam>
		/// <param name="keySelector"></param>
		/// <param name="direction"></param>
		public void Sort<TKey>(Func<T, TKey> keySelector, ListSortDirection direction)
		{
			// Any other direction value leaves the order as it is.
			switch (direction)
			{
				case ListSortDirection.Ascending:
					{
						ApplySort(Items.OrderBy(keySelector));
						break;
					}
				case ListSortDirection.Descending:
					{
						ApplySort(Items.OrderByDescending(keySelector));
						break;
					}
				default:
					{
						break;
					}
			}
		}


		/// <summary>
		/// Sort the collection using the keySelector property and the comparer
		/// For ddletails see:
		/// http://support.microsoft.com/kb/2241757
		/// </summary>
		/// <typeparam name="TKey"></typeparam>
		/// <param name="keySelector"></param>
		/// <param name="comparer"></param>
		public void Sort<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer)
		{
			ApplySort(Items.OrderBy(keySelector, comparer));
		}

		#endregion


		#region Protected methods

		/// <summary>
		/// Need this to avoid the dang ATI guy and his ghost repaints
		/// </summary>
		/// <param name="e"></param>
		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (suppressNotify == false)
			{
				base.OnCollectionChanged(e);
			}
		}

		#endregion


		#region Private methods

		/// <summary>
		/// Items are taken in sorted order and each is moved to its sorted index, so every position
		/// before it is already final. Example: [C, A, B] ascending: A moves from 1 to 0 giving [A,
		/// C, B], B moves from 2 to 1 giving [A, B, C], and C stays at 2.
		/// </summary>
		private void ApplySort(IEnumerable<T> sortedItems)
		{
			// ToList runs the deferred sort once, before any Move changes Items.
			List<T> sortedItemsList = sortedItems.ToList();

			foreach (T item in sortedItemsList)
			{
				Move(IndexOf(item), sortedItemsList.IndexOf(item));
			}
		}

		#endregion


		#region Member vars

		private bool suppressNotify;

		#endregion
	}
}
