#!/usr/bin/env bash
# Builds the launcher and the game's stand-in, lays out a game folder in game/ (once: delete it to
# start over), and starts the launcher from it with this script's arguments.
set -e
cd "$(dirname "$0")"
bin=bin/Debug/net48
for p in src/Launcher.csproj stubs/Game/Game.csproj; do dotnet build -nologo -v q "$p"; done
if [ ! -d game ]; then
  mkdir -p game/data
  cp src/$bin/Launcher.exe game/
  cp stubs/Game/$bin/DinoRacingXtreme.exe stubs/Game/update.cfg game/data/
fi
cd game
MONO_IOMAP=all mono Launcher.exe "$@"
