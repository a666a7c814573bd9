/*
 * Splits each .pst file in a streaming manifest into its attachments and a residue, and returns
 * the original manifest summed with a delta describing them. For each pst, an external report is
 * generated from the file's VSS snapshot path, then parsed into attachments, each a list of byte
 * fragments. Attachments that pass a size check become sibling entries named from their signature.
 * The pst entry keeps only the uncovered bytes, and its signature is computed over those
 * fragments. pathToPstPartInfo maps each new entry path to the fragments that make it up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service {
	public class PstSplitter {

		public const string MiragePstPartIndicator = ".MiragePstPart.";
		/// <summary>
		/// A report offset given without a parenthesized size is taken as a block of 8176 bytes.
		/// </summary>
		private const int FULL_BLOCK_SIZE = 8192 - 16;
		private readonly ILogger logger = LogFactory.GetLogger(typeof(PstSplitter));

		private IStreamingManifest originalManifest;
		private IManifest deltaManifest;
		private Dictionary<string, List<PstPartInfo>> pathToPstPartInfo;

		public static IStreamingManifest SplitPsts(IStreamingManifest streamingManifest, out Dictionary<string, List<PstPartInfo>> pathToPstPartInfo) {
			var splitter = new PstSplitter(streamingManifest);
			IStreamingManifest deltaManifest = splitter.Go();
			pathToPstPartInfo = splitter.pathToPstPartInfo;
			return deltaManifest;
		}

		private PstSplitter(IStreamingManifest streamingManifest) {
			originalManifest = streamingManifest;
			deltaManifest = new Manifest();
		}

		private IStreamingManifest Go() {
			// Paths are matched case-insensitively, so the same pst path in another case shares
			// one entry.
			pathToPstPartInfo = new Dictionary<string, List<PstPartInfo>>(StringComparer.OrdinalIgnoreCase);
			T.Self.VisitManifest(originalManifest, SplitPst);
			var manifestOps = new ManifestOps();
			// The delta's entries are summed into the original manifest to form the returned
			// manifest.
			return manifestOps.SumManifest(originalManifest, deltaManifest);
		}

		private void SplitPst(ManifestNode node) {

			if (node.Type != EntryType.File) {
				return;
			}

			var fileEntry = (FileEntry)node;
			// Only files whose name ends in .pst, in any case, are split.
			if (!fileEntry.Name.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)) {
				return;

			}

			
			IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();
			string tempMapPath = T.Self.GetPathLore().GetPath(SpecialPath.TempPstMapPath);
			CreatePstAttachmentMap(GetVssPath(fileEntry.Path), tempMapPath);

			List<PstPartInfo> attachmentsInfo = DeserializeMap(tempMapPath);

			// Every pst reuses the same temporary map path, so the map is read fully before it is
			// deleted.
			fileSystem.DeleteFile(tempMapPath);

			PopulateDeltaForSplittedPst(fileEntry, attachmentsInfo);

		}

		private string GetVssPath(string path) {
			return T.Self.GetVssSnapshot().TranslatePath(path);
		}

		private List<PstPartInfo> DeserializeMap(string tempMapPath) {
			using (IStreamReader reader = T.Self.CreateStreamReader(tempMapPath, Encoding.ASCII)) {
				return GetAttachmentsInfo(reader.ReadAllLines());
			}
		}

		

		/// <summary>
		/// Each report line holds block fields, then a signature, then the expected size. Empty
		/// lines and lines with fewer than three fields are skipped.
		/// </summary>
		private List<PstPartInfo> GetAttachmentsInfo(IEnumerable<string> lines) {
			var pstAttachmentInfos = new List<PstPartInfo>();
			foreach (var line in lines) {
				if (!string.IsNullOrEmpty(line)) {
					string[] splittedLine = line.Split(',');
					if (IsAttachmentTooSmall(splittedLine)) {
						continue;
					}
					PstPartInfo partInfo = ParseAttachmentInfo(splittedLine);
					ValidateAndAddAttachment(splittedLine, partInfo, pstAttachmentInfos);
				}
			}
			return pstAttachmentInfos;
		}

		private void ValidateAndAddAttachment(string[] splittedLine, PstPartInfo partInfo, List<PstPartInfo> pstAttachmentInfos) {
			int expectedSize = GetExpectedAttachmentSize(splittedLine);

			// An attachment whose summed fragment size differs from the reported size is dropped,
			// so its bytes stay in the pst residue.
			if (expectedSize != partInfo.Size) {
				logger.DebugFormat("Size validation failed for attachment {0} (Size: {1}). Attachment won't be optimized", partInfo.DataSignature, partInfo.Size);
				return;
			}
			pstAttachmentInfos.Add(partInfo);
		}

		private int GetExpectedAttachmentSize(string[] splittedLine) {
			string expectedSizeString = splittedLine[splittedLine.Length - 1];
			return int.Parse(expectedSizeString);
		}

		private PstPartInfo ParseAttachmentInfo(string[] splittedLine) {
			var blocks = GetAttachmentBlocks(splittedLine);
			return new PstPartInfo {
				Size = GetAttachmentSize(blocks),
				FileFragments = blocks,
				DataSignature = GetAttachmentSignature(splittedLine),
			};
		}

		private string GetAttachmentSignature(string[] splittedLine) {
			return splittedLine[splittedLine.Length - 2];
		}

		/// <summary>
		/// Example: "100,8276,16452(50),SIG,16402" has 5 fields. Fields 0 and 1 become full blocks
		/// of 8176 bytes, and field 2 becomes offset 16452 with size 50. The total is 16402, which
		/// matches the last field, so the attachment is kept with signature SIG.
		/// </summary>
		private FileFragment[] GetAttachmentBlocks(string[] splittedLine) {
			int fullBlocksCount = splittedLine.Length - 2;
			List<FileFragment> blocks = FillFullBlocksInfo(fullBlocksCount - 1, splittedLine);
			blocks.Add(FillLastBlockInfo(fullBlocksCount - 1, splittedLine));
			return blocks.ToArray();
		}

		private long GetAttachmentSize(IEnumerable<FileFragment> blocks) {
			long size = 0;
			foreach (var attachmentBlock in blocks) {
				size += attachmentBlock.Size;
			}
			return size;
		}

		private FileFragment FillLastBlockInfo(int partialBlockIndex, string[] splittedLine) {
			var lastBlock = splittedLine[partialBlockIndex].Split(new[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);

			
			// A last block without a parenthesized size is treated as full size.
			if (lastBlock.Length == 1)
				return CreateFullSizeBlock(lastBlock[0]);

			return new FileFragment {
				Offset = long.Parse(lastBlock[0]),
				Size = int.Parse(lastBlock[1])
			};
		}

		private FileFragment CreateFullSizeBlock(string offset) {
			return new FileFragment {
				Offset = long.Parse(offset),
				Size = FULL_BLOCK_SIZE,
			};
		}

		private List<FileFragment> FillFullBlocksInfo(int fullBlocksCount, string[] splittedLine) {
			var blocks = new List<FileFragment>();
			for (int i = 0; i < fullBlocksCount; i++) {
				SafeAddFullSizeBlock(splittedLine, blocks, i);
			}
			return blocks;
		}

		private void SafeAddFullSizeBlock(string[] splittedLine, List<FileFragment> blocks, int blockIndex) {
			try {
				blocks.Add(CreateFullSizeBlock(splittedLine[blockIndex]));
			}
			catch (FormatException) {
				logger.TraceFormat("Non-full attachment block found in the full blocks list. Ignoring block. Future validation may fail for {0}", GetAttachmentSignature(splittedLine));
			}
		}

		private bool IsAttachmentTooSmall(string[] splittedLine) {
			return splittedLine.Length < 3;
		}

		private void CreatePstAttachmentMap(string originalPstFilePath, string tempMapPath) {
			UtilityWrapper.GeneratePstAttachmentsReport(originalPstFilePath, 0, tempMapPath);
		}

		private void PopulateDeltaForSplittedPst(FileEntry originalPstNode, List<PstPartInfo> attachmentsInfo) {
			long totalAttachmentsSize = 0;
			// The pst entry is added to the delta, and its parent directory also holds the
			// attachment entries.
			FileEntry pstFileEntry = ManifestHelper.AddFileToManifest(deltaManifest, originalPstNode.Path);
			var pstDirNode = (EntryContainer)pstFileEntry.Parent;
			foreach (PstPartInfo partInfo in attachmentsInfo) {
				CreateFakeAttachmentFileEntry(originalPstNode, partInfo, pstDirNode);
				totalAttachmentsSize += partInfo.Size;
			}

			HandleResidue(originalPstNode, attachmentsInfo, pstFileEntry, totalAttachmentsSize);
			// Marks the pst's directory and each ancestor below the manifest root as Nop.
			AssignNopOperationUpToRoot(pstDirNode);
		}

		private void AssignNopOperationUpToRoot(ManifestNode manifestNode) {
			while (manifestNode != null && !(manifestNode is Manifest)) {
				manifestNode.Operation = ManifestOperation.Nop;
				manifestNode = manifestNode.Parent;
			}
		}

		private void HandleResidue(FileEntry originalPstNode, List<PstPartInfo> attachmentsInfo, FileEntry pstFileEntry, long totalAttachmentsSize) {
			// Example: a 20000-byte pst with 16402 bytes of attachments leaves a residue of 3598
			// bytes.
			pstFileEntry.Size = originalPstNode.Size - totalAttachmentsSize;

			List<FileFragment> residueBlocks = GetResidueBlocks(attachmentsInfo, originalPstNode.Size);
			pstFileEntry.DataSignature = CalculatePstResidueSignature(pstFileEntry, pstFileEntry.Size, residueBlocks);
			pstFileEntry.MetaSignature = originalPstNode.MetaSignature;

			// The residue path maps to a single part made of the residue fragments, with the
			// residue's own signature.
			pathToPstPartInfo[pstFileEntry.Path] = new List<PstPartInfo> {
				new PstPartInfo() {
					DataSignature = pstFileEntry.DataSignature.ToNormalizedString(),
					FileFragments = residueBlocks.ToArray(),
					Size = pstFileEntry.Size
				}
			};
		}

		private Signature CalculatePstResidueSignature(FileEntry pstEntry, long residueSize, List<FileFragment> residueBlocks) {
			string pstFilePath = GetVssPath(pstEntry.Path);

			using (IFileStream rawStream = T.Self.GetNativeFileOpener().OpenFileRead(pstFilePath)) {
				using (var residueStream = new FileFragmentsStream(rawStream, residueBlocks.ToArray(), residueSize)) {
					return T.Self.CalculateSignature(residueStream, residueStream.Length);
				}
			}
		}

		/// <summary>
		/// Emits the gap before each fragment in offset order, then the tail. Fragments (100,8176),
		/// (8276,8176), (16452,50) in a 20000-byte pst give (0,100), (8276,0), (16452,0) and
		/// (16502,3498). Zero-size gaps are kept.
		/// </summary>
		private List<FileFragment> GetResidueBlocks(List<PstPartInfo> attachmentsInfo, long fullPstSize) {
			List<FileFragment> allBlocks = SortAllBlocks(attachmentsInfo);
			var residueBlocks = new List<FileFragment>();
			long lastBlockEndOffset = 0;
			foreach (FileFragment attachmentBlock in allBlocks) {
				long residueBlockSize = attachmentBlock.Offset - lastBlockEndOffset;
				var residueBlock = new FileFragment() { Offset = lastBlockEndOffset, Size = residueBlockSize };
				residueBlocks.Add(residueBlock);
				lastBlockEndOffset = attachmentBlock.Offset + attachmentBlock.Size;
			}

			long lastResidueBlockSize = fullPstSize - lastBlockEndOffset;
			residueBlocks.Add(new FileFragment() {Offset = lastBlockEndOffset, Size = lastResidueBlockSize});
			return residueBlocks;
		}

		private static List<FileFragment> SortAllBlocks(List<PstPartInfo> attachmentsInfo) {
			var allBlocks = new List<FileFragment>();
			foreach (PstPartInfo attachmentInfo in attachmentsInfo) {
				allBlocks.AddRange(attachmentInfo.FileFragments);
			}

			allBlocks.Sort((block1, block2) => block1.Offset.CompareTo(block2.Offset));
			return allBlocks;
		}

		private void CreateFakeAttachmentFileEntry(FileEntry originalPstNode, PstPartInfo partInfo, EntryContainer pstDirNode) {
			// Example: mail.pst with signature SIG becomes "mail.pst.MiragePstPart.SIG".
			string attachmentName = string.Format("{0}{1}{2}", originalPstNode.Name, MiragePstPartIndicator, partInfo.DataSignature);
			var existingEntry = pstDirNode.GetEntry(attachmentName);
			// Attachments with the same signature share one entry; each extra occurrence only adds
			// its fragments to that entry's list.
			if (existingEntry != null) {
				pathToPstPartInfo[existingEntry.Path].Add(partInfo);
				return;
			}
			FileEntry fileEntry = pstDirNode.AddFileEntry(attachmentName);
			fileEntry.Size = partInfo.Size;
			fileEntry.DataSignature = new Signature(partInfo.DataSignature);
			fileEntry.MetaSignature = originalPstNode.MetaSignature;
			if (!pathToPstPartInfo.ContainsKey(fileEntry.Path)) {
				pathToPstPartInfo[fileEntry.Path] = new List<PstPartInfo>();
			}
			pathToPstPartInfo[fileEntry.Path].Add(partInfo);
		}

	}
}
