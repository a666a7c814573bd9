using System;
using System.Collections;
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Web.Management.Models.Rvm
{
    /// <summary>
    /// Wraps each RVM object of a sequence, as it is enumerated, in its REST wrapper (made with the
    /// wrapper's constructor that takes the object).
    /// </summary>
    public class EnumeratorWrapper<TY, TYr> : IEnumerable<TY>
        where TY : BaseRvmWrapper<TYr>
        where TYr : RvmObject
    {
        private readonly IEnumerable<TYr> source;

        public EnumeratorWrapper(IEnumerable<TYr> source)
        {
            this.source = source;
        }

        public IEnumerator<TY> GetEnumerator()
        {
            foreach (var item in source)
            {
                yield return (TY)Activator.CreateInstance(typeof(TY), item);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
