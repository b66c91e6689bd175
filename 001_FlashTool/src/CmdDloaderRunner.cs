/*
 * Runs an external downloader executable against a PAC file, streams its output live, and
 * classifies the run from that text. RunAsync builds the arguments and starts the process with
 * both streams redirected into one shared buffer. It waits up to the timeout plus five seconds,
 * then checks success markers first (pulling out IMEI and COM), then failure markers (mapped
 * through FailPatterns to a message and a retryable flag), and finally falls back on the exit
 * code. A retryable failure starts another attempt after a two-second pause. Each path that ends
 * normally stores an ExecutionInfo in LastExecution and raises OnComplete once, while cancellation
 * and startup errors throw instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace FlashTool
{
    /// <summary>
    /// Wrapper robuste pour CmdDloader.exe (Spreadtrum/Unisoc tool officiel)
    /// Capture complète stdout + stderr, retry automatique, parsing fiable
    /// </summary>
    public sealed class CmdDloaderRunner : IDisposable
    {
        /// <summary>
        /// Holds the child process only while an attempt is running and is reset to null in the
        /// finally block, so Dispose can kill a run that is still in progress.
        /// </summary>
        private Process? _process;
        /// <summary>
        /// Cleared at the start of every attempt, so the parsers and RawOutput only ever see the
        /// text of the latest attempt.
        /// </summary>
        private readonly StringBuilder _stdout = new();
        private readonly StringBuilder _stderr = new();

        /// <summary>
        /// Receives the echoed command line, every output line, and the [EXIT], [FAIL-DETAIL] and
        /// [RETRY] notes. If a handler throws while a reader is running, ReadOutputAsync's catch
        /// ends the reading of that stream.
        /// </summary>
        public event Action<string>? OnOutput;                    // temps réel
        /// <summary>
        /// Raised at most once per RunAsync call. It is not raised when the call throws, for
        /// example on a missing file, a failed start or cancellation.
        /// </summary>
        public event Action<bool, string, string?, string?>? OnComplete; // success, summary, IMEI, COM

        /// <summary>
        /// Stays null after a call that throws, because RunAsync clears it before the first
        /// attempt.
        /// </summary>
        public ExecutionInfo? LastExecution { get; private set; }
        /// <summary>
        /// Overwritten on each attempt. It holds the display form produced by QuoteForDisplay, not
        /// the exact string passed to the process.
        /// </summary>
        public string? LastCommandLine { get; private set; }

        /// <summary>
        /// Loops over attempts until a result is reached. Only a failure whose FailInfo is
        /// retryable starts a new attempt, so countRetries = 2 allows at most three runs. Timeouts,
        /// success and unclassified outcomes end the loop on their first occurrence.
        /// </summary>
        public async Task RunAsync(
            string cmdDloaderExe,
            string pacPath,
            string? port = null,
            int timeoutSec = 600,
            int countRetries = 0,
            CancellationToken ct = default)
        {
            // Both checks run before any OnOutput or OnComplete call, so a bad path surfaces only
            // as an exception.
            if (!File.Exists(cmdDloaderExe))
                throw new FileNotFoundException("CmdDloader.exe not found: " + cmdDloaderExe);
            if (!File.Exists(pacPath))
                throw new FileNotFoundException("PAC file not found: " + pacPath);

            int retryCount = 0;
            LastExecution = null;

            while (true)
            {
                // Also catches a cancellation that arrives between the end of a retry delay and
                // the start of the next attempt.
                ct.ThrowIfCancellationRequested();

                _stdout.Clear();
                _stderr.Clear();

                var args = new List<string> { "-Pac", pacPath };

                // Port optionnel — si null/empty = auto-detect (CmdDloader gère)
                var portArg = string.IsNullOrWhiteSpace(port) ? "0" : port;
                // A port that is null, empty or whitespace becomes "0"; any other value is passed
                // through unchanged.
                args.AddRange(new[] { "-Port", portArg });

                // Timeout : CmdDloader accepte un timeout en ms
                var timeoutMs = timeoutSec * 1000;
                // For example, timeoutSec = 600 sends "-Timeout 600000".
                args.AddRange(new[] { "-Timeout", timeoutMs.ToString() });

                var displayCmd = cmdDloaderExe + " " + string.Join(" ", args.ConvertAll(QuoteForDisplay));
                LastCommandLine = displayCmd;
                // The echo goes only to OnOutput and is never appended to _stdout, so the parsers
                // never see the argument text.
                ReportOutput($"[CMD] {displayCmd}");

                var psi = new ProcessStartInfo
                {
                    FileName = cmdDloaderExe,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(cmdDloaderExe)
                };

                // ArgumentList lets the runtime quote each argument, so a PAC path with spaces
                // reaches the tool as one argument whatever QuoteForDisplay shows.
                foreach (var a in args) psi.ArgumentList.Add(a);

                try
                {
                    // If the start fails, the exception leaves RunAsync after the finally block,
                    // with no OnComplete and LastExecution still null.
                    _process = Process.Start(psi) ?? throw new Exception("Failed to start CmdDloader.exe");

                    // Both readers start at once, so neither redirected pipe can fill up and stall
                    // the child while the other is being drained.
                    var readers = Task.WhenAll(ReadOutputAsync(_process.StandardOutput), ReadOutputAsync(_process.StandardError));

                    // The token only stops the task from starting. Once running, WaitForExit keeps
                    // waiting, e.g. 605000 ms for timeoutSec = 600, and its bool result is ignored
                    // here.
                    var exitedTask = Task.Run(() => _process.WaitForExit(timeoutMs + 5000), ct);

                    // The delay task never finishes unless ct is cancelled. So cancellation also
                    // lands in the else branch below, which kills the process and then throws
                    // OperationCanceledException instead of reporting a timeout.
                    var completed = await Task.WhenAny(exitedTask, Task.Delay(Timeout.Infinite, ct));

                    // WaitForExit returning false still completes exitedTask, so HasExited is what
                    // separates a real exit from an expired wait.
                    if (completed == exitedTask && _process.HasExited)
                    {
                        // The output is parsed only once both streams have been read to their end.
                        await readers;
                        // Read only after HasExited is true, since ExitCode is unavailable before
                        // the process ends.
                        var exitCode = _process.ExitCode;
                        ReportOutput($"[EXIT] Code {exitCode}");

                        // No lock is needed here because both readers have finished appending.
                        var output = _stdout.ToString();

                        // SUCCÈS
                        if (ParsePassFromOutput(output, out var imei, out var com))
                        {
                            // imei and com start as empty strings in ParsePassFromOutput, so a
                            // pass without them gives a summary such as "SUCCESS — IMEI  — ".
                            var success = BuildExecutionInfo(true, $"SUCCESS — IMEI {imei} — {com}", imei, com, false, output, exitCode);
                            LastExecution = success;
                            OnComplete?.Invoke(true, success.Summary, success.Imei, success.Com);
                            break;
                        }

                        // ÉCHEC
                        if (ParseFailFromOutput(output))
                        {
                            // Called only after ParseFailFromOutput matched, so the detail is
                            // looked up only for output already judged a failure.
                            var failInfo = ParseFailInfo(output);
                            var errorCode = failInfo.Code;
                            var message = failInfo.Message;

                            // With no SW code the concatenation starts with a space, which Trim
                            // removes.
                            if (!string.IsNullOrWhiteSpace(errorCode) || !string.IsNullOrWhiteSpace(message))
                                ReportOutput(("[FAIL-DETAIL] " + errorCode + " " + message).Trim());

                            // Example with countRetries = 1: a first retryable failure logs
                            // "[RETRY] 1/1"; a second failure then falls through to the final
                            // report as "Attempt 2".
                            if (retryCount < countRetries && failInfo.Retryable)
                            {
                                retryCount++;
                                ReportOutput($"[RETRY] {retryCount}/{countRetries} — transient error ({errorCode ?? "n/a"})");
                                // The delay observes ct, so cancelling during the pause throws
                                // instead of retrying.
                                await Task.Delay(2000, ct);
                                // The finally block still runs before the loop restarts, disposing
                                // this attempt's process and clearing _process.
                                continue;
                            }

                            var errorPrefix = string.IsNullOrWhiteSpace(errorCode) ? "FAIL" : "FAIL — " + errorCode;
                            var errorDetail = string.IsNullOrWhiteSpace(message) ? "See logs for details." : message;
                            // Example: code SW2276 with no known pattern and no header gives "FAIL
                            // — SW2276 — See logs for details. (Attempt 1)".
                            var fail = BuildExecutionInfo(false, $"{errorPrefix} — {errorDetail} (Attempt {retryCount + 1})",
                                null, null, failInfo.Retryable, output, exitCode);
                            LastExecution = fail;
                            OnComplete?.Invoke(false, fail.Summary, fail.Imei, fail.Com);
                            break;
                        }

                        // Pas de marqueur détecté
                        // CmdDloader inclut aussi "Finish Successful" — double check
                        if (!output.Contains("Download Result = Passed", StringComparison.OrdinalIgnoreCase) &&
                            !output.Contains("Finish Successful", StringComparison.OrdinalIgnoreCase) &&
                            !output.Contains("Result: 0", StringComparison.OrdinalIgnoreCase))
                        {
                            // Reached when neither parser matched. Since the pass check already
                            // failed, the first two markers are absent here, so only output
                            // holding "Result: 0" without "OnEnd" skips this branch.
                            var unknown = BuildExecutionInfo(false, $"No success marker found (see logs). EXIT {exitCode}. Make sure 'Download Result = Passed' appears in output.",
                                null, null, false, output, exitCode);
                            LastExecution = unknown;
                            OnComplete?.Invoke(false, unknown.Summary, unknown.Imei, unknown.Com);
                            break;
                        }

                        // Sinon, le code de sortie décide
                        var completionText = exitCode == 0 ? "Completed (check logs)" : $"EXIT {exitCode}";
                        // That "Result: 0" case is decided by the exit code: exit 0 reports
                        // success as "Completed (check logs)", and exit 3 reports failure as "EXIT
                        // 3".
                        var done = BuildExecutionInfo(exitCode == 0, completionText, null, null, false, output, exitCode);
                        LastExecution = done;
                        OnComplete?.Invoke(exitCode == 0, done.Summary, done.Imei, done.Com);
                        break;
                    }
                    else
                    {
                        // Kills the whole process tree. Errors are ignored, since the process may
                        // have exited between the wait and this call.
                        try { _process.Kill(true); } catch { }
                        // On cancellation the method throws after the kill, so no timeout result
                        // is stored or reported.
                        ct.ThrowIfCancellationRequested();
                        string partialOutput;
                        // The readers were not awaited on this path and may still be appending,
                        // hence the lock.
                        lock (_stdout) partialOutput = _stdout.ToString();
                        // int.MinValue stands in for an exit code that was never read. The result
                        // is marked retryable, but this path ends the loop without another
                        // attempt.
                        var timeoutInfo = BuildExecutionInfo(false, $"Timeout ({timeoutSec}s)", null, null, true, partialOutput, int.MinValue);
                        LastExecution = timeoutInfo;
                        OnComplete?.Invoke(false, timeoutInfo.Summary, timeoutInfo.Imei, timeoutInfo.Com);
                        break;
                    }
                }
                finally
                {
                    // Runs on every attempt, including retries, so each attempt starts with a
                    // fresh process.
                    _process?.Dispose();
                    _process = null;
                }
                break;
            }
        }

        /// <summary>
        /// Both stdout and stderr are read through this method into _stdout, so all parsers see
        /// stderr lines as well; the two readers append under a lock. OnOutput is raised on
        /// thread-pool threads, so UI handlers must marshal back themselves.
        /// </summary>
        private async Task ReadOutputAsync(StreamReader reader)
        {
            try
            {
                string? line;
                // ReadLineAsync returns null at end of stream, which ends the loop once the child
                // closes that pipe.
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    lock (_stdout) _stdout.AppendLine(line);
                    ReportOutput(line);
                }
            }
            catch { }
        }

        // ─── PARSING SUCCÈS ─────────────────────────────────────────
        private bool ParsePassFromOutput(string output, out string? imei, out string? com)
        {
            // Empty strings rather than null are returned for a missing IMEI or COM.
            imei = "";
            com = "";

            // Vérifier d'abord si on est en succès
            if (!output.Contains("Download Result = Passed", StringComparison.OrdinalIgnoreCase) &&
                !output.Contains("Finish Successful", StringComparison.OrdinalIgnoreCase) &&
                !(output.Contains("Result: 0", StringComparison.OrdinalIgnoreCase) && output.Contains("OnEnd", StringComparison.OrdinalIgnoreCase)))
                return false;

            // Pattern 1: IMEI: XXXXXXXXXXXXXXX
            var m = System.Text.RegularExpressions.Regex.Match(output,
                @"IMEI\s*[=:]\s*(\d{15,16})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The second pattern accepts forms like "IMEI (ID: 123456789012345" or "IMEI
            // 123456789012345". None of the patterns ends on a word boundary, so a longer digit
            // run yields its first 16 digits.
            if (!m.Success)
                m = System.Text.RegularExpressions.Regex.Match(output,
                    @"IMEI\s+(?:\(ID:|[:\s]+)?\s*(\d{15,16})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!m.Success)
                m = System.Text.RegularExpressions.Regex.Match(output,
                    @"(?:ReadIMEI|IMEI_?VALUE)\s*[:\s=]+\s*(\d{15,16})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Regex.Match returns the earliest match in the whole output, so with several IMEI
            // lines the first one wins.
            if (m.Success)
                imei = m.Groups[1].Value;

            // Port COM : PORT:COM15, COM15, etc.
            var pm = System.Text.RegularExpressions.Regex.Match(output,
                @"PORT\s*[=:]\s*(COM\d{1,3})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The fallback captures only the digits, while the first pattern captures "COM15"
            // whole, in whatever case the output wrote it.
            if (!pm.Success)
                pm = System.Text.RegularExpressions.Regex.Match(output,
                    @"\bCOM(\d{1,3})\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Examples: "port:com7" captures "com7", which becomes "COM7"; "via COM15" captures
            // "15", which becomes "COM15".
            if (pm.Success)
                com = pm.Groups[1].Value.Contains("COM", StringComparison.OrdinalIgnoreCase) ? pm.Groups[1].Value.ToUpper() : "COM" + pm.Groups[1].Value;

            // Returns true once a success marker is present, even if no IMEI or COM was found.
            return true;
        }

        // ─── PARSING ÉCHEC ──────────────────────────────────────────
        // Patterns d'échec connus (pattern, message, retryable)
        private static readonly (string Pattern, string Message, bool Retryable)[] FailPatterns = new[]
        {
            ("cdlfwdriver startup fail", "CDLFWDriver Startup Fail — Le moteur UNISOC n'a pas pu démarrer son driver USB kernel (Custom Download Firmware Driver) sur ce PC. Vérifier l'environnement Windows local, les composants du package Download et la portabilité des fichiers .ini.", false),
            ("startup fail", "Startup Fail (0xC0000005) — Crash natif de CmdDloader au démarrage du téléchargement. Si les drivers sont déjà en 4.21.39.134, suspecter aussi CDLFWDriver (driver USB kernel UNISOC), le firmware/PAC, le mode téléphone et le port COM.", false),
            ("access violation", "Access Violation (0xC0000005) — Crash natif de CmdDloader. Vérifier le firmware/PAC, le mode téléphone et le port COM.", false),
            ("0xc0000005", "Erreur fatale 0xC0000005 — Crash natif de CmdDloader. Vérifier le firmware/PAC, le mode téléphone et le port COM.", false),
            ("ps2257", "PS2257 / Uart send error — La communication série avec le téléphone s'est interrompue après le démarrage FDL. Suspect principal: câble/port USB instable, faux contact batterie ou téléphone qui quitte le mode download.", true),
            ("uart send error", "Uart send error — La liaison COM a chuté pendant l'envoi au téléphone, après détection et chargement du packet. Vérifier câble, port USB direct, maintien du mode download et stabilité d'alimentation.", true),
            ("check baud time out", "Baud timeout — Maintenez Key 4 enfoncé en branchant le téléphone éteint. Vérifiez le câble.", true),
            ("baud", "Erreur baud — Connexion initiale échouée. Maintenez Key 4 en branchant le téléphone.", true),
            ("no phone found", "Téléphone non trouvé — Vérifiez la procédure Key 4, le câble et les pilotes UNISOC.", true),
            ("phone not found", "Téléphone non trouvé — Vérifiez câble et mode download.", true),
            ("connect failed", "Connexion initiale échouée — Essayez un autre câble ou port USB 2.0.", true),
            ("insert device", "Téléphone non connecté — Branchez le téléphone en mode download (Key 4).", true),
            ("device lost", "Téléphone déconnecté pendant le flash — Port USB instable. Évitez les hubs USB.", true),
            ("port open fail", "Port COM occupé — Fermez tout autre logiciel UNISOC (SPFlash, ResearchDownload) et réessayez.", false),
            ("port in use", "Port COM déjà utilisé — Fermez les autres logiciels UNISOC et réessayez.", false),
            ("access denied", "Accès refusé au port COM — Lancez l'application en tant qu'administrateur.", false),
            ("time out", "Timeout — Connexion perdue pendant le flash. Essayez un port USB 2.0 différent.", true),
            ("timeout", "Timeout — Connexion perdue pendant le flash. Essayez un port USB 2.0 différent.", true),
            ("checksum error", "Erreur checksum — Données corrompues. Évitez USB 3.0, essayez un autre câble.", false),
            ("checksum", "Erreur CRC/checksum — Transmission USB dégradée. Essayez un câble USB 2.0.", false),
            ("crc", "Erreur CRC — Données corrompues. Essayez un câble USB différent.", false),
            ("bad header", "En-tête PAC invalide — Firmware corrompu ou incompatible avec ce modèle.", false),
            ("signature", "Vérification de signature échouée — Téléphone en mode sécurisé ou firmware non autorisé.", false),
            ("secure download fail", "Echec download sécurisé — Bootloader verrouillé ou firmware non signé.", false),
            ("write nv fail", "Echec écriture NV — Firmware possiblement incompatible avec ce modèle.", false),
            ("write fail", "Echec d'écriture flash — Mémoire flash potentiellement endommagée.", false),
            ("write error", "Erreur écriture flash — Mémoire potentiellement endommagée.", false),
            ("read fail", "Echec lecture — Connexion instable ou mémoire flash défectueuse.", false),
            ("verify fail", "Vérification post-flash échouée — Mémoire flash endommagée ou firmware incompatible.", false),
            ("verify error", "Erreur vérification post-flash.", false),
            ("erase flash fail", "Echec effacement flash — Problème matériel possible (mémoire flash).", false),
            ("erase fail", "Echec effacement — Problème matériel possible.", false),
            ("format fail", "Formatage de partition échoué — Mémoire flash potentiellement endommagée.", false),
            ("partition error", "Erreur table de partitions — Firmware potentiellement incompatible.", false),
            ("boot from flash rom fail", "Erreur BootROM — Connexion physique instable. Essayez un câble USB 2.0 directement sur la carte mère.", false),
            ("brom error", "Erreur BootROM — Connexion physique instable. Essayez un autre câble.", false),
            ("loader", "Erreur chargement loader — Fichier PAC incompatible ou corrompu.", false),
            ("dap error", "Erreur protocole DAP — Connexion instable ou firmware incompatible.", false),
            ("download fail", "Echec download — Vérifiez câble, port USB et redémarrez l'application.", false),
            ("low power", "Alimentation insuffisante — Utilisez un port USB directement sur le PC (pas de hub).", false)
        };

        /// <summary>
        /// Called only after ParsePassFromOutput returned false, so output with both a pass marker
        /// and a fail marker is always treated as a success.
        /// </summary>
        private bool ParseFailFromOutput(string output)
        {
            if (output.Contains("Download Result = Failed", StringComparison.OrdinalIgnoreCase)) return true;
            if (output.Contains("Startup Fail", StringComparison.OrdinalIgnoreCase)) return true;
            // Matches forms such as "FAIL(3)" or "fail ( 12 )".
            if (System.Text.RegularExpressions.Regex.IsMatch(output, @"FAIL\s*\(\s*\d+\s*\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            if (output.Contains("Finish Failed", StringComparison.OrdinalIgnoreCase)) return true;
            if (output.Contains("Result: 1", StringComparison.OrdinalIgnoreCase) &&
                output.Contains("OnEnd", StringComparison.OrdinalIgnoreCase)) return true;
            // Matches a single line with three bracketed fields followed by "Failed" or "ERROR",
            // e.g. "[a][b][c] Step Failed". The dot does not cross newlines, so all of it must sit
            // on one line.
            if (System.Text.RegularExpressions.Regex.IsMatch(output, @"\[.*?\]\[.*?\]\[.*?\]\s+.*(Failed|failed|ERROR)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            // Fallback tolérant : on cherche un mot-clé FAIL générique mais pas l'inverse (success != fail)
            if (output.Contains("FAIL", StringComparison.OrdinalIgnoreCase) &&
                !output.Contains("Finish Successful", StringComparison.OrdinalIgnoreCase)) return true;
            // Reached only when no form of "fail" appears anywhere. The "Finish Successful"
            // exclusion above never applies from RunAsync, since that marker would already have
            // counted as a pass.
            return false;
        }

        /// <summary>
        /// Used only to build the logged command line. For example, C:\My Files\a.pac is shown as
        /// "C:\\My Files\\a.pac".
        /// </summary>
        private static string QuoteForDisplay(string value)
        {
            // Null or empty values are shown as a pair of quotes so that the empty argument stays
            // visible.
            if (string.IsNullOrEmpty(value)) return "\"\"";
            if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Returns the SW code, a message and a retryable flag. Any exception during matching gives
        /// a generic, non-retryable result.
        /// </summary>
        private FailInfo ParseFailInfo(string output)
        {
            try
            {
                // Code d'erreur SPRD standardisé (ex. [SW2276])
                var spCodeMatch = System.Text.RegularExpressions.Regex.Match(output, @"\[(SW\d{3,5})\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Example: "[sw2276]" yields "SW2276". Only the first bracketed code in the output
                // is used.
                var errorCode = spCodeMatch.Success ? spCodeMatch.Groups[1].Value.ToUpperInvariant() : null;

                // Error message extrait depuis ligne Download Result = Failed
                var errMsgMatch = System.Text.RegularExpressions.Regex.Match(output, @"Download\s+Result\s*=\s*Failed\s*;\s*Error\s+Messag(?:e)?\s*=\s*(.+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Accepts both "Error Messag =" and "Error Message =". The capture runs to the end
                // of the line and then loses surrounding whitespace and trailing semicolons, so
                // "Check baud time out;" becomes "Check baud time out".
                var errHeader = errMsgMatch.Success ? errMsgMatch.Groups[1].Value.Trim().TrimEnd(';') : string.Empty;
                // Lowercased because every FailPatterns entry is lowercase and Contains compares
                // ordinally.
                var combined = (errHeader + "\n" + output).ToLowerInvariant();

                // Matcher les patterns connus
                foreach (var (pattern, message, retryable) in FailPatterns)
                {
                    // Table order decides, so specific entries come before broad ones. "Check baud
                    // time out" hits its own retryable entry before the generic "baud" or "time
                    // out" entries. The search covers the whole output, so a word such as "crc" in
                    // any line selects its entry.
                    if (combined.Contains(pattern))
                        return new FailInfo(errorCode, message, retryable);
                }

                // Si pas de pattern reconnu, retourner générique avec le message complet
                var defaultMessage = string.IsNullOrWhiteSpace(errHeader)
                    ? "Voir les logs pour détails."
                    : errHeader;
                // When no table entry matched, only code SW2276 makes the failure retryable.
                var isRetryableCode = string.Equals(errorCode, "SW2276", StringComparison.OrdinalIgnoreCase);
                return new FailInfo(errorCode, defaultMessage, isRetryableCode);
            }
            catch
            {
                // Uses the same generic message as the unmatched case, but with no code and no
                // retry.
                return new FailInfo(null, "Voir les logs pour détails.", false);
            }
        }

        /// <summary>
        /// Invokes handlers synchronously on whichever thread called it: the RunAsync continuation
        /// or a reader.
        /// </summary>
        private void ReportOutput(string message)
        {
            OnOutput?.Invoke(message);
        }

        /// <summary>
        /// Code is null when no [SW…] tag was found. Retryable is the only field that drives the
        /// retry loop.
        /// </summary>
        private sealed record FailInfo(string? Code, string Message, bool Retryable);

        /// <summary>
        /// The flags are computed from the summary together with the raw output. For example, a
        /// timeout summary "Timeout (600s)" contains "timeout", so IndicatesTransientConnectionLoss
        /// is true even with empty output.
        /// </summary>
        private static ExecutionInfo BuildExecutionInfo(
            bool success,
            string summary,
            string? imei,
            string? com,
            bool retryable,
            string rawOutput,
            int exitCode)
        {
            var combined = (summary + "\n" + rawOutput).ToLowerInvariant();
            // Any occurrence of "insert device" counts, whatever the rest of the line says.
            var hadDeviceInsertion =
                combined.Contains("insert device");
            // Either phrase means the tool reached packet loading before the run ended.
            var hadPacketLoading =
                combined.Contains("start loading packet") ||
                combined.Contains("loading packet progress");
            // Because the summary is included, the table messages that contain "Timeout" also set
            // this flag.
            var transientCommLoss =
                combined.Contains("ps2257") ||
                combined.Contains("uart send error") ||
                combined.Contains("device lost") ||
                combined.Contains("open port fail") ||
                combined.Contains("port open fail") ||
                combined.Contains("timeout") ||
                combined.Contains("time out") ||
                combined.Contains("remove device");

            return new ExecutionInfo(
                success,
                summary,
                imei,
                com,
                retryable,
                transientCommLoss,
                hadDeviceInsertion,
                hadPacketLoading,
                exitCode,
                rawOutput);
        }

        /// <summary>
        /// Kills the process tree only if a run is still in progress, ignoring errors from a
        /// process that exits at the same moment.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_process != null && !_process.HasExited)
                    _process.Kill(true);
            }
            catch { }
            // After a finished RunAsync, _process is already null, so this does nothing.
            _process?.Dispose();
        }

        /// <summary>
        /// ExitCode is int.MinValue when the run timed out before an exit code could be read.
        /// </summary>
        public sealed record ExecutionInfo(
            bool Success,
            string Summary,
            string? Imei,
            string? Com,
            bool Retryable,
            bool IndicatesTransientConnectionLoss,
            bool HadDeviceInsertion,
            bool HadPacketLoading,
            int ExitCode,
            string RawOutput);
    }
}
