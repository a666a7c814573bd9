/*
 * Bundles an operation delegate with its dev-only flag, required and optional parameter names, and
 * description, all set once by a constructor; the shorter constructor chains to the longer one
 * with OptionalParams left null.
 */
namespace Ralsalia.Server.Admin
{
    /// <summary>
    /// contains all info needed for running the operation(method)
    /// </summary>
    class OperationInfo
    {
        public OperationInfo(Operation op, bool devOnly, string[] paramNames, string description)
            : this(op, devOnly, paramNames, null, description)
        {
        }

        public OperationInfo(Operation op, bool devOnly, string[] paramNames, string[] optionalParams, string description)
        {
            OptionalParams = optionalParams;
            Op = op;
            DevOnly = devOnly;
            ParamNames = paramNames;
            Description = description;
        }

        public string Description { get; private set; }

        public int MinParamCount
        {
            // Counts only the required names, so optional ones never raise the minimum; a null
            // ParamNames array throws here.
            get { return ParamNames.Length; }
        }

        public Operation Op { get; private set; }

        public bool DevOnly { get; private set; }

        public string[] ParamNames { get; private set; }
        public string[] OptionalParams { get; private set; }
    }
}
