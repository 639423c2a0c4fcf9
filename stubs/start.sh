#!/bin/bash
# Starts the program here (as root): installs what is missing and sets up the stand-ins
# (setup.sh), builds it, starts the stand-ins, puts the stand-in commands (netsh, xdg-open,
# shutdown) first on PATH, opens an Xvfb display with a system tray (trayer) when there is no
# DISPLAY, then runs Program.exe under Mono from STUBS_STATE/run; stops what it started when the
# program ends.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
export STUBS_STATE=${STUBS_STATE:-/tmp/cydania-stubs}
out=$root/bin/Debug/net48

bash "$here/setup.sh"
dotnet build "$root/OBSController.csproj" -nologo -v q
ln -sf "$(command -v ffmpeg)" "$out/ffmpeg.exe"
bash "$here/services.sh" start

started=()
cleanup() {
  for pid in "${started[@]}"; do kill "$pid" 2>/dev/null || true; done
  bash "$here/services.sh" stop
}
trap cleanup EXIT

if [ -z "$DISPLAY" ]; then
  export DISPLAY=:77
  Xvfb "$DISPLAY" -screen 0 1366x768x24 -nolisten tcp >/dev/null 2>&1 &
  started+=($!)
  sleep 1
fi
trayer --edge bottom --align right --widthtype pixel --width 120 --height 32 >/dev/null 2>&1 &
started+=($!)

export PATH=$here/bin:$STUBS_STATE/bin:$PATH
mkdir -p "$STUBS_STATE/run"
cd "$STUBS_STATE/run"
mono "$out/Program.exe" "$@"
