#!/usr/bin/env bash
# Builds the launcher and the game stand-in, starts the update-site stand-in (stubs/site.py) and the
# launcher through it on the current DISPLAY. The site stops when the launcher exits.
set -eu
cd "$(dirname "$0")/.."
dotnet build src/ChmatakovLauncher.csproj -c Release -nologo -v q
dotnet build stubs/game/Game.csproj -c Release -nologo -v q
python3 stubs/site.py stubs/game/bin/Release/net48/ChmatakovGame.exe 1.0 8443 & site=$!
trap 'kill $site' EXIT
until (: </dev/tcp/127.0.0.1/8443) 2>/dev/null; do sleep 0.2; done
https_proxy=http://127.0.0.1:8443 mono src/bin/Release/net48/ChmatakovLauncher.exe
