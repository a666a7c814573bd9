/*
 * Groups program list items under the AddRemoveProgram they belong to, alongside a user, creation
 * date and description that are fixed when the object is built. Add finds or creates the set for a
 * program, then adds the item to it.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    public class ProgramListCensus: IProgramListCensus
    {
        public string User { get; private set; }
        public DateTime CreationDate { get; private set; }
        public string CvdDescription { get; private set; }
        /// <summary>
        /// Keys are kept in order by the default comparer of AddRemoveProgram.
        /// </summary>
        private readonly SortedDictionary<AddRemoveProgram, HashSet<IProgramListItem>> programs = 
            new SortedDictionary<AddRemoveProgram, HashSet<IProgramListItem>>();

        public ProgramListCensus(string user, DateTime creationDate, string cvdDescription)
        {
            User = user;
            CreationDate = creationDate;
            CvdDescription = cvdDescription;
        }

        /// <summary>
        /// Returns the live dictionary itself, so changes made through it show up in this census.
        /// </summary>
        public IDictionary<AddRemoveProgram, HashSet<IProgramListItem>> Programs
        {
            get { return programs; }
        }

        public void Add(AddRemoveProgram program, IProgramListItem item)
        {
            // Adding the same item twice under one program leaves a single entry, because the
            // HashSet ignores items it already holds.
            GetProgramListItems(program).Add(item);
        }

        private HashSet<IProgramListItem> GetProgramListItems(AddRemoveProgram program)
        {
            // The first Add for a program creates its empty set here. Later calls reuse that set.
            if (!programs.ContainsKey(program))
            {
                programs[program] = new HashSet<IProgramListItem>();
            }

            return programs[program];
        }
    }
}
