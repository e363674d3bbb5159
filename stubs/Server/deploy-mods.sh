#!/usr/bin/env bash
# Part of the game-server stand-in: builds every server mod (a numbered folder's csproj that holds a
# public IModMetadata class) into <mods folder>/<name>/, its data files beside its DLL; <name> is the
# csproj's <ModFolderName> property, or else the project's file name. A mod that fails to build is named and skipped.
# Usage: stubs/Server/deploy-mods.sh [mods folder, default ./user/mods] [Configuration, default Debug]
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
mods="$(realpath -m "${1:-user/mods}")"
config="${2:-Debug}"
for proj in "$root"/0*_*/*.csproj "$root"/0*_*/*/*.csproj "$root"/0*_*/*/*/*.csproj; do
  [ -f "$proj" ] || continue
  grep -rqsE --include='*.cs' 'class [A-Za-z_]+ *: *IModMetadata' "$(dirname "$proj")" || continue
  name="$(sed -n 's:.*<ModFolderName>\(.*\)</ModFolderName>.*:\1:p' "$proj")"
  name="${name:-$(basename "$proj" .csproj)}"
  echo "deploy $name -> $mods/$name"
  if ! out="$(dotnet build "$proj" -c "$config" -v q -nologo -o "$mods/$name" 2>&1)"; then
    echo "$out" | grep -E ' error ' | sort -u | head -5
    echo "FAILED to build $proj (skipped)"
  fi
done
