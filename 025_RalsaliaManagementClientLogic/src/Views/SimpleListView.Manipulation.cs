/*
 * Updates rows of the bound dataTable in place from incoming domain objects. It matches rows with
 * the injected DomainObjectComparer and copies values onto the row already in the table with
 * DomainObjectCopier, then refreshes the collection view so the control redraws.
 */
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
	public abstract partial class SimpleListView<T> where T : class
	{
		public void RefreshItem(T domainObject)
		{
			// Linear search in which only the first match is updated. With no match, nothing is
			// copied and the view is not refreshed. DomainObjectComparer and DomainObjectCopier
			// must be set first.
			foreach (T item in dataTable)
			{
				if (DomainObjectComparer.Equals(domainObject, item))
				{
					DomainObjectCopier.CopyProperties(domainObject, item);
					dataTable.Refresh();
					break;
				}
			}
		}

		public void OverWriteItem(T domainObject, int location)
		{
			// location is an index into dataTable and must be within its range.
			DomainObjectCopier.CopyProperties(domainObject, dataTable[location]);
			dataTable.Refresh();
		}

		/// <summary>
		/// Uses Contains with T's default equality, not DomainObjectComparer. A row is kept only
		/// when domainObjects holds an object equal to it by that test; every other row is
		/// returned.
		/// </summary>
		public IList<T> DetermenItemsToRemove(IEnumerable<T> domainObjects)
		{
			IList<T> itemsToRemove = new List<T>();
			foreach (var domainObject in dataTable)
			{
				if (!domainObjects.Contains(domainObject))
				{
					itemsToRemove.Add(domainObject);
				}
			}
			return itemsToRemove;
		}

		public void RemoveItem(T domainObject)
		{
			// Removal is skipped when the view is inactive or the object is null, but the view is
			// refreshed in every case.
			if (isViewActive && domainObject != null)
			{
				dataTable.Remove(domainObject);
			}

			dataTable.Refresh();
		}

		public IIdentityComparer<T> DomainObjectComparer { get; set; }
		public IObjectCopier<T> DomainObjectCopier { get; set; }
	}
}
