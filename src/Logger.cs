/*
 * Writes one timestamped line to standard error: local time, the sender's full type name, the
 * message, then the exception text if one is given.
 */
using System;

namespace Speeder.Common
{
    /// <summary>
    /// 日志，写到标准错误
    /// </summary>
    public static class Logger
    {
        public static void LogError(object sender, string message, Exception exception = null)
        {
            // A null sender throws here, since GetType is called on it; a null exception prints as
            // empty text.
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}", DateTime.Now, sender.GetType().FullName, message, exception);
        }
    }
}
