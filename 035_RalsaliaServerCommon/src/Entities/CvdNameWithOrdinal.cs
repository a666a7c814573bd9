namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// The CVD name a transaction refers to, with the name's ordinal (its rank in name order), by
    /// which transactions are sorted and filtered on the CVD name ("cvdName.ordinal").
    /// </summary>
    public class CvdNameWithOrdinal
    {
        private long id;
        private string name;
        private long ordinal;

        public virtual long Id
        {
            get { return id; }
            set { id = value; }
        }

        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual long Ordinal
        {
            get { return ordinal; }
            set { ordinal = value; }
        }
    }
}
