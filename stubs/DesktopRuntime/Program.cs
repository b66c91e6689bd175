// Stands in for the bundled .NET Desktop Runtime 8 installer (tools/windowsdesktop-runtime-8.x-win-x64.exe) that
// 002_NorveRex runs with "/install /quiet /norestart". Under Mono the runtime is Mono's, so it installs nothing: it
// exits with the code given in RUNTIME_INSTALLER_EXIT (0 when unset; 0, 1638 and 3010 count as success).
return int.TryParse(Environment.GetEnvironmentVariable("RUNTIME_INSTALLER_EXIT"), out var code) ? code : 0;
