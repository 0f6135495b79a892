/*
 * Writes one line to standard error in the form "Level: message Type: exception message". Either
 * part is left out when null. For example, Error("Download failed", an IOException "Disk full")
 * writes "Error: Download failed IOException: Disk full".
 */
using System;

namespace Calvirel.Hammer.Utils
{
    /// Writes one line to standard error for each warning or error of the component.
    public static class Trace
    {
        public static void Warning(string format, params object[] args)
        {
            // The text goes through string.Format, so literal braces in format must be doubled.
            Write("Warning", string.Format(format, args), null);
        }

        public static void Error(string message, Exception ex)
        {
            Write("Error", message, ex);
        }

        public static void UnexpectedError(Exception ex)
        {
            Write("Unexpected error", null, ex);
        }

        private static void Write(string level, string message, Exception ex)
        {
            string line = level + ":";
            if (message != null)
            {
                line += " " + message;
            }
            if (ex != null)
            {
                line += " " + ex.GetType().Name + ": " + ex.Message;
            }
            Console.Error.WriteLine(line);
        }
    }
}
