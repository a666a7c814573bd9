using System;

namespace Ralsalia.Common
{
    /*************************************************************************

     DESCRIPTION:
         
         Byte to string tool

     REMARKS: 
     
   *************************************************************************/

    public static class ByteUtil
        {
            private const string PER_SECOND = "/s";
            private const string SCALE_KB = " kB";
            private const string SCALE_MB = " MB";
            private const string SCALE_GB = " GB";
            private const string NO_RATE = "";

            /// USE ON YOUR OWN RISK!!!
            /// <summary>
            /// The assumption is that the byte number is at least the same value as quantitize, so
            /// it calculates the number such as if we give 99 out 100, it will return 995 [that is 999.5/1024]
            /// This should be used for accumulating, while normal byte calculation might be used for greedy situations
            /// For example: we can read 1kb in chunk of 1024, this will give accumulative distribution, but if we'll
            /// read 4KB only after 1 second, a normal calculation should be enough.
            /// </summary>
            /// <param name="size">file size</param>
            /// <param name="scale">number of bytes in MB or KB</param>
            /// <returns></returns>
            public static double GetSizeDelta(long size, long scale)
            {
                // Zero size gets no rounding, so the display stays "0".
                if (size == 0) { return 0; }
                if (size < scale)
                {
                    // A value below one unit gets 0.005 of a unit, which rounds up at the second
                    // decimal after truncation.
                    return 0.005;
                }
                // A value of one unit or more gets half a unit, so the later long cast rounds to
                // the nearest whole number.
                return 0.5;
            }

            public static string GetDisplayBytesString(long bytes, ConvertType convertType)
            {
                if (bytes == 0) return "0";
                // MB uses 2^20 and any other type uses 2^30.
                long scale = convertType.Equals(ConvertType.MB) ? 1024 * 1024 : 1024 * 1024 * 1024;
                double dDelta = GetSizeDelta(bytes, scale);
                double dbytes = (bytes + dDelta * scale) / scale;
                // Once the rounded value reaches one unit, a whole number is shown. For example,
                // 1.6 GB displays as "2".
                if (bytes + dDelta * scale >= scale)
                {
                    return ((long)(dbytes)).ToString(); //we've got a rounding number here and we don't want a precision number
                }
                // Truncation keeps two decimals. For example, 0.5 GB is 0.505 after the delta and
                // shows as "0.50".
                dbytes = ((long)(dbytes * 100)) / 100.0;//this will leave us with 2 digit of persision
                return ((dbytes < 0.01) ? "0" : string.Format("{0:0.00}", dbytes));
            }

            public static string GetDisplayBytes(long bytes, ConvertType convertType)
            {
                string suffix = convertType.Equals(ConvertType.MB) ? SCALE_MB : SCALE_GB;
                return GetDisplayBytesString(bytes, convertType) + suffix;
            }
            
            public static string GetDisplayRateString(long bytes)
            {
                string[] suffix = { SCALE_KB, SCALE_MB };
                // Rounds to the nearest kB. For example, 511 bytes gives 0, so no rate is shown,
                // and 512 bytes gives "1 kB/s".
                bytes = (bytes + 512) / 1024;
                if (bytes == 0) return NO_RATE;
                if (bytes < 1024)
                {
                    return string.Format("{0}{1}", bytes, suffix[0] + PER_SECOND);
                }
                else
                {
                    // At 1024 kB and above the rate is shown in MB with one decimal. For example,
                    // 1536 kB gives "1.5 MB/s".
                    return string.Format("{0}{1}", "" + (bytes / 1024.0).ToString("##0.0"), suffix[1] + PER_SECOND);
                }
            }


            /// <summary>
            /// abstraction of byte conversion
            /// this will convert the value to up to GB if possible
            /// </summary>
            /// <param name="bytes">Bytes to convert</param>
            /// <returns>Highest type that is valid</returns>
            public static string GetDisplayBytesString(long bytes)
            {
                long divider;
                string SCALE;
                
                // Strictly greater, so exactly 1 GiB falls to the MB branch and shows as "1024
                // MB".
                if (bytes > 1024 * 1024 * 1024)
                {
                    divider = 1024 * 1024 * 1024;
                    SCALE = SCALE_GB;
                    
                    double remainder = (double)bytes / divider;
                    // Whole GB values print without a decimal, for example "2 GB". Others print
                    // one decimal, for example "1.5 GB".
                    return string.Format("{0}{1}", remainder % 1 != 0 ? string.Format("{0:0.0}", remainder) : ((long)remainder).ToString(), SCALE);
                }
                else if (bytes > 1024 * 1024)
                {
                    divider = 1024 * 1024;
                    SCALE = SCALE_MB;
                }
                else
                {
                    divider = 1024;
                    SCALE = SCALE_KB;
                }
                // Integer division truncates. Anything under 1024 bytes shows "0 kB".
                return string.Format("{0}{1}", bytes / divider, SCALE);
            }
        }

}
