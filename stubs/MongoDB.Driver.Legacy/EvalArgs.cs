// Stand-in for the legacy MongoDB driver's EvalArgs: the JavaScript that MongoDatabase.Eval runs.
namespace MongoDB.Driver
{
    public class EvalArgs
    {
        public string Code { get; set; }

        /// <summary>
        /// Whether the server holds its global lock while the code runs (it does by default).
        /// </summary>
        public bool Lock { get; set; } = true;
    }
}
