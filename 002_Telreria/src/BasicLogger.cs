/*
 * Writes timestamped lines to a named log file under a log folder and optionally to the console,
 * and rotates, compresses and deletes old files by size and age. The level threshold, retention
 * settings, rotation counter and lock are static, so every instance shares them. Each constructor
 * also overwrites the shared level. A Log call first hands the message to LogWatcher, then filters
 * by level, then, under the shared lock, may check rotation before writing. Rotation renames the
 * active file with a timestamp; CompressOlderLogs and DeleteOlderLogs later gzip and remove those
 * renamed files by age, and nothing in this class calls them.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Reflection;


namespace Telreria
{
    public class BasicLogger
    {
        public static LogLevels DefaultLogLevel = LogLevels.Info;

        private String LogRoot;
        public static int DaysToKeepLogsCompressed = 180;
        /// <summary>
        /// This one value sets both the creation age at which the active file is rotated and the
        /// last-write age at which rotated files are compressed.
        /// </summary>
        public static int DaysToKeepLogsUncompressed = 7;

        /// <summary>
        /// Size in bytes, about 100 MB, above which the active file is rotated.
        /// </summary>
        public static int MaxLogFileSize = 100000000;

        /// <summary>
        /// When false, Log never checks for rotation, so the active file only rotates through
        /// explicit calls.
        /// </summary>
        public static bool InlineLogRotation = true;

        static int RotationCheckMax = 1000; // ~ 100 kb per 1000 logs
        /// <summary>
        /// Shared by all instances. RotateLogs resets it to 0 and IsLogCheckDue increments it until
        /// it exceeds 1000, so the 1002nd counted call is the first one due.
        /// </summary>
        static int RotationCheckCount = RotationCheckMax;

        public static readonly string ProgramFilesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Telreria Software");
        public static string LogRootDefault = Path.Combine(ProgramFilesRoot, "Logs");

        /// <summary>
        /// Static, so each new logger's constructor changes the threshold for all loggers.
        /// </summary>
        public static LogLevels CurrentLogLevel = LogLevels.Info;

        /// <summary>
        /// Receives every message before level filtering, and Log swallows any exception it throws.
        /// </summary>
        public Action<string, LogLevels> LogWatcher;

        public bool LogToConsole = false;
        public bool LogToFile = true;
        public enum LogLevels
        {
            Unspecified = 0,
            Verbose = 1,
            Trace = 2,
            Debug = 3,
            Info = 4,
            Warning = 5,
            Error = 6,
            Fatal = 7
        }
        private readonly string LogModule;
        private readonly string LogFilePrefix;
        private readonly string LogFilePathPrefix;
        private readonly string LogFilePath;

        /// <summary>
        /// One static lock serializes writes, rotation checks and reads across all instances, even
        /// when they use different files.
        /// </summary>
        static object log_lock = new();


        /// <summary>
        /// Affects only loggers constructed afterwards, because the constructor copies
        /// LogRootDefault. If no folder can be found, the root becomes the relative path "Logs".
        /// </summary>
        static public void SetLogRootEXEPath()
        {

            string? assembly_folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (assembly_folder is null)
                assembly_folder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? "";

            LogRootDefault = Path.Combine(assembly_folder, "Logs");

        }
        public string GetLogFilePath()
        {
            return LogFilePath;
        }

        public static BasicLogger.LogLevels LogLevelFromString(string value)
        {
            // Matching ignores case, and any text not listed returns Unspecified, which Log treats
            // as Info.
            switch (value.ToLower())
            {
                case "trace": return BasicLogger.LogLevels.Trace;
                case "debug": return BasicLogger.LogLevels.Debug;
                case "info": return BasicLogger.LogLevels.Info;
                case "warning": return BasicLogger.LogLevels.Warning;
                case "error": return BasicLogger.LogLevels.Error;
                case "fatal": return BasicLogger.LogLevels.Fatal;
                default: return BasicLogger.LogLevels.Unspecified;
            }
        }
        public void LogWatcherDefault(string message, LogLevels logLevel)
        {

        }


        /// <summary>
        /// The console flag defaults to true here even though the field initializer is false.
        /// Building a logger immediately creates the folder and may rotate an existing file.
        /// </summary>
        public BasicLogger(string logName = "TelreriaApplication", string logModule = "", LogLevels logLevel = LogLevels.Info,
         string logRoot = "", bool logToConsole = true, bool logToFile = true)
        {
            CurrentLogLevel = logLevel;   // Statics are global
            LogModule = logModule;
            LogFilePrefix = logName;  // file prefix for log file
            LogToConsole = logToConsole;
            LogToFile = logToFile;

            // A blank logRoot falls back to LogRootDefault as it stands at construction time.
            LogRoot = string.IsNullOrWhiteSpace(logRoot) ? LogRootDefault : logRoot;


            LogFilePathPrefix = Path.Combine(LogRoot, LogFilePrefix);
            LogFilePath = LogFilePathPrefix + ".log";

            LogWatcher = LogWatcherDefault;
            // Also resets the shared rotation counter, so constructing a logger postpones the next
            // inline check for every instance.
            RotateLogs();

        }
        public void DeleteLogFile()
        {

            if (!LogToFile)
                return;
            if (File.Exists(LogFilePath))
                File.Delete(LogFilePath);
        }

        private void CheckCreateLoggingDirectory()
        {
            if (!LogToFile)
                return;
            if (!Directory.Exists(LogRoot))
            {
                Directory.CreateDirectory(LogRoot);
            }
        }
        /// <summary>
        /// The output goes to newPath or path plus ".gz", so "App.stamp.log" becomes
        /// "App.stamp.log.gz"; the source is deleted only after all streams are closed.
        /// </summary>
        private void GZipFile(string path, string newPath = "", bool deleteOriginal = true)
        {
            if (string.IsNullOrWhiteSpace(newPath))
                newPath = path;

            FileStream sourceFile = File.OpenRead(path);
            FileStream destFile = File.OpenWrite(newPath + ".gz");

            GZipStream gZipStream = new GZipStream(destFile, CompressionMode.Compress);

            sourceFile.CopyTo(gZipStream);
            gZipStream.Close();
            destFile.Close();
            sourceFile.Close();
            if (deleteOriginal)
                File.Delete(path);
        }
        private DateTime GetFileCreation(string path)
        {
            return File.GetCreationTime(path);
        }
        private string GetDateMark()
        {
            return DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }
        private bool IsLogTooBig()
        {
            FileInfo fi = new FileInfo(LogFilePath);
            return fi.Length > MaxLogFileSize;
        }
        private bool IsLogOld()
        {
            // Age uses the file's creation time, not its last write, so a file written every day
            // still rotates once it was created more than the retention period ago.
            return GetFileCreation(LogFilePath) < DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
        }
        /// <summary>
        /// Returns true without incrementing once due. Only RotateLogs resets the counter, so when
        /// the file is neither big nor old, the check repeats on every later Log until a rotation
        /// happens.
        /// </summary>
        private bool IsLogCheckDue()
        {
            if (!LogToFile)
                return false;
            if (RotationCheckCount > RotationCheckMax)
                return true;
            else
                RotationCheckCount++;
            return false;
        }
        private void MarkNewLog()
        {

            // Overwrites any existing file at LogFilePath rather than appending.
            File.WriteAllText(LogFilePath, "new log file started " + GetDateMark() + System.Environment.NewLine);
        }
        public void RotateLogs()
        {
            if (LogToFile)
            {
                RotationCheckCount = 0;

                CheckCreateLoggingDirectory();
                // Only a completely empty folder starts a fresh file here; any file at all, even
                // another logger's, skips this step.
                if (Directory.EnumerateFiles(LogRoot).Count() == 0 && LogToFile)
                {
                    MarkNewLog();
                    return;
                }
                if (File.Exists(LogFilePath))
                {
                    if (IsLogTooBig() || IsLogOld())
                    {
                        // The rotated name keeps the prefix and adds a timestamp, such as
                        // App.yyyyMMdd-HHmmss.log, which is the pattern CompressOlderLogs searches
                        // for.
                        string newLog = LogFilePathPrefix + "." + GetDateMark() + ".log";

                        File.Move(LogFilePath, newLog);
                        File.Delete(LogFilePath);
                        if (LogToFile)
                        {
                            MarkNewLog();
                            // The new file's creation time is set to now so that IsLogOld judges
                            // it by its own start rather than an earlier timestamp.
                            File.SetCreationTime(LogFilePath, DateTime.Now);  /// avoid uncompress if check done
                        }

                    }

                }

            }

        }
        public void CompressOlderLogs()
        {
            if (!LogToFile)
                return;
            // The pattern needs a segment between the prefix and ".log", so it matches rotated
            // files and not the active file.
            IEnumerable<string> logfiles = Directory.EnumerateFiles(LogRoot, Path.GetFileName(LogFilePathPrefix) + ".*.log");
            DateTime oldestUncompressed = DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
            foreach (var file in logfiles)
            {
                if (File.GetLastWriteTime(file) < oldestUncompressed)
                {
                    // These messages go through Log, so they land in the active file like any
                    // other line.
                    Log("Compressing " + file, LogLevels.Info);
                    GZipFile(file);
                    Log("Compressed " + file, LogLevels.Info);

                }

            }



        }
        public void DeleteOlderLogs()
        {
            if (!LogToFile)
                return;

            // Targets only files already compressed. Deletion is by last-write age, which for a
            // gzip made by GZipFile is when it was compressed.
            IEnumerable<string> logfiles = Directory.EnumerateFiles(LogRoot, Path.GetFileName(LogFilePathPrefix) + ".*.log.gz");
            DateTime oldestCompressed = DateTime.Now.AddDays(-DaysToKeepLogsCompressed);
            foreach (var file in logfiles)
            {
                if (File.GetLastWriteTime(file) < oldestCompressed)
                {
                    Log("Deleting " + file, LogLevels.Info);
                    File.Delete(file);
                    Log("Deleted " + file, LogLevels.Info);
                }
            }

        }
        public string GetLogContents()
        {
            // Holding the shared lock keeps the read from overlapping a write, and a missing file
            // returns fixed text instead of throwing.
            lock (log_lock)
            {
                try
                {
                    return File.ReadAllText(LogFilePath);
                }
                catch (FileNotFoundException)
                {
                    return "Log file is empty.";
                }
            }

        }

        public void CheckLogFileRotation()
        {
            if (!LogToFile)
                return;
            // When Log calls this, IsLogCheckDue has already returned true and did not increment,
            // so this second check also passes.
            if (IsLogCheckDue())
            {
                if (File.Exists(LogFilePath))
                {
                    if (IsLogTooBig() || IsLogOld())
                    {
                        RotateLogs();
                    }
                }
            }
        }




        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so frame 1 is the method that
        /// called it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogMethodCall(LogLevels logLevel = LogLevels.Trace)
        {
            StackTrace stackTrace = new StackTrace();
            MethodBase? methodBase = stackTrace.GetFrame(1).GetMethod();   // 1 = parent of caller
            // Written as Unspecified, which Log turns into Info, so these lines appear whenever
            // the current level is Info or lower.
            Log(methodBase.DeclaringType?.Name + "::" + methodBase.Name + " - Start", LogLevels.Unspecified);
        }
        public void LogMethodCallEnd(LogLevels logLevel = LogLevels.Trace)
        {
            StackTrace stackTrace = new StackTrace();
            MethodBase? methodBase = stackTrace.GetFrame(1).GetMethod();   // zero is just this call
            Log(methodBase.DeclaringType?.Name + "::" + methodBase.Name + " - End", LogLevels.Unspecified);
        }
        public void LogException(Exception ex, LogLevels logLevel = LogLevels.Trace)
        {
            StackTrace stackTrace = new StackTrace();
            MethodBase? methodBase = stackTrace.GetFrame(1).GetMethod();   // zero is just this call
            // Produces two lines, the message tagged with the caller's type and method, then the
            // exception's stack trace.
            Log($"{methodBase.DeclaringType?.Name}::{methodBase.Name} - Exception {ex.Message}", LogLevels.Unspecified);
            Log(ex.StackTrace, LogLevels.Unspecified);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogParameter(String name, Object obj, LogLevels logLevel = LogLevels.Trace)
        {

            // Simple values, including enums, are logged inline at the requested level; null and
            // every other object are expanded by GetMembersAsString.
            if (obj != null && (obj.GetType().IsPrimitive || obj is string || obj is decimal || obj is DateTime || obj is Guid || obj is Enum))
            {
                Log($"  Parameter {name} : {obj}", logLevel);
                return;
            }

            StringBuilder sb = new();
            GetMembersAsString(obj, sb);
            Log($"  Parameter {name}" + Environment.NewLine + sb + name + Environment.NewLine + "  End of " + name, LogLevels.Unspecified);

        }

        /// <summary>
        /// Lists the object's instance properties and fields one level deep, printing each value
        /// with its ToString. A getter that throws, or an indexed property needing arguments, is
        /// recorded as an error line instead of stopping the listing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetMembersAsString(Object obj, StringBuilder sb, LogLevels logLevel = LogLevels.Trace)
        {
            if (obj == null)
            {
                sb.AppendLine("  Object is null.");
                return;
            }

            Type type = obj.GetType();

            if (type.IsPrimitive || obj is string || obj is decimal || obj is DateTime || obj is Guid)
            {
                sb.AppendLine($"  Value: {obj}");
                return;
            }

            // Get properties (both public and non-public)
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                try
                {
                    object? value = property.GetValue(obj);
                    sb.AppendLine($"  Property: {property.Name}, Value: {value}");

                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  Property: {property.Name}, Value: Could not retrieve value. Exception: {ex.Message}");
                }
            }

            // Get fields (both public and non-public)
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                try
                {
                    object? value = field.GetValue(obj);
                    sb.AppendLine($"  Field: {field.Name}, Value: {value}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  Field: {field.Name}, Value: Could not retrieve value. Exception: {ex.Message}");
                }
            }
        }



        /// <summary>
        /// Any failure while writing is swallowed, so logging never throws to the caller but a
        /// message can silently vanish.
        /// </summary>
        public void Log(string message, LogLevels logLevel = LogLevels.Unspecified)
        {
            try
            {
                // The watcher sees every message, even ones filtered out below.
                LogWatcher?.Invoke(message, logLevel);
            } catch { }

            if (CurrentLogLevel == BasicLogger.LogLevels.Unspecified)
                CurrentLogLevel = BasicLogger.LogLevels.Info;

            if (logLevel == BasicLogger.LogLevels.Unspecified)
                logLevel = BasicLogger.LogLevels.Info;

            // Levels compare by their number: with the current level at Warning (5), an Info (4)
            // message stops here.
            if (logLevel < CurrentLogLevel)
                return;

            try
            {
                lock (log_lock)
                {
                    if (IsLogCheckDue())
                    {
                        if (InlineLogRotation)
                            CheckLogFileRotation();
                    }
                    if (LogToConsole)
                    {
                        // Error and Fatal go to standard error and all other levels to standard
                        // output.
                        if (logLevel == LogLevels.Error || logLevel == LogLevels.Fatal)
                            Console.Error.WriteLine($"{LogModule}\t{DateTime.Now}\t{logLevel}\t{message}");
                        else
                            Console.WriteLine($"{LogModule}\t{DateTime.Now}\t{logLevel}\t{message}");

                    }

                    if (LogToFile)
                    {
                        try
                        {
                            // File lines hold module, time and message but not the level, which
                            // only the console line shows.
                            File.AppendAllText(LogFilePath, $"{LogModule}\t{DateTime.Now}\t{message}" + System.Environment.NewLine);
                        }
                        catch (DirectoryNotFoundException)
                        {
                            // Recreates a folder removed while running and retries once; a second
                            // failure reaches the outer catch and the message is dropped.
                            CheckCreateLoggingDirectory();
                            File.AppendAllText(LogFilePath, $"{LogModule}\t{DateTime.Now}\t{message}" + System.Environment.NewLine);
                        }

                    }
                }
            }
            catch (Exception)

            {
            }

        }

    }


}
