using System.Collections.Generic;
using System.Linq;

namespace Management.ClientCommon
{
    /// <summary>
    /// An interface for object that parses input
    /// </summary>
    public interface IInputParser
    {
        /// <summary>
        /// Parses the string into an object
        /// </summary>
        /// <param name="input">the string to convert</param>
        /// <returns>an object that resulted from the string</returns>
        object Parse(string input);

        /// <summary>
        /// Returns a list of match options
        /// </summary>
        /// <param name="input">string input to try and match</param>
        /// <returns>list of matching options</returns>
        IList<object> Matches(string input);
    }
}
