#!/usr/bin/env bash
# Builds the launcher and runs its tests under Mono; ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build src/ChmatakovLauncher.csproj -c Release -nologo -v q || exit 1
exe=$PWD/src/bin/Release/net48/ChmatakovLauncher.exe
passed=0 failed=0
check() { if "$@"; then echo "PASS $1"; passed=$((passed+1)); else echo "FAIL $1"; failed=$((failed+1)); fi; }

self_test() {
  local log; log=$(mktemp)
  mono "$exe" --self-test "$log" && grep -q '^PASS' "$log"; local rc=$?
  cat "$log"; echo; rm -f "$log"; return $rc
}
check self_test

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
