#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build MinoVio.slnx -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all mono "$runner" tests/MinoVio.Tests/bin/Debug/net48/MinoVio.Tests.dll -noshadow
