#!/usr/bin/env bash
# Construit DocFace et les remplaçants de stubs/, démarre le remplaçant du serveur puis lance
# les tests du programme (DocFace.exe --unittest, section bout en bout comprise) sous Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs
dotnet build DocFace.csproj -c Release -nologo -v q
port=${PORT:-8443}
journal=$(mktemp -d)
bash stubs/server/start.sh "$port" 2> "$journal/serveur.log" &
serveur=$!
trap 'kill $serveur 2>/dev/null || true' EXIT
for i in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
export LD_LIBRARY_PATH="$PWD/stubs/bin" PATH="$PWD/stubs/ocr:$PATH"
set +e
xvfb-run -a -s "-screen 0 1600x1000x24" mono bin/Release/DocFace.exe --unittest \
    --server "https://localhost:$port" --email dr.installateur@example.test | tee "$journal/tests.log"
code=${PIPESTATUS[0]}
set -e
sed -n 's/^RESULTAT \([0-9]*\) ok, \([0-9]*\) echec.*/\1 passed, \2 failed/p' "$journal/tests.log"
exit "$code"
