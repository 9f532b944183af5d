#!/usr/bin/env bash
# Builds the launcher and runs its tests under Mono; ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build src/ChmatakovLauncher.csproj -c Release -nologo -v q || exit 1
dotnet build stubs/game/Game.csproj -c Release -nologo -v q || exit 1
exe=$PWD/src/bin/Release/net48/ChmatakovLauncher.exe game=$PWD/stubs/game/bin/Release/net48/ChmatakovGame.exe
passed=0 failed=0
check() { if "$@"; then echo "PASS $1"; passed=$((passed+1)); else echo "FAIL $1"; failed=$((failed+1)); fi; }

self_test() {
  local log; log=$(mktemp)
  mono "$exe" --self-test "$log" && grep -q '^PASS' "$log"; local rc=$?
  cat "$log"; echo; rm -f "$log"; return $rc
}
check self_test

# End-to-end: a copy of the launcher in a new folder, through the update-site stand-in, under Xvfb.
display=$(mktemp)
Xvfb -displayfd 3 -screen 0 800x600x24 3>"$display" 2>/dev/null & xvfb=$!
trap 'kill $xvfb; rm -f "$display"' EXIT
wait_for() { local i; for ((i=0; i<$1*5; i++)); do "${@:2}" && return 0; sleep 0.2; done; return 1; }
wait_for 10 test -s "$display" && export DISPLAY=:$(cat "$display")
port=8460
new_folder() { dir=$(mktemp -d); cp "$exe" "$dir/"; }
# Serves $1 from the site stand-in and starts the launcher of $dir through it.
launch() {
  port=$((port+1))
  python3 stubs/site.py "$1" 2 $port 2>"$dir.log" & site=$!
  wait_for 30 bash -c "(: </dev/tcp/127.0.0.1/$port) 2>/dev/null"
  https_proxy=http://127.0.0.1:$port mono "$dir/ChmatakovLauncher.exe" & launcher=$!
}
game_pid() { pgrep -f "$dir/Chmatákov 2.exe"; }
exited() { ! kill -0 "$1" 2>/dev/null; }
no_download_left() { ! ls "$dir"/.chmatakov-*.download >/dev/null 2>&1; }
end() { kill $site $launcher $(game_pid) 2>/dev/null; wait $site $launcher 2>/dev/null; rm -rf "$dir" "$dir".*; }

downloads_and_starts_game() {
  new_folder; launch "$game"
  wait_for 60 game_pid >/dev/null && wait_for 20 exited $launcher \
    && cmp "$game" "$dir/Chmatákov 2.exe" && no_download_left; local rc=$?; end; return $rc
}
check downloads_and_starts_game

current_game_starts_without_download() {
  new_folder; cp "$game" "$dir/Chmatákov 2.exe"; launch "$game"
  wait_for 60 game_pid >/dev/null && wait_for 20 exited $launcher \
    && grep -q 'GET /update.json' "$dir.log" && ! grep -q 'GET /ChmatakovGame.exe' "$dir.log"; local rc=$?; end; return $rc
}
check current_game_starts_without_download

non_exe_download_keeps_old_game() {
  new_folder; printf 'MZ older game' > "$dir/Chmatákov 2.exe"; printf 'not an exe' > "$dir.exe"; launch "$dir.exe"
  wait_for 60 grep -q "GET /${dir##*/}.exe" "$dir.log" && sleep 5 && ! exited $launcher && ! game_pid >/dev/null \
    && [ "$(cat "$dir/Chmatákov 2.exe")" = 'MZ older game' ] && no_download_left; local rc=$?; end; return $rc
}
check non_exe_download_keeps_old_game

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
