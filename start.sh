#!/usr/bin/env bash
# Starts the stand-in update and online service (stubs/Services) on 127.0.0.1, then the player
# under Mono, in Xvfb when no display is set. Arguments go to the player (one result file).
set -e
cd "$(dirname "$0")"
dotnet build FENTEVIK.sln -nologo -v q >/dev/null
player=App/bin/Debug/net48/FENTEVIK.Player.exe
mono stubs/Services/bin/Debug/net48/Services.exe "$player" &
trap 'kill $!' EXIT
sleep 1
if [ -n "${DISPLAY:-}" ]; then mono "$player" "$@"; else xvfb-run -a mono "$player" "$@"; fi
