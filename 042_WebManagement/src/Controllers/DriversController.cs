/*
 * Backs a tree-and-grid driver management UI. It lists driver folders, builds nested folder trees,
 * pages drivers by folder, and forwards folder and driver edits to a proxy made by
 * webEnvObj.CreateProxy() in each action. Tree actions go through LoadTreeInternal, which fetches
 * every folder and passes them to FolderTreeBuilder. The builder wraps each FolderInfo in a
 * FolderInfoWrapper, hangs children under parents, marks checked folders, expands their ancestors,
 * then sorts each level by name. Where a folder id is passed, -1 stands for the top level and
 * becomes a null FolderId; import and paging use InvalidIds.Folder instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common;
using Web.Management.Core.Search;
using Web.Management.Models;
using Web.Management.Models.Devices.Ver2_0;
using L10n = Web.Common.L10n;

namespace Web.Management.Controllers
{
	public class DriversController : BaseApiController
	{
	    /// <summary>
	    /// Shared request body for the bulk driver actions. SetDriverEnabled reads DriverIds and
	    /// Enable, RemoveDrivers reads only DriverIds, and the folder membership actions read
	    /// DriverIds and FolderId.
	    /// </summary>
	    public class DriversObject
	    {
	        public IList<long> DriverIds { get; set; }
            public bool Enable { get; set; }
	        public int FolderId { get; set; }
	    }

		[HttpPost]
		public IEnumerable<FolderInfo> DriversFolders(DriversFoldersTreeNodeRequest req)
		{
			// A node of -1 is the top of the tree and is passed to the proxy as a null FolderId;
			// any other value is wrapped as that folder's id.
			var folderId = req.Node == -1 ? null : new FolderId(req.Node);

		    var foldersRes = new List<FolderInfo>();

            // Only the top-level request gets the "All" pseudo-folder, with a default-constructed
            // FolderId, placed ahead of the folders the proxy returns.
            if (req.Node == -1)
		    {
                // Add the "All" folder
                foldersRes.Add(new FolderInfo { FolderId = new FolderId(), Name = L10n.Drivers.AllFolderName });
            }

            foldersRes.AddRange(webEnvObj.CreateProxy().ListDriversFolders(folderId));

            return foldersRes;
		}

		[HttpPost]
		public IList<int> ProfileFoldersIds(int profileId)
		{
            var folders = webEnvObj.CreateProxy().GetProfileFolders(new ProfileId(profileId));

		    return folders.Select(x => x.FolderId.Id).ToList();
		}

        /// <summary>
        /// Gets the folder tree for profile (unassigned) tree.
        /// </summary>
        /// <param name="profileId">The profile id to get assigned folders from.</param> 
        [HttpGet]
        public IDictionary<string, IList<FolderInfoWrapper>> GetDriversProfileTree(int profileId)
        {
            // get the profile folders
            var profileFolders = profileId > (int)InvalidIds.Profile ? webEnvObj.CreateProxy().GetProfileFolders(new ProfileId(profileId)) : null;

            // Passing false gives every node Checked = false, and the profile's folders are then
            // set to true with their ancestors expanded. When profileId is not above
            // InvalidIds.Profile, profileFolders is null and nothing is checked.
            var treeRes = LoadTreeInternal(false, profileFolders);

            // Only the child list of the synthetic root wrapper is sent. No "All" entry is in it,
            // because checkedTree is false.
            var children = treeRes["children"].children;

            var resDict = new Dictionary<string, IList<FolderInfoWrapper>>();
            // Add the children to the response.
            resDict.Add("children", children);

            return resDict;
        }

        /// <summary>
        /// Loads all drivers folders.
        /// </summary>
        [HttpPost]
        public IDictionary<string, FolderInfoWrapper> LoadCheckTree()
        {
            // false makes this a checkbox tree with every node unchecked and no "All" entry.
            return LoadTreeInternal(false, null);
        }

        /// <summary>
        /// Loads all drivers folders.
        /// </summary>
        [HttpPost]
        public IDictionary<string, FolderInfoWrapper> LoadTree()
        {
            // null leaves Checked unset on every node and adds the "All folders" entry.
            return LoadTreeInternal(null, null);
        }

        /// <summary>
        /// Loads drivers folders.
        /// </summary>
        public IDictionary<string, FolderInfoWrapper> LoadTreeInternal(bool? checkedTree, IList<FolderInfo> checkedFolders)
        {
            var foldersRes = new List<FolderInfo>();

            var reqFolders = webEnvObj.CreateProxy().ListAllFolders();

            foldersRes.AddRange(reqFolders);
            
            // Returns only the top-level nodes, already sorted by name at every level.
            var folders = FolderTreeBuilder.BuildTree(foldersRes, checkedTree, checkedFolders);

            // The "All folders" entry is inserted after sorting, so it stays first whatever its
            // name.
            if (checkedTree == null)
            {
                // add "All folders" folder
                folders.Insert(0, new FolderInfoWrapper(
                    new FolderInfo { FolderId = new FolderId(), Name = L10n.Drivers.AllFolderName }));    
            }

            var resDict = new Dictionary<string, FolderInfoWrapper>();
            // Add the children to the response.
			resDict.Add("children", new FolderInfoWrapper(folders));

			return resDict;
        }

        /// <summary>
        /// Gets drivers.
        /// </summary>
        /// <param name="req">The folder and grid parameters.</param>
        [HttpPost]
        public QueryPage<DriverInfo> NextDrivers(FolderDriversRequest req)
        {
            var pp = GetPageProperties(req);
            // A folder id equal to InvalidIds.Folder means no folder filter, so all drivers are
            // paged.
            if (req.FolderId == (int) InvalidIds.Folder)
            {
                return webEnvObj.CreateProxy().NextDrivers(pp);
            }

            return webEnvObj.CreateProxy().NextFolderDrivers(new FolderId(req.FolderId), pp);
        }

        /// <summary>
        /// Gets a driver information.
        /// </summary>
        /// <param name="driverId">The driver id.</param>
        [HttpGet]
        public DriverInfo GetDriverInfo(int driverId)
        {
            return webEnvObj.CreateProxy().GetDriverInfo(new DriverId(driverId));
        }

        /// <summary>
        /// Validates the folder name.
        /// </summary>
        /// <param name="name">The folder name to validate.</param>
        /// <param name="parentId">The parent folder id.</param>
        [HttpGet]
        public bool GetValidateFolderName(string name, int parentId)
        {
            // The proxy reports an invalid name by throwing. Any exception is logged and turned
            // into false, so the caller gets a boolean rather than an error.
            try
            {
                webEnvObj.CreateProxy().ValidateFolderName(name, parentId == -1 ? null : new FolderId(parentId));
            }
			catch (Exception e)
			{
				logger.Error("Validate folder name " + name + " failed", e);
				return false;
			}
            return true;
        }

		/// <summary>
		/// Renames a folder name.
		/// </summary>
		/// <param name="req">The request object.</param>
        [HttpPost]
        public void RenameFolder(EditFolderNameObject req)
        {
            webEnvObj.CreateProxy().RenameFolder(req.FolderId == -1 ? null : new FolderId(req.FolderId), req.Name);
        }

        /// <summary>
        /// Removes the folder.
        /// </summary>
        /// <param name="req">The request object.</param>
        [HttpPost]
        public void RemoveFolder(EditFolderNameObject req)
        {
            // The proxy returns false on failure, which is raised as an exception so the request
            // fails.
            if (!webEnvObj.CreateProxy().RemoveFolder(new FolderId(req.FolderId)))
            {
                throw new Exception("Failed to remove folder.");
            }
        }

        [HttpPost]
        public FolderInfoWrapper AddFolder(AddFolderNameObject req)
        {
            // The response wrapper is built from the request's name and the id the proxy returns,
            // not read back. Its FolderInfo has no Parent set, so the wrapper's ParentFolderId is
            // whatever FolderInfo defaults to.
            var res = webEnvObj.CreateProxy().AddFolder(req.Name, req.ParentFolderId == -1 ? null : new FolderId(req.ParentFolderId));
            var folder = new FolderInfo { FolderId = res, Name = req.Name };
            return new FolderInfoWrapper(folder);
        }

        /// <summary>
        /// Enable/disable the specified drivers.
        /// </summary>
        /// <param name="req">The request object.</param>
        [HttpPost]
        public void SetDriverEnabled(DriversObject req)
        {
            // Incoming long ids are wrapped one by one as DriverId before the bulk call.
            webEnvObj.CreateProxy().SetDriverEnabled(req.DriverIds.Select(id => new DriverId(id)).ToList(), req.Enable);
        }

        /// <summary>
        /// Removes the specified drivers.
        /// </summary>
        /// <param name="req">The request object.</param>
        [HttpPost]
        public void RemoveDrivers(DriversObject req)
        {
            webEnvObj.CreateProxy().DeleteDrivers(req.DriverIds.Select(id => new DriverId(id)).ToList());
        }

        /// <summary>
        /// Adds drivers to folder.
        /// </summary>
        /// <param name="req">The request object.</param>
        [HttpPost]
        public void AddDriversToFolder(DriversObject req)
		{
            webEnvObj.CreateProxy().AddDriversToFolder(new FolderId(req.FolderId), req.DriverIds.Select(id => new DriverId(id)).ToList());
		}

        [HttpPost]
        public void ImportDrivers(ImportDriversRequest req)
        {
            // This sentinel is InvalidIds.Folder, not the -1 used by the folder edit actions.
            webEnvObj.CreateProxy().ImportDrivers(req.UncPath, req.FolderId != (int) InvalidIds.Folder ? new FolderId(req.FolderId) : null, req.KeepFolderStructure);
        }

	    /// <summary>
	    /// Removes the drivers from folder.
	    /// </summary>
	    /// <param name="req">The request object.</param>
	    [HttpPost]
	    public void RemoveDriversFromFolder(DriversObject req)
	    {
	        webEnvObj.CreateProxy().RemoveDriversFromFolder(new FolderId(req.FolderId), req.DriverIds.Select(id => new DriverId(id)).ToList());
	    }
	}

    public class ImportDriversRequest
    {
        public string UncPath { get; set; }
        public int FolderId { get; set; }
        public bool KeepFolderStructure { get; set; }
    }

    /// <summary>
    /// Node is the id of the tree node being expanded, with -1 for the top level.
    /// </summary>
    public class DriversFoldersTreeNodeRequest
    {
		public int Node { get; set; }
    }

    public class FolderDriversRequest : GridParams
    {
        public int FolderId { get; set; }
    }

	public class EditFolderNameObject
	{
		public int FolderId { get; set; }
		public string Name { get; set; }
	}

	public class ResponeFolderObject
	{
		public FolderId FolderId { get; set; }
		public string Name { get; set; }
	}

	public class AddFolderNameObject
	{
		public int ParentFolderId { get; set; }
		public string Name { get; set; }
	}

	/// <summary>
	/// Holds a folder node contents and specific formatting values to ExtJs
	/// tree node format.
	/// </summary>
	public class FolderInfoWrapper
	{
	    /// <summary>
	    /// Builds the synthetic root: id -1, localized name, expanded, holding the given children.
	    /// Checked stays null and Root false.
	    /// </summary>
	    public FolderInfoWrapper(IList<FolderInfoWrapper> children)
	    {
	        FolderId = new FolderId(-1);
	        Name = L10n.Drivers.Folders;
	        this.children = children;
            Expanded = true;
	    }

        public FolderInfoWrapper(FolderInfo folder)
            : this (folder, null)
		{
		}

        /// <summary>
        /// Checked takes checkedTree as given, so null leaves a node without checkbox state.
        /// children starts empty, so Expandable is false until BuildTree adds children.
        /// </summary>
        public FolderInfoWrapper(FolderInfo folder, bool? checkedTree)
        {
            FolderId = folder.FolderId;
            Name = folder.Name;
            children = new List<FolderInfoWrapper>();
            Expanded = false;
            Checked = checkedTree;
            ParentFolderId = folder.Parent;
        }

        public FolderId ParentFolderId { get; set; }

        public bool? Checked { get; set; }

        public bool Root { get; set; }

		public FolderId FolderId { get; set; }

		public string Name { get; set; }

        public IList<FolderInfoWrapper> children { get; set; }

        public bool Expanded { get; set; }

		public bool Expandable { get { return children.Count > 0; } }
	}

	public class FolderTreeBuilder
	{
		public static IList<FolderInfoWrapper> BuildTree(IList<FolderInfo> folders, bool? checkedTree, IEnumerable<FolderInfo> checkedFolders = null)
		{
			// Lets each folder find its parent's node in one pass, and later lets checked folders
			// and their ancestors be looked up by id.
			var idToFolderNode = new Dictionary<FolderId, FolderInfoWrapper>();
			IList<FolderInfoWrapper> rootFolders = new List<FolderInfoWrapper>();

			// Single pass, so each parent must come before its children in folders; otherwise the
			// indexer below throws KeyNotFoundException. A duplicate id replaces the earlier node
			// in the map, but the earlier node stays in the tree.
			foreach (var folder in folders)
			{
                var folderNode = new FolderInfoWrapper(folder, checkedTree);
				idToFolderNode[folder.FolderId] = folderNode;

			    var parent = folder.Parent;
                if (parent == null)
				{
                    rootFolders.Add(folderNode);
				}
				else
				{
				    var parentFolderNode = idToFolderNode[parent];
				    if (parentFolderNode != null)
				    {
				        parentFolderNode.children.Add(folderNode);
				    }
				}
			}

            // Each checked folder is marked and its parent chain is walked to the top, expanding
            // each ancestor. For example, with C under B under A and C checked, C gets Checked =
            // true, while B and A get Expanded = true. Each checked id must be among folders, or
            // the lookup throws.
            if (checkedFolders != null)
            {
                foreach (var folder in checkedFolders)
                {
                    var folderNode = idToFolderNode[folder.FolderId];
                    folderNode.Checked = true;

                    var currParentId = folderNode.ParentFolderId;
                    while (currParentId != null)
                    {
                        var parentNode = idToFolderNode[currParentId];
                        parentNode.Expanded = true;
                        currParentId = parentNode.ParentFolderId;
                    }
                }

            }
            // Sorting runs after all linking and checking, so every child list is complete when it
            // is ordered.
            rootFolders = SortFolders(rootFolders);
			return rootFolders;
		}

        /// <summary>
        /// Recursive: child lists are sorted before their own level. Each level is ordered by Name
        /// with the default string comparer, and new lists are returned in place of the old ones.
        /// </summary>
        private static IList<FolderInfoWrapper> SortFolders(IList<FolderInfoWrapper> folders)
        {
            // sort children
            foreach (var folder in folders)
            {
                if (folder.children != null)
                {
                    folder.children = SortFolders(folder.children);
                }
            }

            // sort the list
            return folders.OrderBy(f => f.Name).ToList();
        }
	}
}
