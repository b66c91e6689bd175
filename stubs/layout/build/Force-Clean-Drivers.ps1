# Stand-in for the release's build/Force-Clean-Drivers.ps1 (UNISOC driver audit / hard clean).
# PowerShell does not run it here: the powershell.exe stand-in (stubs/powershell) reads the two
# settings below and does the work itself through pnputil.exe:
#   -AuditOnly  lists the UNISOC packages of the driver store into a .txt/.json report in -ReportRoot
#               (exit 1 when one is older than $minVersion);
#   -Reinstall  removes every UNISOC package, adds each .inf under -DriversRoot, reports the same way.
param([string]$ReportRoot, [switch]$AuditOnly, [switch]$Reinstall, [switch]$NoPrompt, [string]$DriversRoot)

$minVersion = [Version]'4.21.39.134'
$keywords   = @('Unisoc','Spreadtrum','SCI USB2Serial','SCI USB','SPRD')

Write-Error 'Stand-in script: run it through the powershell.exe stand-in.'
exit 1
