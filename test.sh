#!/bin/sh
# Installs what is missing (setup.sh), builds, and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
sh setup.sh
dotnet build tests/OvpnKlient.Tests.csproj -nologo -v q
xvfb=""
if [ -z "$DISPLAY" ]; then
    Xvfb :91 -screen 0 1024x768x24 >/dev/null 2>&1 &
    xvfb=$!
    export DISPLAY=:91
    sleep 1
fi
# A fresh data folder, so the tests never touch the user's settings and profiles.
export XDG_CONFIG_HOME="$(mktemp -d)"
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
rc=0
mono "$runner" tests/bin/Debug/net48/OvpnKlient.Tests.dll || rc=$?
[ -n "$xvfb" ] && kill "$xvfb"
rm -rf "$XDG_CONFIG_HOME"
exit $rc
