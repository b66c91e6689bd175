# Stand-in for the release's tools/Check-DevCon.ps1. PowerShell does not run it here: the
# powershell.exe stand-in (stubs/powershell) prints whether devcon.exe is in this folder (tools/)
# or on PATH, and exits 0 when it is (the program then unlocks the full clean).

Write-Error 'Stand-in script: run it through the powershell.exe stand-in.'
exit 1
