/*
 * Writes timestamped session log lines to a per-run UTF-8 file named from a sanitized machine name
 * and the start time, creating the directory if needed. The constructor opens the writer and
 * writes a header. Log and its level helpers each format one line, and every write goes through
 * _lock, checks the file size first, and rolls over to a _partN file once the current file reaches
 * the limit. Write errors are swallowed. Dispose writes a closing banner and stops later writes,
 * while the static CleanupOldLogs separately deletes old execution_*.log files.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace FlashTool
{
    /// <summary>
    /// Système de logging UNIFIÉ pour tracer l'exécution complète d'une session Zalvevex MAJ.
    /// Thread-safe, fail-safe (jamais crasher l'app).
    /// </summary>
    public sealed class ExecutionLogger : IDisposable
    {
        private readonly string _logFilePath;
        /// <summary>
        /// _logFilePath stays the first file and is the base for part names, while _currentFilePath
        /// follows rotation and is the file whose size is checked.
        /// </summary>
        private string _currentFilePath;
        private StreamWriter? _writer;
        private bool _disposed = false;
        private readonly long _maxFileSizeBytes;
        private const long DefaultMaxSize = 10 * 1024 * 1024; // 10 MB
        private readonly object _lock = new();

        public ExecutionLogger(string logDirectory, long maxFileSizeBytes = DefaultMaxSize)
        {
            _maxFileSizeBytes = maxFileSizeBytes;

            // ⚠️ IMPERATIF Win7-10: vérifier création dossier
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            var dateTime = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
            var machineTag = BuildMachineTag();
            _logFilePath = Path.Combine(logDirectory, $"execution_{machineTag}_{dateTime}.log");
            _currentFilePath = _logFilePath;

            InitializeWriter();
            WriteHeader();
        }

        private void InitializeWriter()
        {
            lock (_lock)
            {
                _writer?.Close();
                // AutoFlush pushes each write to the file at once, so the size CheckRotation reads
                // from disk stays current. The name only has one-second resolution, and append:
                // true means a second logger started in the same second on the same machine writes
                // into the same file.
                _writer = new StreamWriter(_logFilePath, append: true, Encoding.UTF8)
                {
                    AutoFlush = true
                };
            }
        }

        private void WriteHeader()
        {
            var sb = new StringBuilder();
            sb.AppendLine("═══════════════════════════════════════════════════════════════");
            sb.AppendLine($"  Zalvevex MAJ - Log d'exécution");
            sb.AppendLine($"  Session démarrée: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  Version: {Assembly.GetExecutingAssembly().GetName().Version}");
            sb.AppendLine($"  OS: {Environment.OSVersion}");
            sb.AppendLine($"  .NET: {Environment.Version}");
            sb.AppendLine($"  Machine: {Environment.MachineName}");
            sb.AppendLine($"  Répertoire: {AppDomain.CurrentDomain.BaseDirectory}");
            sb.AppendLine("═══════════════════════════════════════════════════════════════");
            sb.AppendLine();
            WriteDirect(sb.ToString());
        }

        /// <summary>
        /// Écrit une ligne de log avec le niveau donné. Thread-safe via lock interne.
        /// </summary>
        public void Log(string level, string message)
        {
            // Once Dispose has run, lines are dropped here instead of being written.
            if (_disposed) return;

            try
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                var threadId = Thread.CurrentThread.ManagedThreadId.ToString("D3");
                // Gives lines such as "[timestamp] [007] [WARN ] text", with the thread id padded
                // to three digits and the level left-aligned to five characters.
                var logLine = $"[{timestamp}] [{threadId}] [{level,-5}] {message}";

                lock (_lock)
                {
                    // Rotation si fichier trop gros
                    CheckRotation();

                    _writer?.WriteLine(logLine);
                }
            }
            catch (Exception)
            {
                // ⚠️ IMPERATIF: jamais crasher l'app pour un log
            }
        }

        public void Info(string message) => Log("INFO", message);
        public void Warn(string message) => Log("WARN", message);
        public void Error(string message) => Log("ERROR", message);
        /// <summary>
        /// Only the first inner exception's type and message are added; deeper inner exceptions and
        /// its stack trace are not.
        /// </summary>
        public void Error(string message, Exception ex)
        {
            var sb = new StringBuilder();
            sb.AppendLine(message);
            sb.AppendLine($"Exception: {ex.GetType().Name}: {ex.Message}");
            sb.AppendLine($"StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                sb.AppendLine($"InnerException: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            }
            Log("ERROR", sb.ToString());
        }
        public void Debug(string message) => Log("DEBUG", message);

        /// <summary>
        /// Écrit du contenu direct sans format (pour header)
        /// </summary>
        private void WriteDirect(string content)
        {
            if (_disposed) return;
            try
            {
                lock (_lock)
                {
                    // The header and separators also count toward rotation, since they pass
                    // through the same size check.
                    CheckRotation();
                    _writer?.Write(content);
                }
            }
            catch (Exception)
            {
                // Fail-safe
            }
        }

        /// <summary>
        /// Écrit un séparateur de phase dans le log (optionnel).
        /// </summary>
        public void WriteSeparator(string title = "")
        {
            var separator = string.IsNullOrWhiteSpace(title)
                ? "───────────────────────────────────────────────────────────────"
                : $"─────────── {title} ───────────";
            WriteDirect($"\n{separator}\n");
        }

        /// <summary>
        /// Vérifie taille du fichier et crée nouveau fichier si > max (logrotation simple)
        /// </summary>
        private void CheckRotation()
        {
            // The check runs before a write, so one write can push the file past the limit;
            // rotation then happens on the next write. With the 10 MB default, a file of
            // 10,485,760 bytes or more triggers it.
            if (!File.Exists(_currentFilePath)) return;

            var fileInfo = new FileInfo(_currentFilePath);
            if (fileInfo.Length >= _maxFileSizeBytes)
            {
                // Fermer le writer actuel
                _writer?.Close();

                // Créer un nouveau fichier avec suffixe
                var directory = Path.GetDirectoryName(_logFilePath) ?? ".";
                var baseName = Path.GetFileNameWithoutExtension(_logFilePath);
                var ext = Path.GetExtension(_logFilePath);
                // Part numbers start at 2, since the first file has no suffix, and increase until
                // an unused name is found: execution_..._part2.log, then _part3.log.
                var counter = 2;
                string newPath;

                do
                {
                    newPath = Path.Combine(directory, $"{baseName}_part{counter}{ext}");
                    counter++;
                } while (File.Exists(newPath));

                _writer = new StreamWriter(newPath, append: false, Encoding.UTF8)
                {
                    AutoFlush = true
                };
                // Later size checks must look at the new file, otherwise every write would rotate
                // again.
                _currentFilePath = newPath;

                // Écrire un message de continuation
                WriteDirect($"\n[ROTATION] Fichier précédent a atteint {_maxFileSizeBytes / 1024 / 1024} MB, nouveau fichier créé.\n\n");
            }
        }

        /// <summary>
        /// Nettoie les fichiers de logs plus vieux que keepDays
        /// </summary>
        public static void CleanupOldLogs(string logDirectory, int keepDays = 7)
        {
            try
            {
                if (!Directory.Exists(logDirectory)) return;

                // Files are judged by creation time, not last write. With keepDays 7, any file
                // created more than seven days before now is deleted, and a delete that fails is
                // skipped.
                var cutoffDate = DateTime.Now.AddDays(-keepDays);
                var oldFiles = Directory.GetFiles(logDirectory, "execution_*.log");

                foreach (var file in oldFiles)
                {
                    if (new FileInfo(file).CreationTime < cutoffDate)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch (Exception)
            {
                // Fail-safe
            }
        }

        private static string BuildMachineTag()
        {
            // Replaces each character that is not a letter or digit with '-', trims dashes at the
            // ends and upper-cases the rest; "my pc_01" becomes "MY-PC-01". If nothing is left,
            // "UNKNOWN-PC" is used.
            var raw = string.IsNullOrWhiteSpace(Environment.MachineName) ? "UNKNOWN-PC" : Environment.MachineName.Trim();
            var sb = new StringBuilder(raw.Length);

            foreach (var c in raw)
            {
                sb.Append(char.IsLetterOrDigit(c) ? c : '-');
            }

            var sanitized = sb.ToString().Trim('-');
            return string.IsNullOrWhiteSpace(sanitized) ? "UNKNOWN-PC" : sanitized.ToUpperInvariant();
        }

        public void Dispose()
        {
            // A second Dispose returns here. The banner is written before _disposed is set,
            // because WriteDirect ignores writes once it is true.
            if (_disposed) return;
            lock (_lock)
            {
                WriteDirect($"\n═══════════════════════════════════════════════════════════════\n");
                WriteDirect($"  Session terminée: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n");
                WriteDirect($"═══════════════════════════════════════════════════════════════\n");
                _writer?.Flush();
                _writer?.Close();
                _writer = null;
                _disposed = true;
            }
        }
    }
}
