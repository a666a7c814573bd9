/*
 * Orders SubTransaction objects ascending by start time, or by end time when built with true;
 * items of any other type become null through the as casts.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Analysis {
  class SubTransactionComparer<T> : IComparer<T> {
    private bool isSortByEndTime;
    public SubTransactionComparer(bool isSortByEndTime) {
      this.isSortByEndTime = isSortByEndTime;
    }
    public int Compare(T x, T y) {
      SubTransaction str1 = x as SubTransaction;
      SubTransaction str2 = y as SubTransaction;
      if (!isSortByEndTime) {
        return str1.StartTime.CompareTo(str2.StartTime);
      }
      else {
        return str1.EndTime.CompareTo(str2.EndTime);
      }
    }
  }
}
