#!/bin/bash
# Starts the build layout in dist/ with the stand-ins of stubs/ (see the README):
#   bash stubs/start.sh [launcher|app]         the launcher (default) or the main program
#   bash stubs/start.sh phone plug COM5 "SPRD U2S Diag (COM5)" 356938035643809
#   bash stubs/start.sh phone unplug COM5
# The registry is Mono's, kept in dist/registry; pnputil.exe and powershell.exe come from
# dist/stubs-bin. The first start records the VC++ runtime as installed, through its installer
# stand-in, as an installed machine has it.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
export MONO_REGISTRY_PATH="$root/dist/registry"
export PATH="$root/dist/stubs-bin:$PATH"
[ -f "$root/dist/app/Zalvevex MAJ.exe" ] || dotnet build "$root/FlashTool.slnx" -nologo -v q
if [ ! -d "$MONO_REGISTRY_PATH" ]; then
  mono "$root/dist/stubs-bin/vcredist/vc_redist.x86.exe" /install /quiet /norestart
  mono "$root/dist/stubs-bin/vcredist/vcredist2010_x86.exe" /passive /norestart
fi
run=(mono)
[ -n "$DISPLAY" ] || run=(xvfb-run -a mono)
case "${1:-launcher}" in
  phone) shift; exec mono "$root/dist/phone.exe" "$@" ;;
  app) cd "$root/dist/app" && exec "${run[@]}" "Zalvevex MAJ.exe" ;;
  *) cd "$root/dist" && exec "${run[@]}" NorveRex.exe ;;
esac
