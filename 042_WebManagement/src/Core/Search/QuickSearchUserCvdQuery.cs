/*
 * Carries the parameters of a quick search: the query text, a cap on users returned and a cap on
 * Cvds per user.
 */
using System;


namespace Web.Management.Core.Search
{
    [Serializable]
    public class QuickSearchUserCvdQuery
    {
        public string queryStr { get; set; }
        public int maxNumOfUsers { get; set; }
        public int maxNumOfCvdsPerUser { get; set; }

        public QuickSearchUserCvdQuery() 
        {
        }

    }
}
