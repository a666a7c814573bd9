/*
 * Lists the tracked event names and maps each one to Continuel or Momentary in a public static
 * dictionary. StatTracker reads the type through the indexer, so a Name added without an entry
 * here throws KeyNotFoundException once it is recorded.
 */
namespace Ralsalia.Common.Stat
{

    public static class StatEvent
    {
        public enum Name
        {
            Test,
            Test2,
            Test3,
            ProcessorTime,
        }

        public enum Type
        {
            Continuel,
            Momentary
        }
        public static System.Collections.Generic.Dictionary<Name, Type> eventToTypeDictionary = new System.Collections.Generic.Dictionary<Name, Type>
            {
                { Name.Test,    Type.Continuel },
                { Name.Test2,   Type.Continuel },
                { Name.Test3,   Type.Momentary },
                { Name.ProcessorTime,   Type.Momentary }

            };
    }
}
