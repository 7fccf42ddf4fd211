// Stand-in for PSDrCLib's logger (Hp.PrintScanDoctor.Shared.Utils.LoggerUtil): each call writes one
// line to standard output with the calling method's name.
using System;
using System.Runtime.CompilerServices;

namespace Hp.PrintScanDoctor.Shared.Utils
{
    public static class LoggerUtil
    {
        private static string Write(string method, string text)
        {
            string line = string.Format("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, method, text);
            Console.WriteLine(line);
            return line;
        }

        public static string LogEntry([CallerMemberName] string method = "") => Write(method, "Entry");

        public static string LogExit(string message = "", [CallerMemberName] string method = "") => Write(method, "Exit " + message);

        public static string LogEntryWithContext(char marker = ' ', [CallerMemberName] string method = "") => Write(method, marker + "Entry");

        public static string LogExitWithContext(char marker = ' ', [CallerMemberName] string method = "") => Write(method, marker + "Exit");

        public static string LogInfo(string message, [CallerMemberName] string method = "") => Write(method, message);

        public static string LogInfoWithContext(string message, [CallerMemberName] string method = "") => Write(method, message);

        public static string LogInfoWithContext2(string message, [CallerMemberName] string method = "") => Write(method, message);

        public static string LogInfoWithContext3(string message, string value, [CallerMemberName] string method = "") => Write(method, message + " " + value);

        public static string LogException(Exception ex, string message = "", [CallerMemberName] string method = "") => Write(method, "Exception: " + message + " " + ex);
    }
}
