#!/bin/sh
# Installs what is missing (setup.sh), builds the program and starts it under Mono.
set -e
cd "$(dirname "$0")"
sh setup.sh
dotnet build OvpnKlient.csproj -nologo -v q
exec mono bin/OvpnKlient.exe "$@"
