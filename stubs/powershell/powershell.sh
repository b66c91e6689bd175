#!/bin/sh
# Stand-in launcher for powershell.exe, copied to dist/stubs-bin/powershell.exe (executable).
# The program starts powershell.exe by bare name with UseShellExecute=true; Mono then finds on PATH
# only a native executable (a managed .exe found there is handed to mono without its folder), so
# this script runs the managed stand-in powershell.stub.exe beside it with the same arguments.
exec mono "$(dirname "$0")/powershell.stub.exe" "$@"
