#!/usr/bin/env bash
# Ships the plug-in into a game's BepInEx folder (default ./BepInEx): the dev-mode layout saved in
# BepInEx/config/unlocktree.layout.json goes into src/ (embedded in the DLL), then a Release build
# is copied to BepInEx/plugins/. Here the build links against stubs/, so that DLL loads only in the
# example's host; for the game, build against the game's, Unity's, BepInEx's and Jotunn's assemblies.
set -euo pipefail
cd "$(dirname "$0")"
bepinex="${1:-BepInEx}"
if [ -f "$bepinex/config/unlocktree.layout.json" ]; then cp "$bepinex/config/unlocktree.layout.json" src/; fi
dotnet build src -c Release
mkdir -p "$bepinex/plugins"
cp src/bin/Release/netstandard2.1/UnlockTree.dll "$bepinex/plugins/"
