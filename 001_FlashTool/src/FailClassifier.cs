/*
 * Turns the name of a failure zip into a French message for the operator. HumanizeFail first reads
 * the numeric code and checks whether an IMEI appears in the name. It then picks the newest engine
 * log written since the run began and scans its last 120 lines against LogPatterns in array order,
 * where the first needle found chooses the message. If there is no folder, no recent file or no
 * matching needle, or if reading throws, it falls back to fixed wording for codes 262 and 0 and a
 * pointer to the engine's log folder for any other code.
 */
namespace FlashTool;

using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Stateless, with both regexes and the pattern table held in static readonly fields, so concurrent
/// calls from watcher callbacks share nothing mutable.
/// </summary>
public static class FailClassifier
{
    /// <summary>
    /// Anchored at the start, it captures the digits inside the parentheses and needs an underscore
    /// right after them, so "fail(12)_x.zip" matches through IgnoreCase, but "FAIL(crash-exit3)"
    /// and "FAIL(12).zip" do not.
    /// </summary>
    private static readonly Regex CodeRegex = new(@"^FAIL\((\d+)\)_", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// There is no anchor or right boundary, so "IMEI" followed by 15 or more digits anywhere in
    /// the name counts; with 17 digits the first 16 still match.
    /// </summary>
    private static readonly Regex ImeiInNameRegex = new(@"IMEI\d{15,16}", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns a human-friendly message for a FAIL zip name.
    /// Strategy:
    ///   1. Scan the tail of the newest Log-Day log (modified after runStartUtc) for known UNISOC patterns.
    ///   2. Fallback: rule-based message from the code; for FAIL(262) the wording depends on whether an IMEI is in the name.
    /// </summary>
    public static string HumanizeFail(string failZipName, string logDayPath, DateTime runStartUtc)
    {
        // For "FAIL(262)_IMEI123456789012345.zip" the group holds "262". When the name does not
        // match, codeLabel falls back to the whole file name.
        var m = CodeRegex.Match(failZipName);
        var codeLabel = m.Success ? "code " + m.Groups[1].Value : failZipName;

        int code = -1;
        // TryParse rejects a digit run too large for an int, so code stays -1 while codeLabel
        // still shows the digits; -1 reaches only the generic fallback.
        if (m.Success && int.TryParse(m.Groups[1].Value, out var parsed)) code = parsed;

        // This flag only matters for code 262, where it separates "never detected" from "detected,
        // then lost".
        bool imeiAcknowledged = ImeiInNameRegex.IsMatch(failZipName);

        // Try to find the actual reason in the recent Log-Day logs (searching "tail" of newest file.)
        try
        {
            // If the folder is missing, the log scan is skipped rather than throwing, and the
            // name-based fallback is used.
            if (Directory.Exists(logDayPath))
            {
                // Files written up to 2 seconds before runStartUtc still qualify, allowing for a
                // small gap between the clock and file timestamps. Among those, the latest
                // LastWriteTimeUtc wins, and older logs from earlier runs that day are ignored.
                var newest = Directory.GetFiles(logDayPath, "DLFramework_*.log")
                    .Select(f => new FileInfo(f))
                    .Where(fi => fi.LastWriteTimeUtc >= runStartUtc.AddSeconds(-2))
                    .OrderByDescending(fi => fi.LastWriteTimeUtc)
                    .FirstOrDefault();

                // No log touched since the run began means no evidence, so control drops through
                // to the code-based wording.
                if (newest != null)
                {
                    // Last ~120 lines, case-insensitive, to decide on "probable cause" message.
                    var tail = File.ReadLines(newest.FullName)
                        .Reverse().Take(120).Reverse();
                    // Lowercased once here because every needle is lowercase; a needle must start
                    // a word, so "nv" is not found in "environment" nor "format" in "information".
                    var joined = string.Join("\n", tail).ToLowerInvariant();

                    // The first hit in table order wins. A tail that holds both "port open fail"
                    // and "timeout" yields the COM-port message, because that entry comes earlier.
                    foreach (var (needle, human) in LogPatterns)
                    {
                        // Only the start of a needle is bounded, not its end, so "format" also
                        // matches "formatting". The needle is escaped, so "can't open" is matched
                        // literally.
                        if (Regex.IsMatch(joined, "(?<![a-z])" + Regex.Escape(needle)))
                            return $"FAIL ({codeLabel}) — {human}";
                    }
                }
            }
        }
        catch { }

        // Fallback: rule-based from the FAIL code only
        if (code == 262)
        {
            // Without an IMEI in the name the phone was most likely never seen, so the advice
            // covers the key-hold procedure and cabling rather than link stability.
            if (!imeiAcknowledged)
            {
                return "FAIL (262) — Téléphone non détecté ou communication interrompue très tôt. " +
                       "Maintenez Key 4 en branchant le téléphone éteint, câble USB 2.0 directement sur le PC.";
            }
            return "FAIL (262) — Téléphone détecté puis timeout. Connexion USB instable pendant le flash — vérifiez le câble et le port USB.";
        }
        // Code 0 gives no specific cause, so the text lists the general checks.
        if (code == 0)
        {
            return "FAIL (0) — Erreur générique. Vérifiez câble, port USB et pilotes UNISOC.";
        }

        // This covers any other code and any name the code regex did not match, such as a
        // synthetic crash-exit label, shown here in full as codeLabel.
        return $"FAIL ({codeLabel}). Consultez les logs dans Download_R27.24.2301/Bin/Log/";
    }

    // ---- Pattern dictionary for engine log messages ----
    // Each entry is (needle, human message) — needles are lowercase substrings.
    // Ordered from most specific to most generic.
    private static readonly (string needle, string human)[] LogPatterns = new[]
    {
        // -- Driver / Framework startup --
        ("cdlfwdriver startup fail",   "CDLFWDriver Startup Fail — Le driver USB kernel interne du framework UNISOC (Custom Download Firmware Driver) n'a pas pu démarrer sur ce PC. Vérifiez le package Download, les chemins locaux et l'environnement Windows."),
        ("startup fail",               "Startup Fail (0xC0000005) — Crash très précoce du moteur UNISOC. Si les drivers flash sont déjà bons, suspecter aussi CDLFWDriver, l'environnement Windows local ou un package Download non portable."),
        ("0xc0000005",                  "Access Violation (0xC0000005) — Crash très précoce du moteur UNISOC. Si les drivers flash sont déjà bons, suspecter aussi CDLFWDriver et l'environnement local."),
        ("access violation",            "Access Violation — Crash très précoce du moteur UNISOC. Si les drivers flash sont déjà bons, suspecter aussi CDLFWDriver et l'environnement local."),

        // Uart send error is a COM TX failure during flash, not an operator mistake.
        ("ps2257",                  "PS2257 / Uart send error — La liaison série a chuté après détection du téléphone. Vérifiez câble USB, port USB direct, maintien du mode download et stabilité batterie/alimentation."),
        ("uart send error",         "Uart send error — Communication COM perdue pendant le transfert FDL. Le téléphone était détecté, mais la liaison a été interrompue."),

        // BootROM / Handshake failure before FDL1 upload.
        ("handshake",               "Handshake échoué — Maintenez Key 4 enfoncé en branchant le téléphone éteint. Vérifiez le câble."),
        ("brom",                    "Erreur BootROM — Connexion physique instable. Essayez un autre câble USB ou port USB 2.0 direct."),
        ("boot rom",                "Erreur BootROM — Connexion physique instable. Essayez un autre câble USB ou port USB 2.0 direct."),
        // Phone not seen / connection lost
        ("device lost",             "Téléphone déconnecté pendant le flash — Port USB instable. Utilisez un port USB 2.0 directement sur la carte mère."),
        ("disconnect",              "Téléphone déconnecté pendant le flash — Port USB instable. Évitez les hubs USB."),
        ("phone not found",         "Téléphone non trouvé — Vérifiez la procédure Key 4, le câble et les pilotes UNISOC."),
        ("no phone",                "Téléphone non trouvé — Vérifiez câble USB et mode download."),
        // COM port errors
        ("port open fail",          "Port COM occupé ou inaccessible — Fermez ResearchDownload s'il est déjà ouvert, puis réessayez."),
        ("port in use",             "Port COM déjà utilisé par un autre programme — Fermez les autres logiciels UNISOC (SPFlash, ResearchDownload)."),
        ("open port",               "Impossible d'ouvrir le port COM — Vérifiez que le pilote UNISOC est installé et qu'aucun autre logiciel n'utilise le port."),
        ("access denied",           "Accès refusé au port COM — Lancez l'application en tant qu'administrateur."),
        // Transfer errors
        ("timeout",                 "Timeout — Câble USB défectueux ou mauvais port. Essayez un port USB 2.0 différent."),
        ("checksum",                "Erreur de checksum — Firmware corrompu ou transmission USB dégradée. Revérifiez le fichier PAC."),
        ("crc",                     "Erreur CRC — Données corrompues pendant le flash. Essayez un câble USB différent (évitez USB 3.0)."),
        // File / PAC errors
        ("bad header",              "En-tête PAC invalide — Fichier firmware corrompu ou incompatible avec ce modèle."),
        ("signature",               "Vérification de signature échouée — Firmware non signé ou téléphone en mode sécurisé."),
        ("secure",                  "Erreur sécurité — Téléphone potentiellement verrouillé bootloader ou firmware signé refusé."),
        // Flash memory errors
        ("write fail",              "Échec d'écriture — Mémoire flash potentiellement endommagée ou firmware incompatible."),
        ("write error",             "Erreur d'écriture flash — Mémoire potentiellement endommagée."),
        ("read fail",               "Échec de lecture — Connexion instable ou mémoire flash défectueuse."),
        ("read error",              "Erreur de lecture flash — Connexion instable."),
        ("verify fail",             "Vérification post-flash échouée — Mémoire flash endommagée ou firmware incompatible."),
        ("verify error",            "Erreur de vérification — Le firmware flashé ne correspond pas à l'attendu."),
        ("erase fail",              "Échec d'effacement de la mémoire — Problème matériel possible (mémoire flash)."),
        ("erase error",             "Erreur d'effacement — Problème matériel possible."),
        ("erase",                   "Échec effacement mémoire — Problème matériel possible."),
        // Format / partition
        ("format fail",             "Formatage de partition échoué — Mémoire flash potentiellement endommagée."),
        ("format",                  "Erreur de formatage partition."),
        ("partition",               "Erreur de table de partitions — Firmware potentiellement incompatible avec ce modèle."),
        // Loader
        ("loader",                  "Erreur chargement loader — Fichier PAC incompatible ou corrompu."),
        // DAP protocol
        ("dap",                     "Erreur protocole DAP — Connexion physique instable ou firmware incompatible."),
        ("download fail",           "Échec download — Vérifiez câble, port USB et redémarrez l'engine."),
        // NV data (specific to UNISOC)
        ("nv",                      "Erreur écriture NV (données calibration) — Firmware potentiellement incompatible avec ce modèle."),
        // Modem partition
        ("modem",                   "Erreur partition modem — Firmware possiblement incompatible."),
        // Power issues
        ("low power",               "Alimentation insuffisante — Branchez le câble sur un port USB directement sur le PC (pas de hub), ou chargez légèrement la batterie."),
        ("power",                   "Problème d'alimentation — Utilisez un port USB directement sur la carte mère."),
        // File not found
        ("no such file",            "Fichier PAC introuvable — Vérifiez que le firmware est bien présent dans le dossier Firmware/."),
        ("file not found",          "Fichier firmware introuvable — Vérifiez l'intégrité du package."),
        ("can't open",              "Impossible d'ouvrir le fichier firmware — Vérifiez les droits d'accès et l'intégrité du package."),
        // Generic UNISOC end-of-cycle markers
        ("finish failed",           "Flash échoué (Finish Failed)."),
        ("end fail",                "Flash échoué."),
    };
}
