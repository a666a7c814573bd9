/*
 * Exception that carries an average and a standard deviation, both set by its constructor.
 */
using System;

namespace Ralsalia.Server.Tools.Reports
{
    public class EnoughCvdsException : Exception
    {
        public long Average {get;set;}
        public double StandardDeviation {get;set;}

        public EnoughCvdsException(long average, double standardDeviation)
        {
            Average = average;
            StandardDeviation = standardDeviation;
        }
    }
}
