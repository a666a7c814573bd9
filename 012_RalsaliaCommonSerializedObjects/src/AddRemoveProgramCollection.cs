/*
 * Copies the given programs into its own list and searches it two ways: by the argument's
 * SameProgram predicate, or by Equals through List.Contains.
 */
using System;
using System.Collections.Generic;
namespace Ralsalia.Common.SerializedObjects {
    public class AddRemoveProgramCollection {
        readonly List<AddRemoveProgram> programs;
        public AddRemoveProgramCollection(IEnumerable<AddRemoveProgram> programs) {
            this.programs = new List<AddRemoveProgram>(programs);
        }
        public IList<AddRemoveProgram> Programs {
            get {
                return this.programs;
            }
        }
        public bool ContainsSame(AddRemoveProgram other) {
            return this.programs.FindIndex(other.SameProgram) != -1;
        }
        public bool ContainsEqual(AddRemoveProgram other) {
            return this.programs.Contains(other);
        }
        public AddRemoveProgram FindSame(AddRemoveProgram other) {
            var index = this.FindSame(other, 0);
            if(index == -1) {
                return null;
            }
            return this.programs[index];
        }
        /// <summary>
        /// Returns the index of the first match at or after index, or -1; the one-argument overload
        /// starts at 0 and turns -1 into null.
        /// </summary>
        public int FindSame(AddRemoveProgram other, int index) {
            return this.programs.FindIndex(index, other.SameProgram);
        }
        /// <summary>
        /// False only when some entry passes SameProgram but none is Equal to other.
        /// </summary>
        public bool ContainsEqualOrDoesNotContainSame(AddRemoveProgram other) {
            return this.ContainsEqual(other) || !this.ContainsSame(other);
        }
    }
}
