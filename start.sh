#!/usr/bin/env bash
# Builds the launcher and the stand-ins, lays out a game folder in game/ (once: delete it to start
# over), serves a demo build 2 from updates/ on the update server's stand-in, and starts the
# launcher from game/ against it with this script's arguments.
set -e
cd "$(dirname "$0")"
bin=bin/Debug/net48
for p in src/Launcher.csproj stubs/Game/Game.csproj stubs/UpdateServer/UpdateServer.csproj; do dotnet build -nologo -v q "$p"; done
if [ ! -d game ]; then
  mkdir -p game/data
  cp src/$bin/Launcher.exe game/
  cp stubs/Game/$bin/DinoRacingXtreme.exe stubs/Game/update.cfg game/data/
fi
rm -rf updates && mkdir -p updates/demo/data
cp src/$bin/Launcher.exe updates/demo/
cp stubs/Game/$bin/DinoRacingXtreme.exe updates/demo/data/
printf 'channel=demo\nbuild=2\n' > updates/demo/data/update.cfg
echo 'Build 2 of the demo.' > updates/demo/whatsnew.txt
printf 'A new volcano track.\nRaptors are faster.\n' > updates/demo.txt
port=${DRX_PORT:-8780}
mono stubs/UpdateServer/$bin/UpdateServer.exe $port updates &
trap "kill $!" EXIT
sleep 1
cd game
DRX_UPDATE_SITE=http://127.0.0.1:$port MONO_IOMAP=all mono Launcher.exe "$@"
