#!/bin/sh
# Builds all five projects and runs every test under Mono, in a virtual X display for the tray
# program. Run as root: the service's tests make network namespaces of their own.
set -e
cd "$(dirname "$0")"
dotnet build OneNetworkLimitation.slnx
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/bin/Debug/net48/Tests.dll -noshadow "$@"
