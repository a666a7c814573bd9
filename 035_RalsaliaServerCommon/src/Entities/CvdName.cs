namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A CVD name kept once in its own table ("id", "name"), so transactions refer to it by id.
    /// </summary>
    public class CvdName
    {
        private long id;
        private string name;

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
    }
}
