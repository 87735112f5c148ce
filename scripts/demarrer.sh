#!/usr/bin/env bash
# Démarre DocFace avec ses remplaçants : serveur de test (https://localhost:PORT, 8443 par défaut),
# logiciel médical `cl` (options passées telles quelles, ex. --login re --portable "06 39 98 12 34"),
# OCR par tesseract et user32 sur Xlib. Il faut un affichage X (DISPLAY, ou xvfb-run).
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs
dotnet build DocFace.csproj -c Release -nologo -v q
port=${PORT:-8443}
(exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null || { bash stubs/server/start.sh "$port" & }
# Le programme s'adresse au serveur par l'attribut « server » de poste.xml.
config="${XDG_DATA_HOME:-$HOME/.local/share}/DocFace/data/config"
mkdir -p "$config"
[ -f "$config/poste.xml" ] || printf '<poste server="https://localhost:%s" />\n' "$port" > "$config/poste.xml"
stubs/bin/cl "$@" &
export LD_LIBRARY_PATH="$PWD/stubs/bin" PATH="$PWD/stubs/ocr:$PATH"
exec mono bin/Release/DocFace.exe
