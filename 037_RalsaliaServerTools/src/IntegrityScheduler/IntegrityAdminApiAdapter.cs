/*
 * Wraps the management admin API for the integrity scheduler. It connects once in the constructor,
 * then resolves a collection name to its id, lists that collection's CVDs, starts CVD integrity
 * reports and lists existing integrity reports. Both listings go through IterateOverPages, which
 * returns a lazy sequence: it requests 200-element pages by index and stops after a page reports
 * no next page. Each enumeration of that sequence repeats the server calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Common;
using Ralsalia.Common.Filter;


namespace Ralsalia.Server.Tools.IntegrityScheduler
{
	public class IntegrityAdminApiAdapter : IIntegrityAdminApiAdapter
	{
		private readonly IAdminApi adminApi;

		public IntegrityAdminApiAdapter(string serverAddress)
		{
			adminApi = Utils.ConnectToServer(serverAddress, Console.Out);
		}

		public IEnumerable<ManagementCvdInfo> GetCvdsFromCollection(string collectionName)
		{
			var collectionId = GetCollectionIdByName(collectionName);

			return IterateOverPages(pageProperties => adminApi.NextCollectionCvds(
				collectionId, AddCvdIdSorting(pageProperties)));
		}

		private static PageProperties AddCvdIdSorting(PageProperties pageProperties)
		{
			// A null argument gets a fresh PageProperties so the sort can always be set, and any
			// sort already present is replaced by ascending CVD id.
			pageProperties = pageProperties ?? new PageProperties();
			pageProperties.SortDescription = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING);
			return pageProperties;
		}

		public ReportId RunReport(ManagementCvdInfo cvd, CvdIntegrityMode cvdIntegrityMode)
		{
			return adminApi.GenerateCvdIntegrityReport(GetReportName(cvd), cvd.PvdId, cvdIntegrityMode);
		}


		private static string GetReportName(ManagementCvdInfo cvd)
		{
			var name = WindowsIdentity.GetCurrent().Name;
			var splittedName = name.Split(new[] { '\\' }, 2);
			var userName = splittedName.Length == 2 ? splittedName[1] : splittedName[0];
			return string.Format("CVD_Integrity_{0}_{1}", userName, cvd.Name);
		}

		public IEnumerable<ReportInfo> GetAllCvdIntegrityReports()
		{
			return IterateOverPages(pageProperties => adminApi.NextReports(
				AddCvdIntegrityFilter(pageProperties)));
		}

		private static PageProperties AddCvdIntegrityFilter(PageProperties pageProperties)
		{
			// Any filter already on the page is nested inside a new AND expression, and the
			// report-type condition is added beside it, so the result is the old filter AND type
			// equals CvdIntegrityReport.
			var filterAndExpression = FilterExpressions.And();
			if (pageProperties.Filter != null)
			{
				filterAndExpression.FilterExpressions.Add(pageProperties.Filter);
			}

			pageProperties.Filter = filterAndExpression;

			pageProperties.Filter.FilterDescriptions.Add(
				new FilterDescription(ElementProperties.REPORT_TYPE, QueryFilterOperator.Eq, ReportType.CvdIntegrityReport));
			return pageProperties;
		}

		private CollectionId GetCollectionIdByName(string collectionName)
		{
			var properties = new PageProperties
			{
				PageSize = 1,
				Filter = FilterExpressions.Or(
					new FilterDescription(ElementProperties.COLLECTION_NAME, QueryFilterOperator.Eq, collectionName))
			};
			var queryPageCollection = adminApi.NextCollections(properties);
			// Single throws when no collection has this name, so an unknown name surfaces as an
			// exception from GetCvdsFromCollection.
			return queryPageCollection.Elements.Single().CollectionId;
		}

		private static IEnumerable<T> IterateOverPages<T>(Func<PageProperties, QueryPage<T>> call)
		{
			for (var pageIndex = 1;; ++pageIndex)
			{
				var properties = new PageProperties(null, null, pageIndex, 200);
				var queryPage = call(properties);
				foreach (var element in queryPage.Elements)
				{
					yield return element;
				}

				if (!queryPage.NextPageAvailable)
				{
					break;
				}
			}
		}
	}
}
