#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono. The network search test runs apart,
# inside the namespaces of shared/netns.sh (needs root), with the EvnoNo stand-in in evnono-dev.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build MinoVio.slnx -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
tests=tests/MinoVio.Tests/bin/Debug/net48/MinoVio.Tests.dll
export MONO_IOMAP=all
xvfb-run -a mono "$runner" "$tests" -noshadow -notrait Category=Network

netns=../shared/netns.sh
"$netns" up
trap '[ -n "${server:-}" ] && kill "$server" 2>/dev/null; "$netns" down' EXIT
"$netns" dev dotnet stubs/EvnoNoServer/bin/Debug/net10.0/EvnoNoServer.dll --urls http://10.231.0.2:65400 &
server=$!
for _ in $(seq 60); do
  "$netns" pc bash -c 'exec 3<>/dev/tcp/10.231.0.2/65400' 2>/dev/null && break
  sleep 0.5
done
"$netns" pc mono "$runner" "$tests" -noshadow -trait Category=Network
