#!/usr/bin/env bash
# Starts StreamTv2 as the TV server would: builds it with the host stand-in and the file plugin,
# installs the plugin as the TV server's installer would, and runs the host stand-in under Mono.
# An optional argument is the port (8080 when left out).
set -eu
cd "$(dirname "$0")/.."
dotnet build stubs/TvServerHost/TvServerHost.csproj -c Release -v q -nologo
dotnet build stubs/FilePlugin/FilePlugin.csproj -c Release -v q -nologo

# The folders lie below CommonApplicationData (/usr/share under Mono), at the path that
# LocationExists and LoadPlugins write.
base=/usr/share/$(sed -n 's/.*string rootPath = String.Format(@"{0}\\\(.*\)\\wwwroot".*/\1/p' src/SmallWebServer.cs | tr '\\' /)
mkdir -p "$base/wwwroot" "$base/Plugins"
cp stubs/FilePlugin/bin/Release/net48/FilePlugin.dll "$base/Plugins/"
cp stubs/FilePlugin/file.xml "$base/wwwroot/"
echo "Serving files from $base/wwwroot, plugins from $base/Plugins"

MONO_IOMAP=all exec mono stubs/TvServerHost/bin/Release/net48/TvServerHost.exe "$@"
