/*
 * Writes each message as one console line stamped with local time to the millisecond and a level
 * tag; Error appends the exception's ToString after a space.
 */
using System;

namespace Logger
{
    /// <summary>
    /// 控制台日志：每次调用写一行，带时间和级别
    /// </summary>
    public static class Log
    {
        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message + " " + exception);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
