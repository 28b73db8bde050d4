/*
 * Writes timestamped console lines tagged with the calling file and member, which the compiler
 * fills in through caller-info attributes. WriteEx and LogMethodEntry pass their own captured
 * caller values on to WriteLog explicitly, so the tag names their caller rather than the helper
 * itself.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

public class LogTool
{
    public static void WriteLog(string message,
        [CallerMemberName] string method = "",
        [CallerFilePath] string filePath = "")
    {
        // The file name stands in for the class name, e.g. ".../AllModel.cs" gives "AllModel" even
        // for a class such as TradeHistory declared there.
        string className = Path.GetFileNameWithoutExtension(filePath);
        // Local time only, with no date.
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{className}:{method}] {message}");
    }

    public static void WriteEx(Exception? ex,
        [CallerMemberName] string method = "",
        [CallerFilePath] string filePath = "")
    {
        if (ex == null)
            return;
        WriteLog("Exception: " + ex.Message, method, filePath);
        WriteLog("StackTrace: " + ex.StackTrace, method, filePath);
        // Only the first inner exception is logged; deeper nested exceptions are not.
        if (ex.InnerException != null)
        {
            WriteLog("Inner Exception: " + ex.InnerException.Message, method, filePath);
            WriteLog("Inner StackTrace: " + ex.InnerException.StackTrace, method, filePath);
        }
    }

    public static void LogMethodEntry([CallerMemberName] string method = "",
        [CallerFilePath] string filePath = "")
    {
        WriteLog("Method Entry >>", method, filePath);
    }
}
