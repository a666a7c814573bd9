/*
 * During an image commit, finds Add/Remove Programs entries in the merged software hive to remove,
 * and removes them. Go runs three steps in a fixed order, each filling fields the next one reads.
 * First it mines entries from the merged and original software hives. Next it superimposes the
 * entries captured for the changeset image and its layers into an expected list. Last it removes
 * the programs that T.Self.FindSameButNotEqualPrograms reports when comparing expected with
 * actual, except those the original hive lists among products sharing an upgrade code.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class AddRemoveProgramOnPrecommit
    {
        private CommitParameters commitParameters;
        private AddRemoveProgram[] registryAddRemovePrograms;
		private AddRemoveProgram[] cvdAddRemovePrograms;
		private AddRemoveProgram[] expectedAddRemovePrograms;
        /// <summary>
        /// Entries mined per image by AddRemoveProgramShim. Every identifier looked up in
        /// CalculateTargetAddRemoveProgram must be present, or the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<ImageIdentifier, AddRemoveProgram[]> addRemovePrograms;

		public AddRemoveProgramOnPrecommit(CommitParameters commitParameters, Dictionary<ImageIdentifier, AddRemoveProgram[]> addRemovePrograms)
        {
            this.commitParameters = commitParameters;
            this.addRemovePrograms = addRemovePrograms;
        }

        public void Go()
        {
            CollectAddRemoveProgramFromRegistry();
			CalculateTargetAddRemoveProgram();
			CleanUneededEntries();
        }

		private void CollectAddRemoveProgramFromRegistry()
		{
            registryAddRemovePrograms = T.Self.MineAddRemoveProgram(commitParameters.LoadedMergedSoftwareHive);
            cvdAddRemovePrograms = T.Self.MineAddRemoveProgram(commitParameters.LoadedOrigSoftwareHive);
		}

		private void CalculateTargetAddRemoveProgram()
		{
			IBaseImageIngredients ingredients = commitParameters.ManifestCatalog.ImageIngredients;

			// The changeset image, when present, comes first and its layers follow. That is the
			// order handed to SuperimposeAddRemovePrograms.
			List<IEnumerable<AddRemoveProgram>> revProgramsList = new List<IEnumerable<AddRemoveProgram>>();
			if (ingredients.ChangeSetImage != null)
			{
				revProgramsList.Add(addRemovePrograms[ingredients.ChangeSetImage.Identifier]);
			}
            foreach (IImageIngredients conflictImage in ingredients.ChangeSetLayers)
            {
                revProgramsList.Add(addRemovePrograms[conflictImage.Identifier]);
            }

			expectedAddRemovePrograms = T.Self.SuperimposeAddRemovePrograms(revProgramsList);
		}

		private void CleanUneededEntries()
		{
			IEnumerable<AddRemoveProgram> sameButNotEqualPrograms = T.Self.FindSameButNotEqualPrograms(expectedAddRemovePrograms, registryAddRemovePrograms);
	        IEnumerable<AddRemoveProgram> productsWithSameUpgradeCode = T.Self.ProductWithSameUpgradeCode(cvdAddRemovePrograms);

		    // The set relies on AddRemoveProgram's own equality. ExceptWith drops every program
		    // found among the original hive's products with a shared upgrade code, so those
		    // entries are left in place.
		    HashSet<AddRemoveProgram> toClean = new HashSet<AddRemoveProgram>(sameButNotEqualPrograms);
            toClean.ExceptWith(productsWithSameUpgradeCode);
            // The four lists are logged as objects under AddRemoveProgramShim's type name before
            // anything is removed.
            LogProgramLists(toClean, productsWithSameUpgradeCode);

			foreach (AddRemoveProgram program in toClean)
		    {
		        RemoveProgram(program);
		    }
		}

		private void LogProgramLists(HashSet<AddRemoveProgram> toClean, IEnumerable<AddRemoveProgram> alreadyDuplicated)
		{
			Log(expectedAddRemovePrograms, "Programs_Merged_");
			Log(registryAddRemovePrograms, "Programs_Actual_");
			Log(toClean, "Programs_ToClean_");
			Log(alreadyDuplicated, "Programs_AlreadyDuplicated_");
		}

		private void Log(IEnumerable<AddRemoveProgram> programs, string prefix)
		{
		    T.Self.LogObject(typeof(AddRemoveProgramShim).Name, programs, prefix);
		}

        /// <summary>
        /// Removal targets the merged software hive, the one being committed.
        /// </summary>
        private void RemoveProgram(AddRemoveProgram program)
        {
            T.Self.RemoveProgram(commitParameters.LoadedMergedSoftwareHive, program);
        }
    }
}
