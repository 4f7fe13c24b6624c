#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb), builds the add-in both ways and runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb xauth
fi
# The add-in against the real Visual Studio SDK, as it is built for SSMS.
dotnet build src/SolreNor.Ssms.csproj -p:VsSdk=true
# The add-in against the stand-ins, with the stand-in SSMS host and the tests.
dotnet build tests
# LocalApplicationData, where the history and the log go, is a temporary folder for the run.
export XDG_DATA_HOME="$(mktemp -d)"
results="$XDG_DATA_HOME/results.xml"
status=0
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/SolreNor.Ssms.Tests.dll -noshadow -xml "$results" || status=$?
python3 -c 'import sys, xml.etree.ElementTree as E; a = E.parse(sys.argv[1]).getroot().find("assembly"); print(a.get("passed"), "passed,", int(a.get("failed")) + int(a.get("errors")), "failed")' "$results"
exit $status
