#!/usr/bin/env bash
# Starts the launcher here: builds it and the stand-ins, starts the server stand-in on 127.0.0.1
# with the game stand-in as its game data, and runs the launcher under Mono in Xvfb with the url
# (bk1) and fallback (bm3) options pointing at it, with a window manager (metacity) and a tray host
# (trayer) started first in the same Xvfb. Standard input and output are the page.
set -e
cd "$(dirname "$0")/.."
porta=${PORTA:-8790}
for p in src/DravoLin.csproj stubs/server/Server.csproj stubs/game/Game.csproj; do
  dotnet build "$p" -v q -nologo >&2
done
mono stubs/server/bin/Debug/net48/servidor.exe --porta "$porta" --jogo stubs/game/bin/Debug/net48/dd1.exe >&2 &
servidor=$!
trap 'kill $servidor 2>/dev/null' EXIT
sleep 1
xvfb-run -a -s "-screen 0 1600x1000x24" bash -c '
  metacity >&2 &
  trayer --edge top --align right --widthtype request --height 24 >&2 &
  sleep 1
  exec mono src/bin/Debug/net48/DravoLin.exe "$@"' iniciar \
  "bk1=http://127.0.0.1:$porta/" "bm3=http://127.0.0.1:$porta/dados/" "$@"
