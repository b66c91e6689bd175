#!/bin/bash
# Starts the build layout in dist/ with the stand-ins of stubs/ (see the README):
#   bash stubs/start.sh [launcher|app]         the launcher (default) or the main program
#   bash stubs/start.sh phone plug COM5 "SPRD U2S Diag (COM5)" 356938035643809
#   bash stubs/start.sh phone unplug COM5
#   bash stubs/start.sh launcher-noapp         the launcher with no main program beside it
#   bash stubs/start.sh launcher-noruntime     no runtime and no bundled runtime installer
#   bash stubs/start.sh launcher-installer N   a bundled runtime installer that exits with N
# The registry is Mono's, kept in dist/registry; pnputil.exe and powershell.exe come from
# dist/stubs-bin. The first start records the VC++ runtime as installed, through its installer
# stand-in, as an installed machine has it. The launcher's layout gets the runtime file a
# self-contained build carries (stubs/DesktopRuntime/hostfxr.dll); the three launcher-* error
# layouts are built in a temporary folder.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
export MONO_REGISTRY_PATH="$root/dist/registry"
export PATH="$root/dist/stubs-bin:$PATH"
[ -f "$root/dist/stubs-bin/vcredist/vc_redist.x86.exe" ] && [ -f "$root/dist/app/Zalvevex MAJ.exe" ] \
  || dotnet build "$root/FlashTool.slnx" -nologo -v q
if [ ! -d "$MONO_REGISTRY_PATH" ]; then
  mono "$root/dist/stubs-bin/vcredist/vc_redist.x86.exe" /install /quiet /norestart
  mono "$root/dist/stubs-bin/vcredist/vcredist2010_x86.exe" /passive /norestart
fi
run=(mono)
[ -n "$DISPLAY" ] || run=(xvfb-run -a mono)
launcher_copy() {
  tmp="$(mktemp -d)"
  find "$root/dist" -maxdepth 1 -type f -exec cp {} "$tmp" \;
}
case "${1:-launcher}" in
  phone) shift; exec mono "$root/dist/phone.exe" "$@" ;;
  app) cd "$root/dist/app" && exec "${run[@]}" "Zalvevex MAJ.exe" ;;
  launcher-noapp)
    launcher_copy; cp "$root/stubs/DesktopRuntime/hostfxr.dll" "$tmp"
    cd "$tmp" && exec "${run[@]}" NorveRex.exe ;;
  launcher-noruntime|launcher-installer)
    launcher_copy; cp -r "$root/dist/app" "$tmp/app"; rm -f "$tmp/app/hostfxr.dll"
    if [ "$1" = launcher-installer ]; then
      mkdir -p "$tmp/app/tools"
      cp "$root/dist/stubs-runtime/"* "$tmp/app/tools/"
      export RUNTIME_INSTALLER_EXIT="${2:-0}"
    fi
    cd "$tmp" && exec "${run[@]}" NorveRex.exe ;;
  *)
    cp "$root/stubs/DesktopRuntime/hostfxr.dll" "$root/dist/app/"
    cd "$root/dist" && exec "${run[@]}" NorveRex.exe ;;
esac
