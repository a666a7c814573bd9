/*
 * Supplies no-op methods for zero to four arguments of any type, for use wherever a delegate that
 * ignores its inputs is needed.
 */
namespace Ralsalia.Common.Actions
{
    public static class ActionUtils
    {
        public static void DoNothing() { }

        public static void DoNothing<T>(T t) { }

        public static void DoNothing<T1, T2>(T1 t1, T2 t2) { }

        public static void DoNothing<T1, T2, T3>(T1 t1, T2 t2, T3 t3) { }

        public static void DoNothing<T1, T2, T3, T4>(T1 t1, T2 t2, T3 t3, T4 t4) {}
    }
}
