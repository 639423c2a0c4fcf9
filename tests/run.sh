#!/bin/bash
# The test command (as root): installs what is missing (stubs/setup.sh), builds, sets up and
# starts the stand-ins and an Xvfb display, runs the tests, then stops what it started.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)

export STUBS_STATE=${STUBS_STATE:-/tmp/cydania-stubs-test}
rm -rf "$STUBS_STATE"
rm -f "$HOME/.local/share/cydania/user.dat"
bash "$root/stubs/setup.sh"
bash "$root/stubs/services.sh" start
export DISPLAY=:88
Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
xvfb=$!
trap 'kill $xvfb 2>/dev/null; bash "$root/stubs/services.sh" stop' EXIT
export PATH=$root/stubs/bin:$STUBS_STATE/bin:$PATH
dotnet test "$root/tests/OBSController.Tests" -nologo "$@"
