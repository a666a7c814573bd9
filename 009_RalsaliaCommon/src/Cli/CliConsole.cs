/*
 * Runs an interactive line editor. EnterShell reads keys one by one and edits a StringBuilder
 * buffer at a cursor index. It hands each finished line to the ICliConsoleTarget until the target
 * reports it is done. Tab completes commands through the target or paths through the file system.
 * '?' asks the target to print parameters. Up and Down browse a history loaded from and saved to
 * an optional file. Every edit must update commandLine and currentIndex together and then repaint.
 * The file system runs on a thread pool created here, which Dispose shuts down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.Cli
{
    /// <summary>
    /// A console to be used with command-lines.
    /// </summary>
    public class CliConsole : IDisposable
    {
        /// <summary>
        /// Records where the token being completed starts and whether it is a command or a path.
        /// OptionIndex starts equal to StartIndex; GetPathOptions moves it past the typed directory
        /// part. That lets AutoComplete compute how many characters of an option are already typed.
        /// </summary>
        private class AutoCompleteInfo
        {
            /// <summary>
            /// Is the command is a known command.
            /// </summary>
            public bool IsCommand { get; private set; }

            /// <summary>
            /// The index of the auto-complete options start in the command line.
            /// Can be either command start or paramter start.
            /// </summary>
            public int StartIndex { get; private set; }

            /// <summary>
            /// The index of the auto-complete options.
            /// Can be either command start or paramter start accourding to <see cref="IsCommand"/>
            /// </summary>
            public int OptionIndex { get; set; }

            /// <summary>
            /// Constuctor.
            /// </summary>
            /// <param name="isCommand">Is it a command auto complete based on known commands list</param>
            /// <param name="startIndex">Index where the command or param begins.</param>
            public AutoCompleteInfo(bool isCommand, int startIndex)
            {
                IsCommand = isCommand;
                StartIndex = startIndex;
                OptionIndex = startIndex;
            }
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CliConsole));

        // Special keys
        private const char Tab = '\t';
        private const char NL = '\n';
        private const char CR = '\r';
        /// <summary>
        /// Keys with no character produce KeyChar 0, and ProcessNextChar ignores them.
        /// </summary>
        private const char Zero = (char)0;
        private const char Question = '?';
        /// <summary>
        /// Writing this backspace character moves the console cursor one column left without
        /// erasing.
        /// </summary>
        private const char Back = (char)8;
        private const char Quote = '"';
        private const char Space = ' '; 
        private const char BackSlash = '\\';

        private const string DevMode = "dev";
        private const int MaxHistory = 100;

        private readonly ICliConsoleTarget target;
        private readonly string historyFile;
        private readonly IIoThreadPool threadPool;
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// commandLine is the line being edited. currentIndex is the cursor within it, ranging from
        /// 0 to Length and mirroring the console cursor's offset after the "&gt; " prompt.
        /// </summary>
        private readonly StringBuilder commandLine;
        private int currentIndex;
        private bool devMode;

        private List<string> history;
        /// <summary>
        /// historyIndex ranges from 0 to history.Count, where Count stands for the new, unsaved
        /// line. Up pre-decrements it and Down post-increments it.
        /// </summary>
        private int historyIndex;

        public CliConsole(ICliConsoleTarget config) : this(config, null)
        {}

        public CliConsole(ICliConsoleTarget config, string historyFile)
        {
            target = config;
            this.historyFile = historyFile;

            commandLine = new StringBuilder();
            currentIndex = 0;
            devMode = false;

            // The pool is owned by this console, so Dispose must be called to stop it.
            threadPool = IoThreadPool.CreateThreadPool();
            fileSystem = new NativeFileSystem(threadPool);
            InitHistory();
        }

        private void InitHistory()
        {
            history = new List<string>();
            bool historyEnabled = historyFile != null;
            if (historyEnabled)
            {
                // Parsing returns an empty or partial list on a missing file or any error, so a
                // bad history file does not stop construction.
                history = ParseHistoryFile(fileSystem, historyFile);
            }

            // Pointing past the last entry makes the first Up show the most recent command.
            historyIndex = history.Count; // new command index
        }

        /// <summary>
        /// Enter command shell.
        /// </summary>
        public void EnterShell()
        {
            bool finished = false;

            // Each pass clears the buffer and prints a fresh prompt through Replace(string.Empty).
            // The previous command therefore stays in commandLine until that point, and history
            // and the target both read it after the inner loop.
            do
            {
                // Display the command line
                Replace(string.Empty);

                // Get command line from user
                bool entered = false;
                // Keys are handled in this order: keys ProcessSpecialKeys consumes, then Enter,
                // Tab and '?', then any other character, which is typed into the buffer.
                do
                {
                    // get next character
                    ConsoleKeyInfo keyInfo = Console.ReadKey(true);

                    // Handle special keys
                    if (ProcessSpecialKeys(keyInfo))
                    {
                        continue;
                    }

                    char keyChar = keyInfo.KeyChar;

                    // Handle special characters
                    switch (keyChar)
                    {
                        // Either line-ending character ends input. Here continue jumps straight to
                        // the loop test with entered set to true.
                        case NL:
                        case CR:
                            entered = true;
                            continue;
                        case Tab:
                            AutoComplete();
                            continue;
                        // '?' is never stored in the buffer; it only triggers the parameter
                        // listing.
                        case Question:
                            PrintCommandParameters();
                            continue;
                    }

                    // Plain characters
                    ProcessNextChar(keyChar);

                } while (!entered);

                WriteLine();

                // Typing "dev" in any case switches devMode on. devMode is then passed to
                // GetPossibleOptions, while the word itself is neither saved to history nor sent
                // to the target.
                if (StringUtils.EqualsIgnoreCase(commandLine.ToString(), DevMode))
                {
                    devMode = true;
                    continue;
                }
                
                // Save new command line in history
                UpdateHistory();

                // Invoke the command
                try
                {
                    LogDebug("Processing Command: {0}", commandLine);
                    // Only a true result from the target ends the shell. An exception is reported
                    // and the shell keeps prompting.
                    finished = target.ProcessCommand(commandLine.ToString());
                }
                catch (Exception x)
                {
                    LogError("Error: {0}", x.Message);
                    LogError("{0}", ExceptionUtils.ExceptionToString(x));
                    LogDebug(x.StackTrace);
                }

            } while (!finished);
        }

        /// <summary>
        /// Returns true for every key it recognises, even when nothing happens, such as Backspace
        /// at the start. Those keys then never reach the character path.
        /// </summary>
        private bool ProcessSpecialKeys(ConsoleKeyInfo keyInfo)
        {
            switch (keyInfo.Key)
            {
                case ConsoleKey.Backspace:
                    if (!IsAtStart())
                    {
                        // The cursor moves back and the character now under it is removed. The
                        // whole line is repainted, and SetCursor walks the console cursor back
                        // from the line end to currentIndex.
                        GoBack(1);
                        RemoveCurrent();
                        RedrawConsole();
                        SetCursor(currentIndex);
                    }
                    return true;

                case ConsoleKey.Delete:
                    if (!IsAtEnd())
                    {
                        RemoveCurrent();
                        RedrawConsole();
                        SetCursor(currentIndex);
                    }
                    return true;

                case ConsoleKey.LeftArrow:
                    if ((keyInfo.Modifiers & ConsoleModifiers.Control) != 0)
                    {
                        // With Ctrl held, the arrows jump by words instead of single characters.
                        GoBackOneWord();
                    }
                    else
                    {
                        GoBack(1);
                    }
                    return true;

                case ConsoleKey.RightArrow:
                    if ((keyInfo.Modifiers & ConsoleModifiers.Control) != 0)
                    {
                        GoForwardOneWord();
                    }
                    else
                    {
                        GoForward(1);
                    }
                    return true;

                case ConsoleKey.Home:
                    // Home moves back currentIndex steps, which lands on position 0.
                    GoBack(currentIndex);
                    return true;

                case ConsoleKey.End:
                    // End moves forward by the number of characters after the cursor.
                    GoForward(commandLine.Length - currentIndex);
                    return true;

                case ConsoleKey.UpArrow:
                    ShowPreviousHistory();
                    return true;

                case ConsoleKey.DownArrow:
                    ShowNextHistory();
                    return true;
            }

            return false;
        }

        /// <summary>
        /// No options leaves the line unchanged, and one option replaces the token. Several options
        /// are printed, the line is extended by their common prefix, and it is repainted. Any
        /// exception still repaints the prompt after partial output.
        /// </summary>
        private void AutoComplete()
        {
            try
            {
                AutoCompleteInfo autoCompleteInfo = ResolveAutoComplete();

                IList<string> options = GetOptions(autoCompleteInfo);

                if (options.Count == 0)
                {
                    return;
                }

                if (options.Count == 1)
                {
                    AutoCompleteSingleOption(autoCompleteInfo, options[0]);
                    return;
                }

                PresentAllOptions(options);
                // The count passed is the number of characters already typed of the option. For
                // example, "sta" with options start and status skips 3, appends 't' and stops at
                // 'r' versus 'u', giving "stat".
                CompleteCommonPart(options, commandLine.Length - autoCompleteInfo.OptionIndex);
                RedrawConsole();
            }
            catch (Exception)
            {
                RedrawConsole();
            }
        }

        private IList<string> GetOptions(AutoCompleteInfo autoCompleteInfo)
        {
            return autoCompleteInfo.IsCommand
                       ? target.GetPossibleOptions(commandLine.ToString(), devMode) // command auto complete
                       : GetPathOptions(autoCompleteInfo); // path auto complete
        }

        /// <summary>
        /// For a path, the text before StartIndex is kept and the typed directory part, a backslash
        /// and the option are appended. For example, "copy c:\te" has StartIndex 5 and base "c:",
        /// so a "temp\" option gives "copy c:\temp\".
        /// </summary>
        private void AutoCompleteSingleOption(AutoCompleteInfo autoCompleteInfo, string option)
        {
            if (autoCompleteInfo.IsCommand)
            {
                Replace(option);
                return;
            }

            string cmdLine = commandLine.ToString();
            string basePath = GetBasePath(cmdLine, autoCompleteInfo.StartIndex);
            var newItem = string.Concat(basePath, BackSlash, option);
            string newCmd = cmdLine.Substring(0, autoCompleteInfo.StartIndex) + newItem;

            Replace(newCmd);
        }

        private static void PresentAllOptions(IEnumerable<string> options)
        {
            WriteLine();
            foreach (string option in options)
            {
                Write("{0} ", option);
            }
            WriteLine();
        }

        /// <summary>
        /// Appends, one position at a time from skipChars, the character all options share. It
        /// stops when any option ends or two options differ. The options must not be empty, because
        /// with none the stop flag is never set.
        /// </summary>
        private void CompleteCommonPart(IEnumerable<string>options, int skipChars)
        {
            bool stop = false;
            int index = skipChars;
            do
            {
                char? c = null;
                foreach (string o in options)
                {
                    if (o.Length <= index)
                    {
                        // reached end of some string
                        stop = true;
                        break;
                    }
                    if (c == null)
                    {
                        c = o[index];
                        continue;
                    }
                    if (c.Value != o[index])
                    {
                        // reached end of common part
                        stop = true;
                        break;
                    }
                }
                if (!stop)
                {
                    Append(c.ToString());
                    index++;
                }
            } while (!stop);
        }
      
        /// <summary>
        /// A line without spaces means command completion from position 0. Otherwise a path token
        /// is completed: it starts after the last quote if that quote is past index 0 and is not
        /// followed by a space, and otherwise after the last space. For example, in cd "C:\Program
        /// Files\Co the start is 4, so the quoted space is kept.
        /// </summary>
        private AutoCompleteInfo ResolveAutoComplete()
        {
            string cmdLine = commandLine.ToString();

            int lastSpaceIdx = cmdLine.LastIndexOf(Space);
            if (lastSpaceIdx < 0)
            {
                // no prarmaters and no quotes, only command
                return new AutoCompleteInfo(true, 0);
            }

            int lastQuotesIdx = cmdLine.LastIndexOf(Quote);

            if (lastQuotesIdx > 0)
            {
                if (lastQuotesIdx == cmdLine.Length - 1 || cmdLine[lastQuotesIdx + 1] != Space)
                {
                    return new AutoCompleteInfo(false, lastQuotesIdx + 1);    
                }
                
            }

            return new AutoCompleteInfo(false, lastSpaceIdx + 1);
        }

        /// <summary>
        /// Takes the path token from StartIndex and splits off its directory part up to the last
        /// backslash. It collects that directory's files and subdirectories whose names start,
        /// ignoring case, with the token's file-name part. Directories get a trailing backslash,
        /// and the result is sorted. Any failure yields no options.
        /// </summary>
        private IList<string> GetPathOptions(AutoCompleteInfo autoCompleteInfo)
        {
            try
            {
                string cmdLine = commandLine.ToString();
                string pathPart = cmdLine.Substring(autoCompleteInfo.StartIndex);

                string basePath = GetBasePath(pathPart, 0);
                string basePathWithSlash = string.Concat(basePath, BackSlash);

                string fileName = StringUtils.GetFileName(pathPart);

                var options = new List<string>();
                IList<string> filesList = fileSystem.ListFiles(basePathWithSlash);
                foreach (string file in filesList)
                {
                    if (StringUtils.StartsWithIgnoreCase(file, fileName))
                    {
                        options.Add(file);
                    }
                }

                IList<string> dirsList = fileSystem.ListDirectories(basePathWithSlash);
                foreach (string dir in dirsList)
                {
                    if (StringUtils.StartsWithIgnoreCase(dir, fileName))
                    {
                        options.Add(string.Concat(dir, BackSlash));
                    }
                }

                // This makes commandLine.Length minus OptionIndex equal the number of characters
                // of the name typed so far.
                autoCompleteInfo.OptionIndex = autoCompleteInfo.StartIndex + basePathWithSlash.Length;
                options.Sort();
                return options;
            }
            catch (Exception)
            {
                return new List<string>(); // no options
            }
        }

        private void PrintCommandParameters()
        {
            // The '?' is echoed only at the line end, so mid-line text on screen is not
            // overwritten. The redraw afterwards restores the line without it.
            if (IsAtEnd())
            {
                Write(Question); // add to text
            }
            WriteLine();
            target.PrintCommandParameters(commandLine.ToString());
            RedrawConsole();
        }

        /// <summary>
        /// At the end of the line, echoing and appending leaves the console cursor in the right
        /// place. Mid-line, the character is inserted, the rest of the line is repainted, and the
        /// cursor is moved back to just after the new character.
        /// </summary>
        private void ProcessNextChar(char keyChar)
        {
            if (keyChar == Zero)
            {
                return;
            }

            if (IsAtEnd())
            {
                Write(keyChar);
                Append(keyChar.ToString());
                return;
            }

            Write(keyChar);
            Insert(keyChar.ToString());
            RedrawConsole();
            SetCursor(currentIndex);
        }

        /// <summary>
        /// Empty lines are skipped, but duplicates and whitespace-only lines are kept. The oldest
        /// entry is dropped once the size check trips.
        /// </summary>
        private void UpdateHistory()
        {
            // Skip empty command
            if (commandLine.Length <= 0)
            {
                return;
            }

            history.Add(commandLine.ToString());

            // Hold no more than MaxHistory lines
            if (history.Count + 1 > MaxHistory)
            {
                history.RemoveAt(0);
            }

            // Point to beyond end of collection
            historyIndex = history.Count;

            // Tick-tock...
            if (historyFile != null)
            {
                // Every saved command rewrites the whole history file from the in-memory list.
                DumpHistoryFile(fileSystem, historyFile, history);
            }
        }

        private void ShowPreviousHistory()
        {
            if (history.Count == 0 || historyIndex == 0)
            {
                return;
            }
            // ClearConsole blanks the first currentIndex columns, then Replace prints the recalled
            // line from column 0.
            ClearConsole();
            Replace(history[--historyIndex]);
        }

        private void ShowNextHistory()
        {
            if (history.Count == 0 || historyIndex >= history.Count)
            {
                return;
            }
            ClearConsole();
            Replace(history[historyIndex++]);
        }

        private bool IsAtStart()
        {
            return currentIndex == 0;
        }

        private bool IsAtEnd()
        {
            return currentIndex == commandLine.Length;
        }

        /// <summary>
        /// Assumes the console cursor sits at the line end, as RedrawConsole leaves it. It writes
        /// one backspace for each character past index.
        /// </summary>
        private void SetCursor(int index)
        {
            int length = commandLine.Length - index;

            for (int i = 0; i < length; i++)
            {
                Write(Back);
            }
        }

        /// <summary>
        /// The start check runs once, not per step, so callers must pass at most currentIndex.
        /// </summary>
        private void GoBack(int times)
        {
            if (IsAtStart())
            {
                return;
            }

            for (int i = 0; i < times; i++)
            {
                Write(Back);
                currentIndex--;
            }
        }

        /// <summary>
        /// Moves right by rewriting the characters already on screen, so the text stays the same
        /// while the cursor advances. times must be at most Length minus currentIndex.
        /// </summary>
        private void GoForward(int times)
        {
            if (IsAtEnd())
            {
                return;
            }

            for (int i = 0; i < times; i++)
            {
                Write(commandLine[currentIndex]);
                currentIndex++;
            }
        }

        /// <summary>
        /// Scans left from just before the cursor to a word start, meaning position 0 or just after
        /// a space. For "copy abc" with the cursor at 8, the scan stops at 5, so the cursor goes
        /// back 3 to 'a'.
        /// </summary>
        private void GoBackOneWord()
        {
            int i;
            for (i = currentIndex>0 ? currentIndex-1 : 0; i > 0 && commandLine[i-1] != Space; i--) ;
            GoBack(currentIndex - i);
        }

        /// <summary>
        /// For "copy abc" with the cursor at 0, i stops at the space (4) and the cursor moves 5, to
        /// the start of "abc". From 5 it moves 3, to the end. The Min keeps the step inside the
        /// line.
        /// </summary>
        private void GoForwardOneWord()
        {
            int i;
            for (i = currentIndex < commandLine.Length ? currentIndex + 1 : currentIndex; i < commandLine.Length - 1 && commandLine[i] != Space; i++) ;
            GoForward(Math.Min(i - currentIndex + 1, commandLine.Length - currentIndex));
        }

        private void RemoveCurrent()
        {
            // Callers check IsAtEnd or step back first, so an index always exists here.
            commandLine.Remove(currentIndex, 1);
        }

        private void ClearConsole()
        {
            char[] blanks = new char[currentIndex];
            for (int i = 0; i < blanks.Length; i++)
            {
                blanks[i] = Space;
            }
            Write("\r> {0}", new string(blanks));
        }

        private void RedrawConsole()
        {
            // The trailing space erases a character left over when the line got shorter. The
            // backspace after it leaves the console cursor at the line end.
            Write("\r> {0} {1}", commandLine, Back);
        }

        private void Replace(string s)
        {
            commandLine.Remove(0, commandLine.Length);
            // The cursor ends up after the new text, because Append advances it by s.Length.
            currentIndex = 0;
            Append(s);
            RedrawConsole();
        }

        private void Append(string s)
        {
            commandLine.Append(s);
            currentIndex += s.Length;
        }

        private void Insert(string s)
        {
            commandLine.Insert(currentIndex, s);
            currentIndex += s.Length;
        }

        private static void Write(char c)
        {
            Console.Write(c);
        }

        private static void Write(string format, params object[] args)
        {
            Console.Write(format, args);
        }

        private static void WriteLine()
        {
            Console.WriteLine();
        }

        /// <summary>
        /// Returns the text from startIdx up to, but not including, the last backslash. It returns
        /// empty when there is no backslash after startIdx. For example, "c:\a\b" from 0 gives
        /// "c:\a".
        /// </summary>
        private static string GetBasePath(string path, int startIdx)
        {
            int lastBackSlashIdx = path.LastIndexOf(BackSlash);

            if (lastBackSlashIdx == -1 || lastBackSlashIdx < startIdx)
            {
                return string.Empty;
            }

            return path.Substring(startIdx, lastBackSlashIdx - startIdx);
        }

        /// <summary>
        /// Reads one history entry per line. A null stream or any exception returns whatever was
        /// read so far.
        /// </summary>
        private static List<string> ParseHistoryFile(IFileOpener fileSystem, string file)
        {
            List<string> list = new List<string>();
            try
            {
                using (var fileStream = fileSystem.OpenFileRead(new FileProperties() {path = file}))
                {
                    if (fileStream == null)
                    {
                        return list;
                    }

                    StreamReader reader = new StreamReader(new StreamWrapper(fileStream));
                    String line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        list.Add(line);
                    }
                    return list;
                }
            }
            catch (Exception)
            {
                return list;
            }
        }

        /// <summary>
        /// Writes formatted message to both console and default logger
        /// </summary>
        public static void LogError(string msg, params object[] args)
        {
            Console.WriteLine(msg, args);
            logger.ErrorFormat(msg, args);
        }

        /// <summary>
        /// Writes formatted message to both console and default logger
        /// </summary>
        public static void LogWarning(string msg, params object[] args)
        {
            Console.WriteLine(msg, args);
            logger.WarnFormat(msg, args);
        }

        /// <summary>
        /// Writes formatted message to both console and default logger
        /// </summary>
        public static void LogInfo(string msg, params object[] args)
        {
            Console.WriteLine(msg, args);
            logger.InfoFormat(msg, args);
        }

        /// <summary>
        /// Writes formatted message to default logger
        /// </summary>
        public static void LogDebug(string msg, params object[] args)
        {
            // Unlike the other helpers, this one only logs and never writes to the console.
            logger.DebugFormat(msg, args);
        }

        /// <summary>
        /// CreateFile replaces the file's contents. Errors are swallowed so a failed save never
        /// interrupts the shell.
        /// </summary>
        private static void DumpHistoryFile(IFileCreator fileSystem, string path, IEnumerable<string> history)
        {
            try
            {
                using (var fileStream = fileSystem.CreateFile(new FileProperties() { path = path }))
                {
                    if (fileStream != null)
                    {
                        StreamWriter writer = new StreamWriter(new StreamWrapper(fileStream));

                        foreach (string s in history)
                        {
                            writer.WriteLine(s);
                        }

                        writer.Flush();
                    }
                }
            }
            catch (Exception)
            { }
        }

        public void Dispose()
        {
            // Waits for queued file-system work to finish before returning.
            this.threadPool.ShutdownAndWaitForCompletion();
        }
    }
}
