#!/bin/sh
# Remplaçant de test (stand-in) du serveur DocFace / BrateLor — démarrage.
#
#   stubs/server/start.sh [port]        (port par défaut : 8443)
#
# 1. crée si besoin un certificat auto-signé CN=localhost
#    (subjectAltName DNS:localhost, IP:127.0.0.1) dans stubs/server/run/ ;
# 2. le fait approuver par Mono pour l'utilisateur courant (magasin BTLS
#    ~/.config/.mono/new-certs/Trust/, sans toucher au magasin machine) ;
# 3. lance server.py sur https://localhost:PORT/, lié à 127.0.0.1 seulement.
set -eu

ICI=$(cd "$(dirname "$0")" && pwd)
PORT=${1:-8443}
RUN="$ICI/run"
CERT="$RUN/cert.pem"
KEY="$RUN/key.pem"

case "$PORT" in
  ''|*[!0-9]*) echo "Port invalide : $PORT" >&2; exit 2 ;;
esac

mkdir -p "$RUN"
if [ ! -s "$CERT" ] || [ ! -s "$KEY" ]; then
  echo "Création du certificat de test (CN=localhost) dans $RUN" >&2
  ( umask 077
    openssl req -x509 -newkey rsa:2048 -sha256 -nodes -days 825 \
      -subj "/CN=localhost" \
      -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
      -keyout "$KEY" -out "$CERT" 2>/dev/null )
  chmod 644 "$CERT"
fi

# Approbation par Mono (vérifié avec Mono 6.8, fournisseur TLS par défaut « btls ») :
# il faut et il suffit que le certificat (auto-signé, donc sa propre racine) soit,
# en PEM, dans le magasin « Trust » BTLS de l'utilisateur :
#   ~/.config/.mono/new-certs/Trust/<openssl x509 -subject_hash>.<n>
# (le magasin « ancien » ~/.config/.mono/certs/Trust/ n'est pas lu par btls).
# On ne passe pas par « cert-sync --user » : c'est une SYNCHRONISATION (elle retire
# du magasin ce qui n'est pas dans le fichier donné) et, quand le certificat est
# recréé avec le même sujet, elle efface l'ancien fichier <hash>.0 sans laisser le
# nouveau : Mono refuse alors la connexion (TrustFailure). Copie directe, donc.
# Attention : Mono ignore le subjectAltName IP ; utiliser https://localhost:PORT/
# et non https://127.0.0.1:PORT/ (refus « RemoteCertificateNameMismatch »).
TRUST="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust"
HASH=$(openssl x509 -in "$CERT" -noout -subject_hash)
mkdir -p "$TRUST"
n=0
while [ -e "$TRUST/$HASH.$n" ] && ! cmp -s "$CERT" "$TRUST/$HASH.$n"; do n=$((n + 1)); done
if [ ! -e "$TRUST/$HASH.$n" ]; then
  cp "$CERT" "$TRUST/$HASH.$n"
  echo "Certificat de test approuvé par Mono : $TRUST/$HASH.$n" >&2
fi

exec python3 "$ICI/server.py" --port "$PORT" --cert "$CERT" --key "$KEY" --donnees "$ICI/donnees.json"
