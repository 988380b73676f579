/*
 * Writes each message as a line with a timestamp, app domain name, thread id, level and caller
 * file, member and line. The line goes to the console and, when the log directory exists, is
 * appended to a log file. The file is the first one found under 5 MB, trying the base name and
 * then numbered variants. Failures are written to the console and never thrown to the caller.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Threading;

namespace HPSystemEventUtilityServiceUserHelper
{
    public class LogHelper
    {
        public enum LogType
        {
            INFO = 0,
            WARN = 1,
            ERROR = 2
        }

        /// <summary>
        /// The chosen path is cached for the process, so a file that grows past the limit after
        /// being chosen is still used.
        /// </summary>
        private static string _logPath;
        private static string logPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_logPath))
                {
                    return _logPath;
                }

                try
                {
                    _logPath = EdnaHandler.LogPath;
                    int n = 0;
                    // The limit is 5 * 1048576 = 5,242,880 bytes. For example, if the base file
                    // and "_1" are both over the limit and "_2" does not exist, the "_2" name is
                    // used.
                    while (File.Exists(_logPath) && new FileInfo(_logPath).Length > 5 * 1048576L)
                    {
                        n++;
                        _logPath = EdnaHandler.LogPath.Replace(".log", $"_{n}.log");
                    }
                    return _logPath;
                }
                catch
                {
                    // On an exception the base path is returned without being cached, so the next
                    // call searches again.
                    return EdnaHandler.LogPath;
                }
            }
        }

        /// <summary>
        /// The caller parameters are filled in at each call site by the Caller* attributes, so
        /// callers pass only the level and the message.
        /// </summary>
        public static void WriteLog(LogType type, string message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            try
            {
                string txt = "[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ffff") + "]" +
                    $"[{AppDomain.CurrentDomain.FriendlyName}][{Thread.CurrentThread.ManagedThreadId}][{type}][{Path.GetFileName(callerFilePath)}][{callerMemberName}][{callerLineNumber}] " + message;

                Console.WriteLine(txt);

                lock (logPath)
                {
                    if (Directory.Exists(Path.GetDirectoryName(logPath)))
                    {
                        if (!File.Exists(logPath))
                        {
                            using (StreamWriter sw = File.CreateText(logPath))
                            {
                                // A newly created log therefore starts with an empty line.
                                sw.WriteLine(string.Empty);
                            }
                        }

                        // Tries the append up to 10 times, 50 ms apart, and stops after the first
                        // success; if all 10 fail, the line is dropped from the file.
                        for (int i = 0; i < 10; i++)
                        {
                            try
                            {
                                using (StreamWriter sw = File.AppendText(logPath))
                                {
                                    sw.WriteLine(txt);
                                }
                                break;
                            }
                            catch
                            {
                                if (i < 10)
                                {
                                    Thread.Sleep(50);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WriteLog exception: {ex}");
            }
        }
    }
}
