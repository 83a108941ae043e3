#!/usr/bin/env bash
# Stand-in for an installed TIE95 (the game itself can't be had here): makes, in the folder given,
# a TIE95.exe of 1 MiB of random bytes and the registry entry the game's installer leaves,
# kept as Mono's registry in FOLDER/registry (start the wizard with MONO_REGISTRY_PATH=FOLDER/registry).
# Usage: stubs/make-game.sh FOLDER
set -euo pipefail
mkdir -p "$1"
dir=$(cd "$1" && pwd)
head -c 1048576 /dev/urandom > "$dir/TIE95.exe"
key="$dir/registry/LocalMachine/software/lucasarts entertainment company llc/tie95/1.0"
mkdir -p "$key"
echo "<values><value name=\"Executable\" type=\"string\">$dir/TIE95.exe</value></values>" > "$key/values.xml"
