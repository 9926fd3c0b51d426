/*
 * Generic extension methods that convert any value through Convert and return zero whenever
 * conversion throws. For example, the double 12.5 gives 12 by rounding to even, but the string
 * "12.5" gives 0 because integer parsing rejects it.
 */
using System;



namespace norsaTia {
    public static class ExtensionMethods {
        public static Int32 ToInt<T> ( this T s ) {
            try {
                return Convert.ToInt32 ( s );
            }
            catch ( Exception ) {
                return 0;
            }
        }
        public static decimal ToDecimal<T> ( this T s ) {
            try {
                return Convert.ToDecimal ( s );
            }
            catch ( Exception ) {
                return 0m;
            }
        }
        /// <summary>
        /// A call with no argument binds to the overload above, because C# prefers a candidate that
        /// needs no default filled in, so this one runs only when Round is passed. For example,
        /// 2.345m.ToDecimal(2) gives 2.34 by rounding to even.
        /// </summary>
        public static decimal ToDecimal<T> ( this T s, int Round = 2 ) {
            try {
                return Math.Round ( Convert.ToDecimal ( s ), Round );
            }
            catch ( Exception ) {
                return 0m;
            }
        }
        public static Double ToDouble<T> ( this T s ) {
            try {
                return Convert.ToDouble ( s );
            }
            catch ( Exception ) {
                return 0;
            }
        }
        /// <summary>
        /// As with ToDecimal, this overload runs only when Round is passed, and a Round outside 0
        /// to 15 makes Math.Round throw, so the result is 0.
        /// </summary>
        public static Double ToDouble<T> ( this T s, int Round = 2 ) {
            try {
                return Math.Round ( Convert.ToDouble ( s ), Round );
            }
            catch ( Exception ) {
                return 0;
            }
        }
    }
}
