/*
 * Turns flash-failure symptoms into a verdict on whether outdated UNISOC drivers are the likely
 * cause. AnalyzeDriverIssue adds or subtracts points per indicator and appends text to the
 * Evidence and Recommendations lists of one DiagnosticResult. The raw total then sets the
 * suspected flag and the severity, and the clamped total becomes the displayed percentage.
 * GenerateReport only formats a finished result. Indicators are evaluated in a fixed order because
 * later steps read flags set by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FlashTool;

/// <summary>
/// Diagnostic avancé pour distinguer les problèmes causés par drivers obsolètes
/// vs autres causes possibles lors du flash.
/// </summary>
public static class DriverDiagnostic
{
    /// <summary>
    /// Unknown is 0, so a freshly built DiagnosticResult reports Unknown until AnalyzeDriverIssue
    /// assigns a severity.
    /// </summary>
    public enum DiagnosticSeverity
    {
        Unknown = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Critical = 4
    }

    /// <summary>
    /// Analyse les symptômes et détermine si les drivers obsolètes sont la cause probable
    /// Retourne un objet DiagnosticResult avec score de certitude et recommandations
    /// </summary>
    public static DiagnosticResult AnalyzeDriverIssue(
        string? driverVersion,
        DateTime? driverDate,
        string? lastErrorMessage,
        bool hasFlashSucceededBefore,
        bool isUsbDetected,
        bool? isUacEnabled = null,
        string? comparativeEnvironmentHint = null)
    {
        var analysis = new DiagnosticResult();
        // Points are added or removed step by step. Version: +40 obsolete or −30 healthy. Error:
        // +30, +5 or +15. USB: ±10. History: +10. Date: +10. The total therefore runs from −40 to
        // 100.
        var certaintyScore = 0;

        // === INDICATEUR 1: Version du driver ===
        if (!string.IsNullOrEmpty(driverVersion))
        {
            // Any version string that cannot be parsed also counts as obsolete here, earning the
            // full 40 points.
            if (IsObsoleteDriverVersion(driverVersion))
            {
                certaintyScore += 40;
                analysis.Evidence.Add($"✅ CRITIQUE: Driver obsolète détecté (v{driverVersion})");
                analysis.Evidence.Add("   → Version v4.20.42.134 (10/14/2020) contient un bug Access Violation");
                analysis.Evidence.Add("   → Version requise: v4.21.39.134 (09/30/2021) ou ultérieure");
            }
            else
            {
                // Set only when a version is supplied and passes the minimum check; with no
                // version the flag stays false and Startup Fail is scored as a driver fault.
                analysis.DriversAppearHealthy = true;
                analysis.Evidence.Add($"✅ Driver à jour détecté (v{driverVersion})");
                analysis.Recommendations.Add("Les drivers ne sont pas obsolètes. Chercher autre cause.");
                certaintyScore -= 30;
            }
        }

        // === INDICATEUR 2: Erreur Startup Fail ===
        if (!string.IsNullOrEmpty(lastErrorMessage))
        {
            if (IsStartupFailError(lastErrorMessage))
            {
                // Relies on the version step having already run. With healthy drivers a Startup
                // Fail adds only 5 points, and the flag set here drives the later UAC and
                // Low-severity advice.
                if (analysis.DriversAppearHealthy)
                {
                    analysis.StartupFailWithHealthyDrivers = true;
                    certaintyScore += 5;
                    analysis.Evidence.Add("✅ CRITIQUE: Erreur 'Startup Fail' détectée (0xC0000005)");
                    analysis.Evidence.Add("   → Access Violation native dans CmdDloader.exe");
                    analysis.Evidence.Add("   → Les drivers flash étant déjà en 4.21.39.134, cette erreur ne suffit plus à accuser les drivers.");
                    analysis.Evidence.Add("   → Si le message 'CDLFWDriver Startup Fail' apparaît aussi dans l'outil UNISOC brut, c'est le driver USB kernel interne du framework (Custom Download Firmware Driver) qui ne démarre pas sur ce PC.");
                    analysis.Evidence.Add("   → Le point clé devient le stade de handshake USB/COM atteint avant le crash.");
                    analysis.Recommendations.Add("Comparer l'environnement Windows local avec un PC de référence qui flashe correctement.");
                    analysis.Recommendations.Add("Tester aussi le moteur Download depuis un chemin local simple après nettoyage des fichiers .ini si 'CDLFWDriver Startup Fail' apparaît.");
                    analysis.Recommendations.Add("Vérifier en priorité le handshake USB/COM, le mode téléphone et les différences de sécurité système.");
                    analysis.Recommendations.Add("Faire un test en mode sans échec si vous suspectez un conflit logiciel ou de sécurité sur Windows normal.");
                }
                else
                {
                    // Without a healthy-driver reading, the same error weighs 30 points toward
                    // obsolete drivers.
                    certaintyScore += 30;
                    analysis.Evidence.Add("✅ CRITIQUE: Erreur 'Startup Fail' détectée (0xC0000005)");
                    analysis.Evidence.Add("   → Cette erreur est caractéristique du bug dans v4.20.42.134");
                    analysis.Evidence.Add("   → Access Violation dans CmdDloader.exe");
                }
            }
            else if (IsDriverRelatedError(lastErrorMessage))
            {
                // Consulted only when the message is not a Startup Fail. Example: "Timeout on COM
                // port" matches "timeout" and adds 15.
                certaintyScore += 15;
                analysis.Evidence.Add($"⚠️  Erreur potentiellement liée aux drivers: {lastErrorMessage}");
            }
            else
            {
                analysis.Evidence.Add($"ℹ️  Erreur non liée aux drivers: {lastErrorMessage}");
            }
        }

        if (isUacEnabled.HasValue)
        {
            analysis.Evidence.Add(isUacEnabled.Value
                ? "ℹ️  UAC Windows actif sur ce PC"
                : "ℹ️  UAC Windows désactivé sur ce PC");

            // UAC state is always recorded as evidence but does not change the score; it adds
            // advice only in the healthy-driver Startup Fail case.
            if (analysis.StartupFailWithHealthyDrivers)
            {
                analysis.Recommendations.Add(isUacEnabled.Value
                    ? "Comparer avec un PC de référence où l'UAC est désactivé ou configuré différemment."
                    : "Noter que ce PC fonctionne avec UAC désactivé: c'est une différence d'environnement utile pour comparaison.");
            }
        }

        if (!string.IsNullOrWhiteSpace(comparativeEnvironmentHint))
        {
            analysis.Evidence.Add($"ℹ️  Comparatif environnement: {comparativeEnvironmentHint.Trim()}");
        }

        // === INDICATEUR 3: Connectivité USB ===
        if (isUsbDetected)
        {
            certaintyScore += 10;
            analysis.Evidence.Add("✅ Téléphone détecté en USB (VID/PID corrects)");
            analysis.Evidence.Add("   → Câble USB fonctionne");
            analysis.Evidence.Add("   → Pilotes USB de base fonctionnent");
        }
        else
        {
            analysis.Evidence.Add("❌ Téléphone NON détecté en USB");
            analysis.Recommendations.Add("Vérifier: câble USB, port USB, mode download du téléphone");
            certaintyScore -= 10;
        }

        // === INDICATEUR 4: Historique de flash ===
        if (hasFlashSucceededBefore)
        {
            certaintyScore += 10;
            analysis.Evidence.Add("✅ Flash a déjà réussi sur ce PC auparavant");
            analysis.Evidence.Add("   → Configuration matérielle compatible");
            analysis.Evidence.Add("   → Probable régression depuis mise à jour Windows");
        }
        else
        {
            analysis.Evidence.Add("ℹ️  Premier flash sur ce PC (pas d'historique)");
        }

        // === INDICATEUR 5: Date du driver ===
        if (driverDate.HasValue)
        {
            // Built with an unspecified Kind and midnight time, so a driver dated exactly
            // 2021-09-30 counts as after the fix.
            var fixedDate = new DateTime(2021, 9, 30);   // Date du fix

            if (driverDate.Value < fixedDate)
            {
                certaintyScore += 10;
                analysis.Evidence.Add($"✅ Date d'installation: {driverDate.Value:yyyy-MM-dd} (avant le fix du 30/09/2021)");
            }
            else
            {
                analysis.Evidence.Add($"✅ Date d'installation: {driverDate.Value:yyyy-MM-dd} (après le fix)");
            }
        }

        // === CALCUL DU SCORE FINAL ===
        analysis.CertaintyPercentage = Math.Clamp(certaintyScore, 0, 100);
        // Uses the raw score, not the clamped percentage, as do the severity thresholds below: 95+
        // Critical, 70+ High, 30+ Medium, 0+ Low, negative Unknown. A raw −15 therefore shows 0%
        // with severity Unknown.
        analysis.IsObsoleteDriverSuspected = certaintyScore >= 50;

        // === SÉVÉRITÉ ===
        if (certaintyScore >= 95)
        {
            analysis.Severity = DiagnosticSeverity.Critical;
            analysis.Recommendations.Add("🔴 URGENT: Mettre à jour les drivers IMMÉDIATEMENT");
            analysis.Recommendations.Add("   Utiliser la méthode COMPLÈTE (hard clean) recommandée");
        }
        else if (certaintyScore >= 70)
        {
            analysis.Severity = DiagnosticSeverity.High;
            analysis.Recommendations.Add("⚠️  FORTEMENT RECOMMANDÉ: Mettre à jour les drivers");
            analysis.Recommendations.Add("   Commencer par la méthode RAPIDE");
        }
        else if (certaintyScore >= 30)
        {
            analysis.Severity = DiagnosticSeverity.Medium;
            analysis.Recommendations.Add("⚠️  Les drivers pourraient être la cause");
            analysis.Recommendations.Add("   Essayer la mise à jour des drivers comme première étape");
        }
        else if (certaintyScore >= 0)
        {
            analysis.Severity = DiagnosticSeverity.Low;
            // Example: healthy version (−30), Startup Fail (+5), USB seen (+10), past success
            // (+10) and an old date (+10) total 5, which lands here with the healthy-driver
            // advice.
            if (analysis.StartupFailWithHealthyDrivers)
            {
                analysis.Recommendations.Add("ℹ️  Les drivers ne semblent pas être la cause principale");
                analysis.Recommendations.Add("   Vérifier: handshake USB/COM, mode téléphone, UAC/sécurité Windows, firmware et port USB");
                analysis.Recommendations.Add("   Test avancé: reproduire en mode sans échec pour confirmer ou exclure un conflit logiciel/environnemental.");
            }
            else
            {
                analysis.Recommendations.Add("ℹ️  Les drivers ne semblent pas être la cause principale");
                analysis.Recommendations.Add("   Vérifier: câble USB, firmware, configuration téléphone");
            }
        }
        else
        {
            // Reached only for a negative raw score, which needs a healthy version reading or
            // missing USB to pull the total down.
            analysis.Severity = DiagnosticSeverity.Unknown;
            analysis.Recommendations.Add("❓ Pas assez d'information pour diagnostiquer");
            analysis.Recommendations.Add("   Lancer un flash et analyser les logs");
        }

        return analysis;
    }

    private static bool IsObsoleteDriverVersion(string version)
    {
        try
        {
            // Exemple obsolète: 4.20.42.134
            // Exemple correct: 4.21.39.134
            return new Version(version) < DriverVersionChecker.MinimumRequiredVersion;
        }
        catch
        {
            // A version string that System.Version cannot parse, such as "4.21" with a letter
            // suffix, is treated as obsolete instead of raising an error.
            return true;
        }
    }

    private static bool IsStartupFailError(string errorMessage)
    {
        if (string.IsNullOrEmpty(errorMessage))
            return false;

        string[] indicators = { "startup fail", "0xc0000005", "access violation", "cmddloader.exe" };
        // The message is lowercased once per indicator. Any single keyword is enough, so a message
        // that merely mentions "cmddloader.exe" counts as a Startup Fail.
        return indicators.Any(k => errorMessage.ToLower().Contains(k));
    }

    private static bool IsDriverRelatedError(string errorMessage)
    {
        if (string.IsNullOrEmpty(errorMessage))
            return false;

        var indicators = new[]
        {
            "driver",
            "device not found",
            "timeout",
            "port error",
            "com port",
            "usb",
        };

        // "usb" and "driver" are plain substrings, so many general messages that mention USB score
        // the 15 driver-related points.
        return indicators.Any(keyword => errorMessage.ToLower().Contains(keyword));
    }

    /// <summary>
    /// Génère un rapport détaillé du diagnostic pour l'utilisateur
    /// </summary>
    public static string GenerateReport(DiagnosticResult result)
    {
        var sb = new StringBuilder();

        sb.AppendLine("═══════════════════════════════════════════════════════════════");
        sb.AppendLine("           DIAGNOSTIC: Flash CmdDloader");
        sb.AppendLine("═══════════════════════════════════════════════════════════════");
        sb.AppendLine();

        // The conclusion follows the 50-point flag, not the severity. Example: obsolete version
        // (+40) with no USB (−10) gives 30, which is Medium severity yet concludes "autre que les
        // drivers".
        var conclusion = result.IsObsoleteDriverSuspected
            ? "Cause probable: drivers UNISOC obsolètes"
            : "Cause probable: autre que les drivers UNISOC";
        // Unknown has no case of its own and falls to the default white icon.
        var severityIcon = result.Severity switch
        {
            DiagnosticSeverity.Critical => "🔴",
            DiagnosticSeverity.High => "🟠",
            DiagnosticSeverity.Medium => "🟡",
            DiagnosticSeverity.Low => "🟢",
            _ => "⚪",
        };
        sb.AppendLine($"🧭 CONCLUSION: {conclusion}");
        sb.AppendLine();

        sb.AppendLine($"{severityIcon} CERTITUDE: {result.CertaintyPercentage}% ({result.Severity})");
        sb.AppendLine();

        sb.AppendLine("📊 ANALYSE DES INDICATEURS:");
        sb.AppendLine();
        foreach (var evidence in result.Evidence)
        {
            sb.AppendLine(evidence);
        }
        sb.AppendLine();

        sb.AppendLine("💡 RECOMMANDATIONS:");
        sb.AppendLine();
        foreach (var rec in result.Recommendations)
        {
            sb.AppendLine(rec);
        }

        sb.AppendLine();
        sb.AppendLine("═══════════════════════════════════════════════════════════════");

        return sb.ToString();
    }

    /// <summary>
    /// Résultat du diagnostic avec score de certitude
    /// </summary>
    public class DiagnosticResult
    {
        /// <summary>
        /// All members are settable and start at their defaults, false, 0 and Unknown, until
        /// AnalyzeDriverIssue fills them.
        /// </summary>
        public bool IsObsoleteDriverSuspected { get; set; }
        public int CertaintyPercentage { get; set; }
        public DiagnosticSeverity Severity { get; set; }
        public bool DriversAppearHealthy { get; set; }
        public bool StartupFailWithHealthyDrivers { get; set; }
        /// <summary>
        /// Both lists start empty, so GenerateReport can loop over a new instance without a null
        /// check.
        /// </summary>
        public List<string> Evidence { get; set; } = new();
        public List<string> Recommendations { get; set; } = new();
    }
}
