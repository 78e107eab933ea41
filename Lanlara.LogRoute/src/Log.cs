/*
 * Writes timestamped lines to a daily log file named after the application, handing messages to a
 * background thread through a queue. The Write overloads that take a LogLevel drop messages above
 * the current level; the rest wrap the payload in a tuple or pass the exception to JustWriteToLog,
 * which stamps it with the current time and enqueues it. PrepareThreadFunc dequeues,
 * PrepareThreadHelper picks the matching Prepare overload to build the text, and WriteToLog writes
 * it under the synch lock. OnApplicationStarted must run first: until it starts the thread,
 * messages wait in a separate queue. Two timers handle periodic flushing and the daily zip
 * archive, and OnApplicationStopped stops them, drains the queue and writes a closing line.
 */
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.Xml;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Lanlara.LogRoute
{
    /// <summary>
    /// Log
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Format arguments are year, month, day and application name, giving a name of the form
        /// app_yyyyMMdd.log; GetLogDateTime depends on the date being the eight characters before
        /// ".log".
        /// </summary>
        private const string logsFile = "{3}_{0:D4}{1:D2}{2:D2}.log";
        /// <summary>
        /// Used for a second or later file on the same day, with the number as argument 3 in two
        /// digits, giving app_yyyyMMdd_NN.log.
        /// </summary>
        private const string logsFileNumber = "{4}_{0:D4}{1:D2}{2:D2}_{3:D2}.log";
        /// <summary>
        /// Matches both the plain and the numbered daily files of one application, so DeleteLogs
        /// and the archive step see both kinds.
        /// </summary>
        private const string logsFileWildcard = "{0}_*.log";
        private const string logsArchiveFile = "{0}_archive.zip";

        /// <summary>
        /// Upper limit for a binary dump: Write copies at most this many bytes, and the byte
        /// Prepare overload reports the original size and cuts the dump here.
        /// </summary>
        private const int maxLoggingBinaryDataSize = 4096;

        /// <summary>
        /// Number passed to the last successful OpenFile; zero means the plain file name, anything
        /// above zero means OpenFile had to fall back to a numbered file.
        /// </summary>
        private static int currentLogNumber;
        private static StreamWriter stream;
        /// <summary>
        /// Set by WriteToLog and cleared by Flush, so the timer only flushes when something was
        /// written since the last flush.
        /// </summary>
        private static Boolean hasUnflushedData;
        /// <summary>
        /// Day of the month of the open file; starting at -1 makes the first write after start-up
        /// open a file, and any later change of day reopens and prunes.
        /// </summary>
        private static int currentDay = -1;
        /// <summary>
        /// Guards stream, hasUnflushedData and the file switch; Monitor is reentrant, so
        /// OnApplicationStarted can hold it while its own Write reaches JustWriteToLog.
        /// </summary>
        private static readonly Object synch = new Object();

        private static String applicationName = "";
        /// <summary>
        /// Taken once when the type initialises; OnApplicationStarted replaces it only with a
        /// non-empty folder, and OpenFile may move it to the APPDATA folder.
        /// </summary>
        private static String logsFolder = Directory.GetCurrentDirectory();


        private const String dateFormat = "dd.MM.yyyy HH:mm:ss.fff  ";
        private static Timer flushTimer;

        private static int keepLogFilesDays;
        private static Boolean useArchiveLogs;
        private static String archiveLogsTime;
        private static WeekDays archiveLogsWeekdays;
        private static Timer archiveLogsTimer;
        /// <summary>
        /// Initial value only matters when archiving is on and the configured time can't be split
        /// into hours and minutes; then the first archive check waits about a day from type
        /// initialisation.
        /// </summary>
        private static DateTime nextArchiveLogsTime = DateTime.Now.AddDays(1);

        private static Thread prepareStringsThread;
        /// <summary>
        /// Manual-reset, so once set it stays signalled: the prepare thread loop ends and neither
        /// timer restarts itself. OnApplicationStarted resets it.
        /// </summary>
        private static readonly EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Items are the time of the call plus one payload: a string/Boolean tuple, a string/string
        /// array tuple, an exception, or a byte array/offset/size tuple. Other payload types are
        /// dropped by PrepareThreadHelper.
        /// </summary>
        private static readonly ConcurrentQueue<Tuple<DateTime, Object>> stringsForPrepare = new ConcurrentQueue<Tuple<DateTime, Object>>();
        /// <summary>
        /// Holds messages written before OnApplicationStarted has started the prepare thread; they
        /// are copied into stringsForPrepare after the start-up line.
        /// </summary>
        private static readonly ConcurrentQueue<Tuple<DateTime, Object>> stringsForPrepareBefore = new ConcurrentQueue<Tuple<DateTime, Object>>();

        /// <summary>
        /// Признак того, что журнал ведется не в основной файл (запущен второй экземпляр приложения)
        /// </summary>
        public static Boolean SecondInstance
        {
            // True only after OpenFile could not open the plain file name and opened a numbered
            // one instead.
            get { return currentLogNumber > 0; }
        }

        /// <summary>
        /// Уровень журналирования
        /// </summary>
        public static LogLevel Level
        {
            // Compared numerically in the Write overloads: a message passes when its level is less
            // than or equal to this one, so System messages always pass and Debug ones only at
            // Debug.
            get { return currentLevel; }
            set { currentLevel = value; }
        }

        /// <summary>
        /// Starts at Debug, so every message passes until the level is lowered.
        /// </summary>
        private static LogLevel currentLevel = LogLevel.Debug;

        /// <summary>
        /// Путь до журнала
        /// </summary>
        public static String LogFileName { get; private set; }

        /// <summary>
        /// Runs on a timer thread; errors are swallowed so a failed flush never reaches the caller.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                Flush();
            }
            catch
            {
            }
            finally
            {
                // The timer has AutoReset off, so it is restarted by hand after each flush, about
                // every two seconds, until stopEvent is set.
                if (!stopEvent.WaitOne(0, false)) flushTimer.Start();
            }
        }

        private static void JustWriteToLog(Object message)
        {
            try
            {
                // Before OnApplicationStarted has created the thread nothing would drain the main
                // queue, so messages are parked in the other queue and keep their original time
                // stamp.
                if (prepareStringsThread == null)
                {
                    AddToPrepareQueue(message, stringsForPrepareBefore);
                    return;
                }

                // The flush timer is created lazily on the first write after start-up and never
                // recreated; OnTimedEvent keeps it going.
                if (flushTimer == null)
                {
                    flushTimer = new Timer
                    {
                        Interval = 2000,
                        Enabled = true,
                        AutoReset = false
                    };

                    flushTimer.Elapsed += OnTimedEvent;
                }
                int today = DateTime.Now.Day;
                // Only the day of the month is compared, so a switch at midnight reopens the file
                // under the new date and runs DeleteLogs before the message is queued.
                if (today != currentDay)
                {
                    var lockTaken = default(Boolean);
                    try
                    {
                        Monitor.Enter(synch, ref lockTaken);
                        // Reopens with the current number, so an instance that had to use a
                        // numbered file stays on a numbered file the next day.
                        OpenFile(currentLogNumber);
                        DeleteLogs();
                        currentDay = today;
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(synch);
                    }
                }

                // The time stamp comes from AddToPrepareQueue, so the file shows when Write was
                // called, not when the background thread wrote the line.
                AddToPrepareQueue(message, stringsForPrepare);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called only from the prepare thread and from OnApplicationStopped; it needs stream to be
        /// open, which JustWriteToLog ensures by opening a file on the first write.
        /// </summary>
        private static void WriteToLog(DateTime dateTime, String message)
        {
            String sDateTime = dateTime.ToString(dateFormat);
            // Splitting on both \r and \n with empty entries removed turns "a\r\nb" into two
            // lines, each getting its own time stamp, and drops blank lines. An empty message
            // writes nothing but still marks data as unflushed.
            String[] singleLineOfMessage = message.Split(new String[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            // Capacity estimate: every line gets a stamp, plus the text and two characters per
            // line break.
            var builder = new StringBuilder(sDateTime.Length * singleLineOfMessage.Length + message.Length + singleLineOfMessage.Length * 2);
            foreach (String s in singleLineOfMessage)
            {
                builder.Append(sDateTime);
                builder.Append(s);
                builder.AppendLine();
            }

            var lockTaken = default(Boolean);
            try
            {
                Monitor.Enter(synch, ref lockTaken);
                // The writer has a 64 KB buffer, so text reaches the disk on Flush, on a full
                // buffer or when the file is closed.
                stream.Write(builder.ToString());
                hasUnflushedData = true;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(synch);
            }
        }

        private static void AddToPrepareQueue(Object message, ConcurrentQueue<Tuple<DateTime, Object>> queueForPrepare)
        {
            queueForPrepare.Enqueue(Tuple.Create(DateTime.Now, message));
        }

        #region Writing Into A Log

        /// <summary>
        /// Записывает строку в лог
        /// </summary>
        /// <param name="message">Строка</param>
        public static void Write(String message)
        {
            // Passing false asks Prepare to look up a %id% in the text; the overload with a level
            // passes true and writes the text as it stands.
            JustWriteToLog(Tuple.Create(message, false));
        }

        /// <summary>
        /// Записывает строку в лог
        /// </summary>
        /// <param name="message">Строка</param>
        /// <param name="strFormatParams">Параметры строки</param>
        public static void Write(String message, String[] strFormatParams)
        {
            // Here the whole message is used as a Messages id, with the array as format arguments.
            JustWriteToLog(Tuple.Create(message, strFormatParams));
        }

        /// <summary>
        /// Записывает строку в лог с учетом уровня журналирования
        /// </summary>
        /// <param name="message">Строка</param>
        /// <param name="strFormatParams">Параметры строки</param>
        /// <param name="level">Уровень журналирования</param>
        public static void Write(String message, String[] strFormatParams, LogLevel level)
        {
            // Filtering happens on the caller's thread, so rejected messages cost no queue space.
            if (level <= currentLevel)
                Write(message, strFormatParams);
        }

        /// <summary>
        /// Записывает строку в лог с учетом уровня журналирования
        /// </summary>
        /// <param name="message">Строка</param>
        /// <param name="level">Уровень журналирования</param>
        public static void Write(String message, LogLevel level)
        {
            if (level <= currentLevel)
            {
                JustWriteToLog(Tuple.Create(message, true));
            }
        }

        /// <summary>
        /// Записывает строку в лог с учетом уровня журналирования
        /// </summary>
        /// <param name="blockName">Название блока</param>
        /// <param name="message">Строка</param>
        /// <param name="level">Уровень журналирования</param>
        public static void Write(String blockName, String message, LogLevel level)
        {
            if (level <= currentLevel)
            {
                // The block name is put in square brackets ahead of the text, and the result is
                // not localised.
                JustWriteToLog(Tuple.Create(String.Format("[{0}] {1}", blockName, message), true));
            }
        }

        /// <summary>
        /// Записывает переменную исключения в лог с учетом уровня журналирования
        /// </summary>
        /// <param name="ex">Переменная типа Exception</param>
        /// <param name="level">Уровень журналирования</param>
        public static void Write(Exception ex, LogLevel level)
        {
            if (level <= currentLevel)
                Write(ex);
        }

        /// <summary>
        /// Записывает переменную исключения в лог
        /// </summary>
        /// <param name="ex">Переменная типа Exception</param>
        public static void Write(Exception ex)
        {
            // No level filter here; the text is built later from the exception's message and stack
            // trace.
            JustWriteToLog(ex);
        }

        /// <summary>
        /// Записывает переменную исключения в лог с учетом уровня журналирования
        /// </summary>
        /// <param name="ex">Переменная типа ConfigManagerException</param>
        /// <param name="level">Уровень журналирования</param>
        public static void Write(ConfigManagerException ex, LogLevel level)
        {
            if (level <= currentLevel)
                Write(ex);
        }

        /// <summary>
        /// Записывает переменную исключения в лог
        /// </summary>
        /// <param name="ex">Переменная типа ConfigManagerException</param>
        public static void Write(ConfigManagerException ex)
        {
            // Overload resolution picks this one at compile time for a ConfigManagerException;
            // PrepareThreadHelper also tests for it before Exception, so the queued item gets the
            // overload without the ErrorLog prefix.
            JustWriteToLog(ex);
        }

        /// <summary>
        /// Записывает двоичные данные в лог с учетом уровня журналирования
        /// </summary>
        /// <param name="data">Массив данных</param>
        /// <param name="offset">Начало данных</param>
        /// <param name="dataSize">Размер данных</param>
        /// <param name="level">Уровень журналирования</param>
        public static void Write(Byte[] data, Int32 offset, Int32 dataSize, LogLevel level)
        {
            if (level <= currentLevel)
            {
                // Copies at most maxLoggingBinaryDataSize bytes starting at offset.
                Byte[] dataToSave = new Byte[Math.Min(dataSize, maxLoggingBinaryDataSize)];
                // Array.Copy throws when offset plus the copied length runs past the array; there
                // is no catch here, so that reaches the caller.
                Array.Copy(data, offset, dataToSave, 0, dataToSave.Length);
                // The copy starts at index 0, hence offset 0, while the original dataSize is kept
                // so Prepare can report how large the data really was.
                JustWriteToLog(Tuple.Create(dataToSave, 0, dataSize));
            }
        }
        #endregion

        /// <summary>
        /// Replaces only the first %id% pair with the text from Messages; a single % with no
        /// closing one leaves the text whole.
        /// </summary>
        private static String Prepare(String message, Boolean noLocalize)
        {
            // Example: "Load %Done% ok" becomes "Load " plus Messages.Get("Done") plus " ok"; text
            // after a second pair of percent signs is left untouched.
            if (noLocalize || message == null)
            {
                return message;
            }

            Int32 pos = message.IndexOf("%", StringComparison.Ordinal);
            String localizedString = "";
            String afterMessage = "";
            String beforeMessage = "";
            // не локализуем если не содержит % %
            if (pos >= 0)
            {
                Int32 posEnd = message.IndexOf("%", pos + 1, StringComparison.Ordinal);
                if (posEnd >= 0)
                {
                    // For "%A%" pos is 0 and posEnd 2, so the id is the single character between
                    // them.
                    String stringId = message.Substring(pos + 1, posEnd - pos - 1);
                    afterMessage = message.Substring(posEnd + 1);
                    beforeMessage = message.Substring(0, pos);
                    localizedString = Messages.Get(stringId);
                }
                else afterMessage = message;
            }
            else
            {
                afterMessage = message;
            }

            return beforeMessage + localizedString + afterMessage;
        }

        private static String Prepare(String message, String[] strFormatParams)
        {
            if (message == null) return null;

            // A message such as "%Saved%" is turned into the id "Saved"; without both percent
            // signs the text is used as the id directly.
            if (message.StartsWith("%") && message.EndsWith("%"))
            {
                message = message.Remove(0, 1);
                message = message.Remove(message.Length - 1, 1);
            }

            String localizedString = Messages.Get(message);
            var builder = new StringBuilder();
            if (strFormatParams == null || strFormatParams.Length == 0)
            {
                // Without arguments a line break is added; the formatted branch adds none, which
                // WriteToLog does not need since it appends one per line.
                builder.AppendLine(localizedString);
            }
            else
            {
                try
                {
                    builder.AppendFormat(localizedString, strFormatParams);
                }
                catch (FormatException)
                {
                    // On a format string whose placeholders don't match the arguments, the
                    // unformatted text is written instead, so the message is not lost.
                    builder.Clear();
                    builder.AppendLine(localizedString);
                }
            }
            return builder.ToString();
        }

        private static String Prepare(Exception ex)
        {
            var builder = new StringBuilder();
            // The ErrorLog text is a prefix before the exception message; the inner exception's
            // message and stack follow under their own headings.
            builder.Append(Messages.Get("ErrorLog"));
            builder.AppendLine(ex.Message);
            if (ex.StackTrace != null) builder.AppendLine(ex.StackTrace);
            if (ex.InnerException != null)
            {
                builder.Append(Messages.Get("InnerException"));
                builder.AppendLine(ex.InnerException.Message);
                builder.Append(Messages.Get("InnerExceptionStack"));
                builder.AppendLine(ex.InnerException.StackTrace);
            }

            return builder.ToString();
        }

        private static String Prepare(ConfigManagerException ex)
        {
            var builder = new StringBuilder();
            // A ConfigManagerException message already reads Exception[code]: text, so no ErrorLog
            // prefix is added here.
            builder.AppendLine(ex.Message);
            if (ex.StackTrace != null) builder.AppendLine(ex.StackTrace);
            if (ex.InnerException != null)
            {
                builder.Append(Messages.Get("InnerException"));
                builder.AppendLine(ex.InnerException.Message);
                builder.Append(Messages.Get("InnerExceptionStack"));
                builder.AppendLine(ex.InnerException.StackTrace);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Produces a hex dump of 16 bytes per row, hex on the left and characters on the right
        /// after a tab, with an extra space after the eighth byte in both parts.
        /// </summary>
        private static String Prepare(Byte[] data, Int32 offset, Int32 dataSize)
        {
            var builder = new StringBuilder();
            // Example: dataSize 5000 gives a DataTooLong line with 5000 and 4096, then only 4096
            // bytes are dumped, which is all Write copied.
            if (dataSize > maxLoggingBinaryDataSize)
            {
                builder.Append((String.Format(Messages.Get("DataTooLong"), dataSize, maxLoggingBinaryDataSize)) + "\n");
                dataSize = maxLoggingBinaryDataSize;
            }

            for (Int32 i = offset; i < dataSize; i += 16)
            {
                // For 20 bytes the second row starts at 16 and count is 20, so only four bytes are
                // printed.
                Int32 count = i + 16 < dataSize ? i + 16 : dataSize;
                for (Int32 k = i; k < count; k++)
                {
                    if (k == i + 8) builder.Append(' ');
                    builder.Append(data[k].ToString("X2") + " ");
                }
                if (i + 16 >= dataSize)
                {
                    // Pads a short last row so the character column lines up: with 20 bytes, (16 +
                    // 16 - 20) * 3 gives 36 spaces, three per missing byte.
                    builder.Append(new String(' ', (i + 16 - dataSize) * 3));
                }
                builder.Append("\t");
                for (Int32 k = i; k < count; k++)
                {
                    if (k == i + 8) builder.Append(' ');
                    // Control bytes below 32 show as dots; other bytes become the character with
                    // the same code.
                    builder.Append(data[k] < 32 ? '.' : Convert.ToChar(data[k]));
                }
                builder.Append("\n");
            }
            return builder.ToString();
        }

        private static void OpenFile(Int32 fileNumber)
        {
            if (!Directory.Exists(logsFolder)) Directory.CreateDirectory(logsFolder);
            // Closing the previous writer first releases the old file before the new day's or new
            // number's file is opened.
            if (stream != null)
            {
                stream.Flush();
                stream.Close();
            }
            DateTime now = DateTime.Now;
            // Number 0 gives app_yyyyMMdd.log; number 1 gives app_yyyyMMdd_01.log, for example
            // when another instance already holds the plain file.
            LogFileName = logsFolder + "\\" + (fileNumber != 0 ? String.Format(logsFileNumber, now.Year, now.Month, now.Day, fileNumber, applicationName) : String.Format(logsFile, now.Year, now.Month, now.Day, applicationName));
            try
            {
                // Opens for appending, so a restart on the same day continues the existing file.
                stream = new StreamWriter(LogFileName, true, Encoding.Default, 65536); // Use 64KB stream buffer
                currentLogNumber = fileNumber;
            }
            catch (UnauthorizedAccessException)
            {
                // When the folder can't be written, logging moves to the ConfigManager folder
                // under APPDATA and tries the next number.
                logsFolder = Environment.ExpandEnvironmentVariables(String.Format("{0}\\LANLARA\\ConfigManager", Environment.GetEnvironmentVariable("APPDATA")));
                OpenFile(fileNumber + 1);
            }
            catch (IOException)
            {
                // An IOException, such as the file being held open by another process, moves on to
                // the next number until a file opens.
                OpenFile(fileNumber + 1);
            }
        }

        /// <summary>
        /// Сообщает о запуске приложения и начинает ведение журнала
        /// </summary>
        /// <param name="appName">Имя запущенного приложения</param>
        /// <param name="version">Версия запущенного приложения</param>
        /// <param name="Folder">Путь, по которому будут находиться логи</param>
        /// <param name="keepFilesDays">Количество дней, на протяжении которых нужно сохранять логи</param>
        /// <param name="useArchive">Использование архивирования</param>
        /// <param name="archiveWeekDays">Дни, когда должно происходит архивирование</param>
        /// <param name="archiveTime">Время, после которого должно происходить архивирование (в формате 24-часового времени hh:mm)</param>
        public static void OnApplicationStarted(String appName, String version, String Folder, Int32 keepFilesDays, Boolean useArchive = false, WeekDays archiveWeekDays = WeekDays.None, String archiveTime = null)
        {
            // Every failure here is swallowed, so start-up of the host application never fails
            // because of logging.
            try
            {
                if (!string.IsNullOrEmpty(appName)) applicationName = appName;

                if (!string.IsNullOrEmpty(Folder)) logsFolder = Folder;

                var lockTaken = default(Boolean);
                try
                {
                    Monitor.Enter(synch, ref lockTaken);
                    // The settings, the archive timer and the prepare thread are only set up when
                    // the folder already exists; otherwise messages stay in the pre-start queue.
                    if (Directory.Exists(logsFolder))
                    {
                        try
                        {
                            keepLogFilesDays = keepFilesDays;
                            useArchiveLogs = useArchive;
                            archiveLogsWeekdays = archiveWeekDays;
                            archiveLogsTime = archiveTime;
                            stopEvent.Reset();
                            // Pruning runs once at start-up with the new keep-days value, before
                            // any file is opened.
                            DeleteLogs();

                            if (useArchiveLogs)
                            {
                                if (String.IsNullOrEmpty(archiveLogsTime))
                                {
                                    archiveLogsTime = "00:00";
                                }
                                try
                                {
                                    // The time must be hours and minutes separated by a colon; for
                                    // example, starting at 15:00 with "02:30" first gives 02:30
                                    // today, which has passed, so the next run is 02:30 tomorrow.
                                    String[] time = archiveLogsTime.Split(':');

                                    if (time.Length > 1)
                                    {
                                        nextArchiveLogsTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                                                                            Convert.ToInt32(time[0]), Convert.ToInt32(time[1]), 0, 0);
                                    }
                                    if (nextArchiveLogsTime < DateTime.Now)
                                    {
                                        nextArchiveLogsTime = nextArchiveLogsTime.AddDays(1);
                                    }
                                }
                                catch
                                {
                                }
                                // One-second poll with AutoReset off; OnArchiveTimer restarts it
                                // in its finally block.
                                archiveLogsTimer = new Timer
                                {
                                    Interval = 1000,
                                    AutoReset = false
                                };

                                archiveLogsTimer.Elapsed += OnArchiveTimer;

                                archiveLogsTimer.Start();
                            }

                            prepareStringsThread = new Thread(PrepareThreadFunc)
                            {
                                Name = "Log::PrepareStringsThread"
                            };
                            prepareStringsThread.Start();
                        }
                        catch
                        {
                        }
                    }

                    // Queued before the earlier parked messages are copied, so the start line
                    // comes first in the file while those messages keep their own older time
                    // stamps.
                    Write(String.Format("------------ {0} {1} started, log level: {2}, ({3}) ------------", applicationName, version, currentLevel, Environment.Is64BitProcess ? "x64" : "x86"));

                    // Enumerating a ConcurrentQueue reads a snapshot and removes nothing, so the
                    // parked messages remain in stringsForPrepareBefore as well.
                    foreach (var stringForPrepareBefore in stringsForPrepareBefore)
                    {
                        stringsForPrepare.Enqueue(stringForPrepareBefore);
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(synch);
                }
            }
            catch
            {
            }
        }

        private static void OnArchiveTimer(Object source, ElapsedEventArgs e)
        {
            try
            {
                if (useArchiveLogs && DateTime.Now >= nextArchiveLogsTime)
                {
                    // The next run is set a day from now, not from the configured time, so it
                    // follows when the poll actually fired.
                    nextArchiveLogsTime = DateTime.Now.AddDays(1);
                    String today = DateTime.Now.DayOfWeek.ToString();
                    String weekdays = archiveLogsWeekdays.ToString();
                    // A flags value such as Monday | Friday prints as "Monday, Friday", and the
                    // check looks for the DayOfWeek name in that text; with None nothing is
                    // archived.
                    if ((archiveLogsWeekdays != WeekDays.None) && (weekdays.Contains(today)))
                    {
                        DeleteLogs();
                        String[] logs = Directory.GetFiles(logsFolder, String.Format(logsFileWildcard, applicationName));
                        DateTime timeNow = DateTime.Today;
                        String archiveLog = logsFolder + "\\" + String.Format(logsArchiveFile, applicationName);
                        var filesForArchive = new List<String>();
                        foreach (String log in logs)
                        {
                            DateTime dtLogTime = GetLogDateTime(log);
                            // Takes files dated before today other than the open file; a name
                            // whose date can't be read gives MinValue, which also counts as
                            // earlier.
                            if ((timeNow > dtLogTime) && (log != LogFileName))
                            {
                                filesForArchive.Add(log);
                            }
                        }
                        // A new archive is written with a ZipOutputStream at compression level 4;
                        // an existing one is updated in place with ZipFile.
                        if (!File.Exists(archiveLog))
                        {
                            using (var stream = new FileStream(archiveLog, FileMode.Create))
                            {
                                using (var zipStream = new ZipOutputStream(stream))
                                {
                                    zipStream.SetLevel(4);
                                    var copyBuffer = new Byte[65536];
                                    foreach (String fileForArchive in filesForArchive)
                                    {
                                        var zipEntry = new ZipEntry(Path.GetFileName(fileForArchive))
                                        {
                                            DateTime = DateTime.Now,
                                            Size = new FileInfo(fileForArchive).Length
                                        };
                                        zipStream.PutNextEntry(zipEntry);
                                        using (FileStream streamToArchive = File.OpenRead(fileForArchive))
                                        {
                                            Int32 sizeRead;
                                            do
                                            {
                                                // The loop copies in 64 KB chunks until Read returns
                                                // zero.
                                                sizeRead = streamToArchive.Read(copyBuffer, 0, copyBuffer.Length);
                                                zipStream.Write(copyBuffer, 0, sizeRead);
                                            } while (sizeRead > 0);
                                        }
                                    }
                                    zipStream.Finish();
                                    zipStream.Close();
                                }
                            }
                        }
                        else
                        {
                            using (var zip = new ZipFile(archiveLog))
                            {
                                zip.BeginUpdate();
                                foreach (String fileForArchive in filesForArchive)
                                {
                                    zip.Add(fileForArchive, Path.GetFileName(fileForArchive));
                                }
                                zip.CommitUpdate();
                            }
                        }
                        // Source files are deleted only after the archive step finished without
                        // throwing; an exception skips deletion and is logged instead.
                        foreach (String fileForArchive in filesForArchive)
                        {
                            File.Delete(fileForArchive);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Write(ex);
            }
            finally
            {
                // The poll is restarted after both success and failure, until stopEvent is set.
                if (!stopEvent.WaitOne(0, false)) archiveLogsTimer.Start();
            }
        }

        /// <summary>
        /// Сообщает приложению о прекращении работы.
        /// </summary>
        public static void OnApplicationStopped()
        {
            try
            {
                var lockTaken = default(Boolean);
                try
                {
                    Monitor.Enter(synch, ref lockTaken);
                    // The archive timer exists only when archiving was on at start-up, so it is
                    // stopped only in that case.
                    if (useArchiveLogs)
                    {
                        archiveLogsTimer.Stop();
                        archiveLogsTimer.Elapsed -= OnArchiveTimer;
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(synch);
                }
                // Setting the event ends the prepare loop and keeps both timers from restarting;
                // Join waits until the thread has left its loop.
                stopEvent.Set();
                if (prepareStringsThread != null)
                    prepareStringsThread.Join();

                if (stream != null)
                {
                    // Whatever the thread left in the queue is written on the calling thread, with
                    // the original time stamps; ToArray takes a copy and leaves the queue as it
                    // was.
                    Tuple<DateTime, Object>[] stringsToWrite = stringsForPrepare.ToArray();
                    foreach (Tuple<DateTime, Object> stringForPrepare in stringsToWrite)
                    {
                        PrepareThreadHelper(stringForPrepare);
                    }
                    // The stop line bypasses the queue and goes straight to the file, then the
                    // writer is flushed; the file itself stays open.
                    WriteToLog(DateTime.Now, string.Format("------------ {0} stopped ------------", applicationName));
                    stream.Flush();
                }
                if (flushTimer != null)
                {
                    flushTimer.Elapsed -= OnTimedEvent;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Записывает из буфера в файл
        /// </summary>
        public static void Flush()
        {
            try
            {
                // The flag is read before taking the lock; a write landing just after this check
                // is flushed on the next timer run.
                if (stream != null && hasUnflushedData == true)
                {
                    var lockTaken = default(Boolean);
                    try
                    {
                        Monitor.Enter(synch, ref lockTaken);
                        stream.Flush();
                        hasUnflushedData = false;
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(synch);
                    }
                }
            }
            catch
            {
            }
        }

        private static void DeleteLogs()
        {
            // Ages are counted in whole days from midnight today against the date in the file
            // name.
            DateTime timeNow = DateTime.Today;
            try
            {
                foreach (String log in Directory.GetFiles(logsFolder, String.Format(logsFileWildcard, applicationName)))
                {
                    DateTime dtLogTime = GetLogDateTime(log);
                    // A file whose name gives no readable date yields MinValue and is never
                    // deleted here.
                    if (dtLogTime != DateTime.MinValue)
                    {
                        var span = timeNow - dtLogTime;
                        // Example: with keepLogFilesDays 7, a file dated eight days ago is deleted
                        // and one dated seven days ago is kept.
                        if (span.Days > keepLogFilesDays)
                        {
                            try
                            {
                                File.Delete(log);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Delete old logs from the archive
            try
            {
                String archiveLog = logsFolder + "\\" + String.Format(logsArchiveFile, applicationName);
                if (File.Exists(archiveLog))
                {
                    using (var zip = new ZipFile(archiveLog))
                    {
                        zip.BeginUpdate();
                        for (Int32 i = 0; i < zip.Count; i++)
                        {
                            ZipEntry zipEntry = zip[i];
                            if (zipEntry.IsFile)
                            {
                                DateTime dtLogTime = GetLogDateTime(zipEntry.Name);
                                if (dtLogTime != DateTime.MinValue)
                                {
                                    // Zip entries are pruned by the same rule as files, using the
                                    // date in the entry name.
                                    if ((timeNow - dtLogTime).Days > keepLogFilesDays)
                                    {
                                        zip.Delete(zipEntry);
                                    }
                                }
                            }
                        }
                        zip.CommitUpdate();
                    }
                }
            }
            catch
            {
            }
        }

        private static DateTime GetLogDateTime(String logName)
        {
            DateTime lDateTime = DateTime.MinValue;
            // If the seventh character from the end is an underscore, the name ends in
            // _yyyyMMdd_NN.log and the date starts 15 characters from the end; otherwise it ends
            // in yyyyMMdd.log and starts 12 from the end.
            Int32 dateTimeStart = logName.Length > 7 ? logName.Length - (logName[logName.Length - 7] == '_' ? 15 : 12) : -1; // Log date is counted from the end of the string
            try
            {
                if (dateTimeStart >= 0)
                {
                    // TryParseExact sets its output to MinValue when the eight characters are not
                    // a date, so such names fall back to MinValue without an exception.
                    DateTime.TryParseExact(logName.Substring(dateTimeStart, 8), "yyyyMMdd", null, DateTimeStyles.None, out lDateTime);
                }
            }
            catch (Exception ex)
            {
                Write("Wrong existing file name");
                Write(ex);
                lDateTime = DateTime.MinValue;
            }
            return lDateTime;
        }

        #region SubThread
        private static void PrepareThreadFunc(Object arg)
        {
            // Wakes every 5 ms to drain the queue, and exits once stopEvent is set.
            while (!stopEvent.WaitOne(5, false))
            {
                // Checking stopEvent inside the drain loop lets the thread stop at once and leave
                // the rest to OnApplicationStopped.
                while (!stopEvent.WaitOne(0, false) && !stringsForPrepare.IsEmpty)
                {
                    Tuple<DateTime, Object> stringForPrepare;
                    if (stringsForPrepare.TryDequeue(out stringForPrepare))
                    {
                        PrepareThreadHelper(stringForPrepare);
                    }
                }
            }
        }

        private static void PrepareThreadHelper(Tuple<DateTime, Object> stringForOut)
        {
            // The checks are exclusive; ConfigManagerException is tested before Exception because
            // it also matches the Exception cast.
            var twoStringWithNoLocalize = stringForOut.Item2 as Tuple<String, Boolean>;
            var twoStringWithParams = stringForOut.Item2 as Tuple<String, String[]>;
            var configManagerException = stringForOut.Item2 as ConfigManagerException;
            var exception = stringForOut.Item2 as Exception;
            var tupleOfByteArray = stringForOut.Item2 as Tuple<Byte[], Int32, Int32>;

            String prepared = null;
            if (twoStringWithNoLocalize != null)
            {
                prepared = Prepare(twoStringWithNoLocalize.Item1, twoStringWithNoLocalize.Item2);
            }
            else if (twoStringWithParams != null)
            {
                prepared = Prepare(twoStringWithParams.Item1, twoStringWithParams.Item2);
            }
            else if (configManagerException != null)
            {
                prepared = Prepare(configManagerException);
            }
            else if (exception != null)
            {
                prepared = Prepare(exception);
            }
            else if (tupleOfByteArray != null)
            {
                prepared = Prepare(tupleOfByteArray.Item1, tupleOfByteArray.Item2, tupleOfByteArray.Item3);
            }

            // A null result, for instance from a null message, writes nothing.
            if (prepared != null)
            {
                WriteToLog(stringForOut.Item1, prepared);
            }
        }
        #endregion

        /// <summary>
        /// Уровень журналирования
        /// </summary>
        public enum LogLevel
        {
            // Only base messages for end user
            System = 0,
            // Messages for support staff to fix problems
            Advanced = 1,
            // All messages for development
            Debug = 2,
            // Names the callers across the tree use, each at the level it stands for
            Error = System, Warning = System, WARNING = Warning, Warn = Warning, Important = System, Primary = System,
            Confirm = System, Notice = System, High = System, ConsoleOnly = System, Both = System,
            Info = Advanced, INFO = Info, Information = Info, Normal = Advanced, Short = Advanced, Light = Advanced,
            Medium = Advanced, service_info = Advanced,
            /// <summary>
            /// Since many names share each of the three values, Write only ever compares 0, 1 or 2,
            /// and the name printed for currentLevel in the start line may be any alias with the
            /// same value.
            /// </summary>
            Full = Debug, Trace = Debug, Verbose = Debug, VERBOSE = Verbose, SQLExecute = Debug, All = Debug,
            FullDebug = Debug, Detailed = Debug, LOGLEVEL_DEBUG_MODE2 = Debug,
        }

        /// <summary>
        /// Дни недели для архивирования
        /// </summary>
        [Flags]
        public enum WeekDays
        {
            /// <summary>
            /// None turns archiving off even when useArchive was true, because OnArchiveTimer
            /// requires at least one day set.
            /// </summary>
            None = 0,
            /// <summary>
            /// The names must match the DayOfWeek names, since OnArchiveTimer compares the two as
            /// text.
            /// </summary>
            Monday = 1 << 0,
            Tuesday = 1 << 1,
            Wednesday = 1 << 2,
            Thursday = 1 << 3,
            Friday = 1 << 4,
            Saturday = 1 << 5,
            Sunday = 1 << 6
        }
    }
}
