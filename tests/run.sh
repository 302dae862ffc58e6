#!/usr/bin/env bash
# Builds and runs the tests under a display, with HOME (and so Mono's HKCU) in a temp folder.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 7eZip.Tests.csproj -nologo -v q
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME="$home" MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 \
  xvfb-run -a -s "-screen 0 1280x900x24" dotnet test 7eZip.Tests.csproj --no-build "$@"
