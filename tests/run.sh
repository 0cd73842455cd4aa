#!/usr/bin/env bash
# Builds everything (the stand-ins in stubs/ included) and runs all tests under Mono against a
# throwaway PostgreSQL that it starts and stops, unless PGHOST names a server. Ends with
# "N passed, N failed" and fails when a test fails.
set -euo pipefail
cd "$(dirname "$0")/.."
source tests/pg.sh
dotnet build quaritix.sln -nologo -v q
pg_start
trap pg_stop EXIT
export MONO_EVENTLOG_TYPE="local:$(mktemp -d /tmp/agent-eventlog.XXXXXX)"
results=$(mktemp /tmp/agent-tests.XXXXXX.xml)
rc=0
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/Tests.dll -noshadow -xml "$results" "$@" || rc=$?
# The first count of that name in the results, 0 when there is none.
count() { grep -o "$1=\"[0-9]*\"" "$results" | head -1 | grep -o '[0-9]*' || echo 0; }
total=$(count total) failed=$(count failed) skipped=$(count skipped) errors=$(count errors)
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
[ "$total" -gt 0 ] || rc=1
exit $rc
