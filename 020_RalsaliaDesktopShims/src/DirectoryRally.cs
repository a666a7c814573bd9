using System;
using System.Collections.Generic;
using System.Linq;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
public class DirectoryRally
{
	private static ILogger logger = LogFactory.GetLogger(typeof(DirectoryRally));

	private IPathTranslator futurePathTranslator;
	private IHardLinkBouncer bouncer;
	private DirectoryEntry packageDirEntry;
	private string rallyDirPrefix;
	private IPathLore pathLore = T.Self.GetPathLore();
	private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
	private bool alwaysRally;

	public static string RallyCompleteDirectory(string rallyDirPrefix, string path, IManifest manifest, IPathTranslator futurePathTranslator, IHardLinkBouncer bouncer, bool alwaysRally)
	{
		DirectoryRally directoryRally = new DirectoryRally(rallyDirPrefix, path, manifest, futurePathTranslator, bouncer, alwaysRally);
		return directoryRally.Go();
	}

	public static void RallyFile(string rallyDir, string sourcePath, IPathTranslator pathTranslator, IHardLinkBouncer hardLinkBouncer)
	{
		string translatedPath;
		if (hardLinkBouncer.IsHardLinkSlave(sourcePath))
		{
			translatedPath = pathTranslator.TranslatePath(hardLinkBouncer.GetHardLinkGroupMaster(sourcePath));
		}
		else
		{
			translatedPath = pathTranslator.TranslatePath(sourcePath);
		}

		string rallyFilePath = PathUtils.FullPath(rallyDir, PathUtils.FileName(sourcePath));

		T.Self.GetWin32FileSystem().CopyFileContent(translatedPath, rallyFilePath, overwrite: true);
	}

	public DirectoryRally(string rallyDirPrefix, string path, IManifest manifest, IPathTranslator futurePathTranslator, 
		IHardLinkBouncer bouncer, bool alwaysRally)
	{
		this.rallyDirPrefix = rallyDirPrefix;
		this.futurePathTranslator = futurePathTranslator;
		this.bouncer = bouncer;
		this.alwaysRally = alwaysRally;
		// The cast throws if the manifest node at the path is not a directory.
		this.packageDirEntry = (DirectoryEntry)manifest.GetNode(path);
	}

	public string Go()
	{
		// An empty directory is never copied; its translated path is returned as it is.
		if (EmptyDirectory(packageDirEntry))
		{
			logger.DebugFormat("{0} is empty.", packageDirEntry.Path);
			return futurePathTranslator.TranslatePath(packageDirEntry.Path);
		}

		// The location is inferred from one child; a child that is itself a directory still yields
		// its parent path.
		string expectedTranslatedPackageDir = TranslatedPackageDirWhereItIsMostLikelyComplete();
		// alwaysRally skips the completeness check and forces a fresh copy.
		if ((!alwaysRally) && DirectoryAlreadyComplete(expectedTranslatedPackageDir, packageDirEntry))
		{
			return expectedTranslatedPackageDir;
		}

		// The layout is DataDir\rallyDirPrefix\package directory name.
		string rallyDir = PathUtils.FullPath(new string[] { pathLore.GetPath(SpecialPath.DataDir), rallyDirPrefix, packageDirEntry.Name });
		Copy(rallyDir, packageDirEntry);

		logger.DebugFormat("Rallied dir for package {0} is {1}.", packageDirEntry.Path, rallyDir);
		return rallyDir;
	}

	string TranslatedPackageDirWhereItIsMostLikelyComplete()
	{
		// Use an axiom of choice to take an arbitary file just for getting it's path.
		ManifestNode arbirtaryFileNode = AxiomOfChoice(this.packageDirEntry.Entries);
		string translatedFile = futurePathTranslator.TranslatePath(arbirtaryFileNode.Path);

		return PathUtils.DirName(translatedFile);
	}

	private bool EmptyDirectory(DirectoryEntry dirEntry)
	{
		return dirEntry.Entries.Count == 0;
	}

	/// <summary>
	/// Recurses into subdirectories and checks only that names exist, never file contents or sizes.
	/// </summary>
	private bool DirectoryAlreadyComplete(string expectedDir, DirectoryEntry dirEntry)
	{
		if (!win32FileSystem.DirectoryExists(expectedDir))
		{
			logger.DebugFormat("DirectoryAlreadyComplete returned false for {0} as {1} does not exist", dirEntry.Path, expectedDir);
			return false;
		}

		if (EmptyDirectory(dirEntry))
		{
			logger.DebugFormat("DirectoryAlreadyComplete returned true for the empty dir {0} at {1}", dirEntry.Path, expectedDir);
			return true;
		}

		foreach (var child in dirEntry.Entries)
		{
			if ((child.Type == EntryType.File &&
				 FileExists(expectedDir, (FileEntry)child))
				||
				(child.Type == EntryType.Directory &&
				 DirectoryExists(expectedDir, (DirectoryEntry)child)))
			{
				continue;
			}

			logger.DebugFormat("DirectoryAlreadyComplete returned false for {0} at {1}", dirEntry.Path, expectedDir);
			return false;
		}

		logger.DebugFormat("DirectoryAlreadyComplete returned true for {0} at {1}", dirEntry.Path, expectedDir);
		return true;
	}

	private bool DirectoryExists(string expectedDir, DirectoryEntry node)
	{
		string currentNodeDir = PathUtils.FullPath(expectedDir, node.Name);
		return DirectoryAlreadyComplete(currentNodeDir, node);
	}

	private bool FileExists(string expectedDir, FileEntry node)
	{
		string currentNodeFile = PathUtils.FullPath(expectedDir, node.Name);
		return win32FileSystem.FileExists(currentNodeFile);
	}

	private void CreateDirectory(string currentDir)
	{
		// Anything already in the target directory is deleted first, so no stale files from an
		// earlier rally remain.
		T.Self.RecursiveDirectoryDelete(currentDir);
		win32FileSystem.CreateDirectory(currentDir);
	}

	private void Copy(string currentDir, DirectoryEntry dir)
	{
		logger.DebugFormat("Copy {0}", currentDir);
		CreateDirectory(currentDir);

		foreach (ManifestNode currentNode in dir.Entries)
		{
			CopyNode(currentDir, currentNode);
		}
	}

	private void CopyNode(string currentDir, ManifestNode node)
	{
		if (node.Type == EntryType.Directory)
		{
			string currentNodeDir = PathUtils.FullPath(currentDir, node.Name);
			Copy(currentNodeDir, (DirectoryEntry)node);
		}
		else
		{
			CopyFile(currentDir, (FileEntry)node);
		}
	}

	private void CopyFile(string currentDir, FileEntry fileEntry)
	{
		string translatedPath = fileEntry.Path;
		// Hard-link slaves are read from their group master, since only the master path can be
		// translated.
		if (bouncer.IsHardLinkSlave(translatedPath))
		{
			translatedPath = bouncer.GetHardLinkGroupMaster(translatedPath);
			logger.DebugFormat("{0} is a hardlink slave. It's master is at {1}.", fileEntry.Path, translatedPath);
		}

		string expectedPath = futurePathTranslator.TranslatePath(translatedPath);
		string destinationFile = PathUtils.FullPath(currentDir, fileEntry.Name);
		logger.TraceFormat("CopyFileContent from {0} to {1}", expectedPath, destinationFile);

		win32FileSystem.CopyFileContent(expectedPath, destinationFile, overwrite: true);
	}

	public ManifestNode AxiomOfChoice(IEnumerable<ManifestNode> nodes)
	{
		foreach (ManifestNode node in nodes)
		{
			return node;
		}

		// Returns null for an empty sequence; Go guards against this by checking for an empty
		// directory first.
		return null;
	}
}
}
