/*
 * Gives one shared TClass per closed generic type: value types get their default value and
 * reference types get one new instance.
 */
namespace Ralsalia.Common
{
    public class Singletone<TClass> where TClass : new()
    {
        private static readonly TClass instance = default(TClass) != null ? default(TClass) : new TClass();

        public static TClass CreateInstance()
        {
            return instance;
        }
    }
}
