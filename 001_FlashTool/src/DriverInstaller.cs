/*
 * Installs the flash drivers found under a root folder. It writes a generated PowerShell script to
 * the temp folder, runs it elevated, then polls the installed-driver check until the new version
 * is confirmed. InstallAsync is the entry point: it validates the source package, and stops early
 * when the installed version needs no action, unless force is set. Otherwise it calls
 * TryInstallInfSilentlyAsync and then AutoRescanAsync. The script removes older matching drivers,
 * their absent devices and their store folders before adding every INF found, and writes a log.
 * The C# side relays that log line by line through OnStatusChanged, then deletes both temp files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FlashTool;

/// <summary>
/// Installeur silencieux des drivers UNISOC
/// </summary>
public sealed class DriverInstaller
{
    /// <summary>
    /// Folder searched recursively for *.inf files and also handed to the package check; set once
    /// in the constructor and never changed.
    /// </summary>
    private readonly string _driversRoot;

    /// <summary>
    /// Doubles each single quote so a value can sit inside a single-quoted PowerShell literal,
    /// where two quotes stand for one; e.g. C:\it's\a.inf becomes C:\it''s\a.inf. Both the INF
    /// paths and the log path pass through it before substitution, since the template already wraps
    /// them in single quotes.
    /// </summary>
    internal static string EscapePowerShellLiteral(string value) => value.Replace("'", "''");
    /// <summary>
    /// Script with two placeholders, __INF_ENTRIES__ and __LOG_PATH__, filled by
    /// BuildSilentInstallScript. Order matters: the pre-scan reads pnputil's driver list before any
    /// deletion, because removed drivers drop out of it. Absent devices go next, then store entries
    /// older than the script's minimum version, then their FileRepository folders, first by
    /// original INF base name, then by folder-name pattern with a DriverVer check. Only then are
    /// the new INFs added. Errors are silenced script-wide; only a failed add-driver produces exit
    /// 1.
    /// </summary>
    private const string PsScriptTemplate =
        "$ErrorActionPreference = 'SilentlyContinue'\r\n" +
        "$log = @()\r\n\r\n" +
        "$minVersion = [Version]'4.21.39.134'\r\n" +
        "$keywords   = @('Unisoc','Spreadtrum','SCI USB2Serial','SCI USB','SPRD')\r\n" +
        "$infDir     = Join-Path $env:windir 'INF'\r\n" +
        "$repoDir    = Join-Path $env:windir 'System32\\DriverStore\\FileRepository'\r\n\r\n" +
        "# Helper : prendre possession TrustedInstaller -> Administrators + droits complets\r\n" +
        "function Grant-FullAccess($path) {\r\n" +
        "    & takeown /f $path /r /d y 2>&1 | Out-Null\r\n" +
        "    & icacls $path /grant '*S-1-5-32-544:F' /t 2>&1 | Out-Null\r\n" +
        "}\r\n\r\n" +
        "# Helper : supprimer un dossier FileRepository avec log\r\n" +
        "function Remove-RepoDir($dir, $reason) {\r\n" +
        "    $script:log += ('REPO: ' + $dir.Name + ' (' + $reason + ') - suppression...')\r\n" +
        "    Grant-FullAccess $dir.FullName\r\n" +
        "    Remove-Item $dir.FullName -Recurse -Force -ErrorAction SilentlyContinue\r\n" +
        "    if (Test-Path $dir.FullName) {\r\n" +
        "        $script:log += ('  Encore present apres takeown')\r\n" +
        "    } else {\r\n" +
        "        $script:log += ('  OK: Supprime du FileRepository')\r\n" +
        "    }\r\n" +
        "}\r\n\r\n" +
        "# Pre-scan : identifier les drivers UNISOC obsoletes ET leur OriginalName\r\n" +
        "# AVANT toute suppression via pnputil (apres deletion le driver n'est plus liste)\r\n" +
        "$log += ('--- Pre-scan: pnputil /enum-drivers ---')\r\n" +
        "$enumOut = (& pnputil.exe /enum-drivers 2>&1) -join [char]10\r\n" +
        "$enumBlocks = $enumOut -split '(?:\\r?\\n){2,}'\r\n" +
        "$obsoleteDrivers = @()\r\n\r\n" +
        "foreach ($block in $enumBlocks) {\r\n" +
        "    $isUnisoc = $false\r\n" +
        "    foreach ($kw in $keywords) {\r\n" +
        "        if ($block -imatch [regex]::Escape($kw)) { $isUnisoc = $true; break }\r\n" +
        "    }\r\n" +
        "    if (-not $isUnisoc) { continue }\r\n\r\n" +
        "    # Version (locale-independent : pattern date+version)\r\n" +
        "    $vm = [regex]::Match($block, '(\\d{2}/\\d{2}/\\d{4})\\s+([\\d\\.]+)')\r\n" +
        "    if (-not $vm.Success) { continue }\r\n" +
        "    [Version]$dv = $null\r\n" +
        "    if (-not [Version]::TryParse($vm.Groups[2].Value, [ref]$dv) -or $dv -ge $minVersion) { continue }\r\n\r\n" +
        "    # Published name : oem*.inf (locale-independent)\r\n" +
        "    $pubMatch = [regex]::Match($block, '\\boem\\d+\\.inf\\b', [System.Text.RegularExpressions.RegexOptions]::IgnoreCase)\r\n" +
        "    if (-not $pubMatch.Success) { continue }\r\n\r\n" +
        "    # Original name : premier .inf non-oem du bloc = nom soumis a pnputil\r\n" +
        "    $origBase = $null\r\n" +
        "    foreach ($line in ($block -split [char]10)) {\r\n" +
        "        $mOrig = [regex]::Match($line, '\\b(?!oem\\d)([a-zA-Z][a-zA-Z0-9_\\-]+)\\.inf\\b', [System.Text.RegularExpressions.RegexOptions]::IgnoreCase)\r\n" +
        "        if ($mOrig.Success) { $origBase = $mOrig.Groups[1].Value; break }\r\n" +
        "    }\r\n\r\n" +
        "    # Fallback A : lire CatalogFile dans l'oem*.inf\r\n" +
        "    if (-not $origBase) {\r\n" +
        "        $infPath = Join-Path $infDir $pubMatch.Value\r\n" +
        "        $infContent = Get-Content $infPath -Raw -Encoding ASCII -ErrorAction SilentlyContinue\r\n" +
        "        if ($infContent) {\r\n" +
        "            $catM = [regex]::Match($infContent, 'CatalogFile\\s*=\\s*([\\w\\-]+)\\.cat', [System.Text.RegularExpressions.RegexOptions]::IgnoreCase)\r\n" +
        "            if ($catM.Success) { $origBase = $catM.Groups[1].Value }\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "    # Fallback B : nom generique (moins fiable)\r\n" +
        "    if (-not $origBase) { $origBase = [System.IO.Path]::GetFileNameWithoutExtension($pubMatch.Value) }\r\n\r\n" +
        "    $obsoleteDrivers += [PSCustomObject]@{ InfName = $pubMatch.Value; Version = $vm.Groups[2].Value; OrigBase = $origBase }\r\n" +
        "    $log += ('OBSOLETE: ' + $pubMatch.Value + ' v' + $vm.Groups[2].Value + ' -> source: ' + $origBase + '.inf')\r\n" +
        "}\r\n" +
        "if ($obsoleteDrivers.Count -eq 0) { $log += ('  Aucun driver UNISOC obsolete dans le store') }\r\n\r\n" +
        "# Etape 0 : Supprimer les ghost devices UNISOC\r\n" +
        "# Les ghost devices republicent le driver depuis FileRepository en quelques secondes.\r\n" +
        "$log += ('--- Etape 0: Suppression ghost devices UNISOC ---')\r\n" +
        "try {\r\n" +
        "    $allDevices = Get-PnpDevice -ErrorAction SilentlyContinue\r\n" +
        "    $ghostDevices = $allDevices | Where-Object {\r\n" +
        "        -not $_.Present -and (\r\n" +
        "            $_.FriendlyName -imatch 'Spreadtrum|UNISOC|SPRD|SCI USB|rdavcom|sprd'\r\n" +
        "        )\r\n" +
        "    }\r\n" +
        "    if ($ghostDevices) {\r\n" +
        "        foreach ($dev in $ghostDevices) {\r\n" +
        "            $log += ('GHOST: ' + $dev.FriendlyName + ' (' + $dev.InstanceId + ')')\r\n" +
        "            pnputil.exe /remove-device $dev.InstanceId 2>&1 | Out-Null\r\n" +
        "            if ($LASTEXITCODE -eq 0) {\r\n" +
        "                $log += ('  OK: Ghost device supprime')\r\n" +
        "            } else {\r\n" +
        "                $log += ('  Echec (exit=' + $LASTEXITCODE + ')')\r\n" +
        "            }\r\n" +
        "        }\r\n" +
        "    } else {\r\n" +
        "        $log += ('  Aucun ghost device UNISOC trouve')\r\n" +
        "    }\r\n" +
        "} catch {\r\n" +
        "    $log += ('  Erreur: ' + $_.Exception.Message)\r\n" +
        "}\r\n\r\n" +
        "# Etape 1 : Supprimer les drivers obsoletes du store Windows\r\n" +
        "$log += ('--- Etape 1: Suppression du store ---')\r\n" +
        "foreach ($drv in $obsoleteDrivers) {\r\n" +
        "    $log += ('SUPPR: ' + $drv.InfName + ' v' + $drv.Version + '...')\r\n" +
        "    pnputil.exe /delete-driver $drv.InfName /uninstall /force | Out-Null\r\n" +
        "    $ec = $LASTEXITCODE\r\n" +
        "    if ($ec -eq 0 -or $ec -eq 259) {\r\n" +
        "        $log += ('  OK (exit=' + $ec + ')')\r\n" +
        "    } else {\r\n" +
        "        $log += ('  /uninstall echoue (exit=' + $ec + '), retry sans /uninstall...')\r\n" +
        "        pnputil.exe /delete-driver $drv.InfName /force | Out-Null\r\n" +
        "        $ec = $LASTEXITCODE\r\n" +
        "        $log += ('  exit=' + $ec)\r\n" +
        "    }\r\n" +
        "    $enumCheck = & pnputil.exe /enum-drivers 2>&1\r\n" +
        "    if ($enumCheck -imatch [regex]::Escape($drv.InfName)) {\r\n" +
        "        $log += ('  ATTENTION: encore dans enum-drivers')\r\n" +
        "    } else {\r\n" +
        "        $log += ('  Confirme: absent de enum-drivers')\r\n" +
        "    }\r\n" +
        "}\r\n\r\n" +
        "# Etape 1b : Supprimer les dossiers FileRepository\r\n" +
        "# CRITIQUE : les dossiers appartiennent a TrustedInstaller.\r\n" +
        "# takeown + icacls necessaires pour forcer la suppression.\r\n" +
        "# 3 strategies complementaires :\r\n" +
        "#   A) Via OrigBase identifie par pre-scan pnputil (le plus precis)\r\n" +
        "#   B) Scan par pattern de nom : sprd*/rdav* (filet de securite)\r\n" +
        "$log += ('--- Etape 1b: Nettoyage FileRepository ---')\r\n" +
        "$deletedRepoDirs = @()\r\n\r\n" +
        "# Strategie A : via OrigBase issu du pre-scan pnputil\r\n" +
        "foreach ($drv in $obsoleteDrivers) {\r\n" +
        "    $dirs = Get-ChildItem -Path $repoDir -Directory -ErrorAction SilentlyContinue |\r\n" +
        "        Where-Object { $_.Name -imatch ('^' + [regex]::Escape($drv.OrigBase) + '\\.inf_') }\r\n" +
        "    foreach ($dir in $dirs) {\r\n" +
        "        if ($deletedRepoDirs -notcontains $dir.FullName) {\r\n" +
        "            $deletedRepoDirs += $dir.FullName\r\n" +
        "            Remove-RepoDir $dir ('v' + $drv.Version + ' strat-A')\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "}\r\n\r\n" +
        "# Strategie B : scan des dossiers dont le NOM contient des patterns UNISOC connus\r\n" +
        "# Couvre le cas ou OrigBase ne matche pas le nom du dossier\r\n" +
        "$suspectDirs = Get-ChildItem -Path $repoDir -Directory -ErrorAction SilentlyContinue |\r\n" +
        "    Where-Object { $_.Name -imatch '(sprd|rdav|unisoc|spreadtrum)' }\r\n" +
        "$log += ('Strat-B: ' + $suspectDirs.Count + ' dossier(s) UNISOC dans FileRepository')\r\n" +
        "foreach ($dir in $suspectDirs) {\r\n" +
        "    if ($deletedRepoDirs -contains $dir.FullName) { continue }\r\n" +
        "    # takeown pour pouvoir lire le contenu (TrustedInstaller bloque Get-Content sinon)\r\n" +
        "    Grant-FullAccess $dir.FullName\r\n" +
        "    $repoInfs = Get-ChildItem $dir.FullName -Filter '*.inf' -ErrorAction SilentlyContinue\r\n" +
        "    foreach ($ri in $repoInfs) {\r\n" +
        "        $rc = Get-Content $ri.FullName -Raw -Encoding ASCII -ErrorAction SilentlyContinue\r\n" +
        "        if (-not $rc) { continue }\r\n" +
        "        $mv = [regex]::Match($rc, 'DriverVer\\s*=\\s*\\d{2}/\\d{2}/\\d{4}\\s*,\\s*([\\d\\.]+)', [System.Text.RegularExpressions.RegexOptions]::IgnoreCase)\r\n" +
        "        if (-not $mv.Success) { continue }\r\n" +
        "        [Version]$rv = $null\r\n" +
        "        if ([Version]::TryParse($mv.Groups[1].Value, [ref]$rv) -and $rv -lt $minVersion) {\r\n" +
        "            $deletedRepoDirs += $dir.FullName\r\n" +
        "            Remove-RepoDir $dir ('v' + $mv.Groups[1].Value + ' strat-B')\r\n" +
        "            break\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "}\r\n\r\n" +
        "if ($deletedRepoDirs.Count -eq 0) {\r\n" +
        "    $log += ('  Aucun dossier FileRepository UNISOC obsolete trouve')\r\n" +
        "    $log += ('  (FileRepository peut deja etre propre, ou protection systeme)')\r\n" +
        "}\r\n\r\n" +
        "# Etape 2 : Installer les nouveaux drivers\r\n" +
        "$drivers = @(\r\n__INF_ENTRIES__\r\n)\r\n\r\n" +
        "$fail = 0\r\n" +
        "foreach ($inf in $drivers) {\r\n" +
        "    $name = Split-Path $inf -Leaf\r\n" +
        "    & pnputil.exe /add-driver $inf /install | Out-Null\r\n" +
        "    $ec = $LASTEXITCODE\r\n" +
        "    if ($ec -eq 0 -or $ec -eq 259) {\r\n" +
        "        $log += ('INSTALL: ' + $name + ' OK (exit=' + $ec + ')')\r\n" +
        "    } else {\r\n" +
        "        $log += ('INSTALL: ' + $name + ' ECHEC (exit=' + $ec + ')')\r\n" +
        "        $fail++\r\n" +
        "    }\r\n" +
        "}\r\n\r\n" +
        "$log | Set-Content -Path '__LOG_PATH__' -Encoding UTF8\r\n\r\n" +
        "if ($fail -gt 0) { exit 1 }\r\nexit 0\r\n";

    /// <summary>
    /// Receives every progress, warning and error line, including the relayed script log lines;
    /// empty strings are sent as spacers. It is invoked directly from the running async flow, so
    /// handlers see whatever thread resumed the await.
    /// </summary>
    public event Action<string>? OnStatusChanged;

    public DriverInstaller(string driversRoot)
    {
        _driversRoot = driversRoot;
    }

    /// <summary>
    /// True whenever the version check reports an action other than None, so it is the
    /// version-aware counterpart of AreMissingDrivers.
    /// </summary>
    public bool AreMissingOrOutdated()
    {
        var check = DriverVersionChecker.CheckInstalledDriverVersion();
        return check.Action != DriverUpdateAction.None;
    }

    /// <summary>
    /// Presence only: a driver that is installed but outdated still gives false here.
    /// </summary>
    public bool AreMissingDrivers()
    {
        return !DriverDetector.AreUnisocDriversPresent();
    }

    /// <summary>
    /// Returns true when the drivers are already current and force is false, or when the script
    /// succeeds and both verification passes agree. Returns false on an invalid package, a failed,
    /// cancelled or refused script run, or a rescan timeout. Force only changes the outcome when
    /// the version check reports None.
    /// </summary>
    public async Task<bool> InstallAsync(CancellationToken ct = default, bool force = false)
    {
        // Both checks run up front, so an invalid package blocks the call even when the installed
        // version already needs no action.
        var versionCheck = DriverVersionChecker.CheckInstalledDriverVersion();
        var packageCheck = DriverPackageVerifier.CheckPackage(_driversRoot);

        // Details and warnings are relayed before validity is judged, so they appear even when the
        // package is then rejected.
        foreach (var detail in packageCheck.Details)
        {
            OnStatusChanged?.Invoke($"📦 Source: {detail}");
        }

        foreach (var warning in packageCheck.Warnings)
        {
            OnStatusChanged?.Invoke($"⚠️ {warning}");
        }

        // Returns before any script is built or any elevation prompt is raised, so the system is
        // left untouched.
        if (!packageCheck.IsValid)
        {
            foreach (var error in packageCheck.Errors)
            {
                OnStatusChanged?.Invoke($"❌ {error}");
            }
            OnStatusChanged?.Invoke("❌ Installation bloquée: le package source ne contient pas les bons drivers de flash.");
            OnStatusChanged?.Invoke($"   Version minimale requise pour les drivers critiques: v{DriverVersionChecker.MinimumRequiredVersion}");
            return false;
        }

        // IMPORTANT: no forced reinstall when a compatible version is already active.
        if (!force && versionCheck.Action == DriverUpdateAction.None)
        {
            OnStatusChanged?.Invoke($"✅ Drivers UNISOC déjà à jour (v{versionCheck.InstalledVersion}).");
            return true;
        }

        // Only UpdateRequired gets the obsolete-version message; any other non-None action goes on
        // to installation without an extra line.
        if (versionCheck.Action == DriverUpdateAction.UpdateRequired)
        {
            OnStatusChanged?.Invoke($"⚠️  Version obsolète détectée : v{versionCheck.InstalledVersion}");
            OnStatusChanged?.Invoke("   Mise à jour vers v4.21.39.134 requise...");
        }
        else if (force && versionCheck.Action == DriverUpdateAction.None)
        {
            OnStatusChanged?.Invoke($"🔄 Réinstallation forcée (v{versionCheck.InstalledVersion} déjà installée)...");
        }

        OnStatusChanged?.Invoke("🔧 Démarrage de l'installation des drivers...");
        OnStatusChanged?.Invoke("");
        // Warned beforehand because the script is launched with the runas verb, which raises an
        // elevation prompt the user must accept.
        OnStatusChanged?.Invoke("⚠️  Windows va demander une autorisation.");
        OnStatusChanged?.Invoke("   Cliquez sur 'Oui' pour installer les pilotes UNISOC.");
        OnStatusChanged?.Invoke("");

        // A false result already carries its own status line from TryInstallInfSilentlyAsync, so
        // nothing more is reported here.
        var installSucceeded = await TryInstallInfSilentlyAsync(ct);
        if (!installSucceeded)
        {
            return false;
        }

        OnStatusChanged?.Invoke("✅ Installation terminée. Double vérification des drivers...");

        // Wait / rescan for detection
        return await AutoRescanAsync(ct);
    }

    /// <summary>
    /// Returns true only when the elevated script exits with 0, which the script gives when no
    /// add-driver call returned anything but 0 or 259. The cleanup steps before it never change the
    /// exit code.
    /// </summary>
    private async Task<bool> TryInstallInfSilentlyAsync(CancellationToken ct)
    {
        try
        {
            string[] infFiles;
            try
            {
                // AllDirectories means INFs in any subfolder are included, each becoming its own
                // entry in the script's driver array.
                infFiles = Directory.EnumerateFiles(_driversRoot, "*.inf", SearchOption.AllDirectories).ToArray();
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"⚠️ Impossible de scanner les INF: {ex.Message}");
                return false;
            }

            // An empty or INF-less folder fails here, before any elevation prompt appears.
            if (infFiles.Length == 0)
            {
                OnStatusChanged?.Invoke($"❌ Aucun fichier .inf trouvé dans: {_driversRoot}");
                OnStatusChanged?.Invoke("   Extraction/présence des drivers requise avant installation.");
                return false;
            }

            OnStatusChanged?.Invoke($"🔇 Installation silencieuse ({infFiles.Length} INF)...");

            // A fresh GUID in N format (32 hex digits, no dashes) gives the script and log names
            // unique to this run, so leftover or parallel runs do not collide.
            var runId = Guid.NewGuid().ToString("N");
            var scriptFile = Path.Combine(Path.GetTempPath(), $"zalvevex_drivers_install_{runId}.ps1");
            var installLogFile = Path.Combine(Path.GetTempPath(), $"zalvevex_drivers_install_{runId}.log");

            try
            {
                var script = BuildSilentInstallScript(infFiles, installLogFile);
                // A cancellation during the write is caught below as OperationCanceledException,
                // and the finally block still removes any partial file.
                await File.WriteAllTextAsync(scriptFile, script, System.Text.Encoding.UTF8, ct);

                // UseShellExecute must be true for the runas verb to raise the elevation prompt.
                // With shell execute, output cannot be redirected, which is why results come back
                // through the log file instead.
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptFile}\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Process.Start can return null when no new process is started. A declined
                // elevation prompt instead surfaces as the Win32Exception handled further down.
                using var process = Process.Start(psi);
                if (process == null)
                {
                    OnStatusChanged?.Invoke("❌ Impossible de lancer l'installeur silencieux.");
                    return false;
                }

                // The token only ends this wait; the elevated process itself is not stopped by
                // cancellation.
                await process.WaitForExitAsync(ct);

                try
                {
                    // The log exists only if the script reached its final Set-Content. Read errors
                    // are swallowed so they cannot alter the returned result.
                    if (File.Exists(installLogFile))
                    {
                        var lines = await File.ReadAllLinesAsync(installLogFile, ct);
                        foreach (var line in lines)
                        {
                            // Blank lines are dropped and each kept line is indented by three
                            // spaces to nest under the status output.
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                OnStatusChanged?.Invoke($"   {line}");
                            }
                        }
                    }
                }
                catch
                {
                }

                // The outcome rests solely on the exit code, not on the log contents, so an ECHEC
                // line with exit 1 and a missing log with exit 0 are judged by the code alone.
                if (process.ExitCode == 0)
                {
                    OnStatusChanged?.Invoke("✅ Installation silencieuse terminée.");
                    return true;
                }

                OnStatusChanged?.Invoke($"❌ Échec installation silencieuse (code {process.ExitCode}).");
                return false;
            }
            finally
            {
                // Each delete has its own try, so failing to remove the script file does not keep
                // the log file. This runs on success, failure and cancellation alike.
                try
                {
                    if (File.Exists(scriptFile))
                    {
                        File.Delete(scriptFile);
                    }
                }
                catch
                {
                }

                try
                {
                    if (File.Exists(installLogFile))
                    {
                        File.Delete(installLogFile);
                    }
                }
                catch
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
            OnStatusChanged?.Invoke("⚠️  Installation annulée par l'utilisateur.");
            return false;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native code 1223 is reported here as a refused administrator prompt; any other
            // Win32Exception falls through to the generic handler.
            OnStatusChanged?.Invoke("❌ Installation annulée: autorisation administrateur refusée.");
            OnStatusChanged?.Invoke("   Cliquez sur 'Oui' lors de la prochaine demande Windows.");
            return false;
        }
        catch (Exception ex)
        {
            OnStatusChanged?.Invoke($"❌ Erreur installation silencieuse: {ex.Message}");
            return false;
        }
    }

    private static string BuildSilentInstallScript(string[] infFiles, string logFile)
    {
        // Each INF path becomes an indented, single-quoted line, and the lines are joined with
        // Environment.NewLine to form the body of the $drivers array, where newlines separate
        // elements. E.g. two paths give two quoted lines and a two-element array.
        var lines = string.Join(Environment.NewLine, infFiles.Select(path => $"    '{EscapePowerShellLiteral(path)}'"));
        var escapedLog = EscapePowerShellLiteral(logFile);
        // Plain string replacement, so each placeholder must appear exactly where a literal value
        // is expected; the log placeholder already sits between single quotes in the template.
        return PsScriptTemplate
            .Replace("__INF_ENTRIES__", lines)
            .Replace("__LOG_PATH__", escapedLog);
    }

    /// <summary>
    /// Scan automatique pendant jusqu'à 30 secondes pour détecter les drivers installés.
    /// </summary>
    public async Task<bool> AutoRescanAsync(CancellationToken ct = default)
    {
        // Polls every 3 s while elapsed time is below 30 s. That gives checks at 0, 3000, … 27000
        // ms (ten in the loop), plus one final check after it.
        const int delayMs = 3000;

        var totalElapsed = 0;
        while (totalElapsed < 30000)
        {
            ct.ThrowIfCancellationRequested();
            // The cache is cleared before every check so a result gathered before the install
            // finished is not reused.
            DriverDetector.InvalidateCache();
            var versionCheck = DriverVersionChecker.CheckInstalledDriverVersion();
            if (versionCheck.Action == DriverUpdateAction.None)
            {
                // A failed second pass does not end the loop; polling simply continues with the
                // next delay.
                if (await RunSecondVerificationPassAsync(ct))
                {
                    OnStatusChanged?.Invoke($"✅ Drivers UNISOC v{versionCheck.InstalledVersion} installés et validés.");
                    return true;
                }
            }

            // Whole seconds left before this delay, by integer division: at elapsed 0 it shows 30,
            // at 27000 it shows 3.
            var remaining = (30000 - totalElapsed) / 1000;
            OnStatusChanged?.Invoke($"🔍 Vérification... ({remaining}s restantes)");
            // Task.Delay throws on cancellation, and the exception reaches the caller. Only the
            // delays are counted, so time spent in verification passes stretches the real total
            // beyond 30 s.
            await Task.Delay(delayMs, ct);
            totalElapsed += delayMs;
        }

        // One last check after the final delay, so the state reached during the last interval is
        // also tried.
        DriverDetector.InvalidateCache();
        var finalVersionCheck = DriverVersionChecker.CheckInstalledDriverVersion();
        if (finalVersionCheck.Action == DriverUpdateAction.None)
        {
            if (await RunSecondVerificationPassAsync(ct))
            {
                OnStatusChanged?.Invoke($"✅ Drivers UNISOC v{finalVersionCheck.InstalledVersion} installés et validés.");
                return true;
            }
        }

        // Reached when no check found a version needing no action that also survived the second
        // verification pass.
        OnStatusChanged?.Invoke("");
        OnStatusChanged?.Invoke("⚠️  Drivers non encore détectés. Essayez :");
        OnStatusChanged?.Invoke("   1. Débranchez le câble USB, attendez 3s, rebranchez.");
        OnStatusChanged?.Invoke("   2. Essayez un autre port USB (de préférence arrière du PC).");
        OnStatusChanged?.Invoke("   3. Redémarrez l'ordinateur, puis réessayez.");
        OnStatusChanged?.Invoke("   4. Si le problème persiste : contactez support@helpdesk.example");
        OnStatusChanged?.Invoke("");

        return false;
    }

    /// <summary>
    /// Waits 1.5 s, clears the cache and checks again. Returns true only if the action is still
    /// None, so a valid version that shows up once and then drops is rejected.
    /// </summary>
    private async Task<bool> RunSecondVerificationPassAsync(CancellationToken ct)
    {
        OnStatusChanged?.Invoke("🔍 Vérification 1/2: Windows a détecté une version valide.");
        await Task.Delay(1500, ct);

        DriverDetector.InvalidateCache();
        var secondCheck = DriverVersionChecker.CheckInstalledDriverVersion();
        // On failure, the checker's Reason is relayed so the user sees why the second check
        // disagreed with the first.
        if (secondCheck.Action != DriverUpdateAction.None)
        {
            OnStatusChanged?.Invoke("❌ Vérification 2/2 échouée: la bonne version n'est pas restée active après recontrôle.");
            OnStatusChanged?.Invoke($"   Résultat: {secondCheck.Reason}");
            return false;
        }

        OnStatusChanged?.Invoke($"✅ Vérification 2/2 OK: Windows confirme v{secondCheck.InstalledVersion} après recontrôle.");
        return true;
    }
}
