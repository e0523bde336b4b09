using System;

namespace Jalrodor.Common.JalrodorLogging {
    public static class JalrodorLogging {
        /// <summary>
        /// Writes the exception with its stack trace to standard error.
        /// </summary>
        public static void WriteStackTrace(Exception ex) {
            Console.Error.WriteLine(ex.ToString());
        }
    }
}
