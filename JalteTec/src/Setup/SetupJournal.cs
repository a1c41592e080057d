/*
 * Keeps an in-memory setup log capped at Limit characters and mirrors it to the first candidate
 * file that accepts it. Each Write scrubs user-profile paths and appends a timestamped line to
 * memory, and also to the file once one is in use. While no file is in use, Write tries the
 * remaining candidates in order, so a file that fails later is replaced by the next candidate.
 * Text is what the error window and Export show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace JalteTec.Setup
{
    sealed class SetupJournal
    {
        const int Limit = 131072;
        readonly StringBuilder memory = new StringBuilder();
        readonly Action<string, string> append;
        readonly Func<string, string> read;
        readonly Queue<string> candidates;
        readonly string userProfile;
        internal string SavedPath { get; private set; }
        internal string Text { get { return memory.ToString(); } }

        internal SetupJournal(IEnumerable<string> paths, string profile = null, Action<string, string> writer = null, Func<string, string> reader = null)
        {
            candidates = new Queue<string>(paths); append = writer ?? AppendFile; read = reader ?? ReadFile;
            userProfile = profile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        /// <summary>
        /// The UTC timestamp plus a new GUID give each call a different file name.
        /// </summary>
        internal static string FreshPath(string root) { return Path.Combine(root, "JalteTec", "Logs", "setup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".log"); }
        /// <summary>
        /// A missing file, or one larger than 262144 bytes, reads as empty and so is not prepended.
        /// </summary>
        static string ReadFile(string path) { var f = new FileInfo(path); return !f.Exists || f.Length > 262144 ? "" : File.ReadAllText(path, Encoding.Unicode); }
        static void AppendFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(stream, Encoding.Unicode)) { writer.Write(text); writer.Flush(); stream.Flush(true); }
        }
        /// <summary>
        /// First replaces the known profile folder, ignoring case, then any drive:\Users\ segment
        /// up to a backslash, whitespace, quote or angle bracket. For example,
        /// C:\Users\someone\Temp becomes %USERPROFILE%\Temp.
        /// </summary>
        internal string Clean(string text)
        {
            text = text ?? "";
            if (!string.IsNullOrEmpty(userProfile)) { text = Regex.Replace(text, Regex.Escape(userProfile), "%USERPROFILE%", RegexOptions.IgnoreCase); }
            return Regex.Replace(text, @"(?i)[A-Z]:\\Users\\[^\\\s\r\n""<>]+", "%USERPROFILE%");
        }
        internal void Write(string step, string message)
        {
            var line = DateTime.UtcNow.ToString("O") + " [" + step + "] " + Clean(message) + "\r\n";
            // Lines over 4096 characters are cut and marked. When the new line would push memory
            // past Limit, the oldest characters are dropped: with 131000 in memory and a
            // 100-character line, the first 28 go.
            if (line.Length > 4096) { line = line.Substring(0, 4096) + " [truncated]\r\n"; }
            if (memory.Length + line.Length > Limit) { memory.Remove(0, Math.Min(memory.Length, memory.Length + line.Length - Limit)); }
            memory.Append(line);
            if (SavedPath != null) { try { append(SavedPath, line); } catch { SavedPath = null; } }
            while (SavedPath == null && candidates.Count > 0)
            {
                var path = candidates.Dequeue(); if (string.IsNullOrWhiteSpace(path)) { continue; }
                try
                {
                    var existing = read(path); var unsaved = memory.ToString();
                    // Earlier file content is put first only when it fits under Limit together
                    // with the current memory.
                    if (!string.IsNullOrEmpty(existing) && memory.Length + existing.Length <= Limit) { memory.Insert(0, Clean(existing)); }
                    // The file gets the memory as it was before its own text was put first: every
                    // line of this session, also when an earlier file failed mid-session.
                    append(path, unsaved);
                    SavedPath = path;
                }
                catch { }
            }
        }
        /// <summary>
        /// Writes Text as UTF-8 without a byte order mark, whereas the log file itself is written
        /// in UTF-16.
        /// </summary>
        internal void Export(string path) { File.WriteAllText(path, Text, new UTF8Encoding(false)); }
    }
}
