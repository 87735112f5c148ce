#!/usr/bin/env bash
# Construit DocFace et les remplaçants de stubs/, démarre le remplaçant du serveur puis, sous Xvfb :
# les tests du programme (--unittest, section bout en bout comprise), --selftest avec le logiciel
# médical remplaçant ouvert (OCR et lecture de la fenêtre), et --screenshots (toutes les captures).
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
export LD_LIBRARY_PATH="$PWD/stubs/bin" PATH="$PWD/stubs/ocr:$PATH" PORT="$port" JOURNAL="$journal"
set +e
xvfb-run -a -s "-screen 0 1600x1000x24" bash -c '
  mono bin/Release/DocFace.exe --unittest --server "https://localhost:$PORT" --email dr.installateur@example.test | tee "$JOURNAL/tests.log"
  echo "unittest=${PIPESTATUS[0]}" > "$JOURNAL/codes"
  stubs/bin/cl --login re --portable "06 39 98 12 34" & cl=$!
  sleep 1
  HOME="$JOURNAL/home" mono bin/Release/DocFace.exe --selftest
  kill $cl
  mono bin/Release/DocFace.exe --screenshots "$JOURNAL/captures"
  echo "captures=$?" >> "$JOURNAL/codes"'
set -e
. "$journal/codes"
selftest="$journal/home/.local/share/DocFace/data/logs/selftest.log"
cat "$selftest"
ok=$(sed -n 's/^RESULTAT \([0-9]*\) ok.*/\1/p' "$journal/tests.log"); ok=${ok:-0}
ko=$(sed -n 's/^RESULTAT [0-9]* ok, \([0-9]*\) echec.*/\1/p' "$journal/tests.log"); ko=${ko:-1}
verifier() { if eval "$2"; then ok=$((ok + 1)); echo "  ok   $1"; else ko=$((ko + 1)); echo "  FAIL $1"; fi; }
verifier "selftest : OCR, lectures synthétiques et chemin rapide" \
  '[ "$(grep -cE "ocr_helper=ok|synthetic_mobile=ok|production_path_fake=ok|fast_path_fake=ok" "$selftest")" = 4 ]'
verifier "selftest : fenêtre du logiciel médical et médecin re" 'grep -q "live_read_0 proc=True open=True login=re contexte=oui" "$selftest"'
verifier "captures : 35 images, aucun texte coupé (code $captures)" \
  '[ "$captures" = 0 ] && [ "$(ls "$journal/captures"/*.png | wc -l)" = 35 ]'
echo "$ok passed, $ko failed"
[ "$unittest" = 0 ] && [ "$ko" = 0 ]
