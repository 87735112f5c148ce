#!/usr/bin/env python3
# -*- coding: utf-8 -*-
"""Remplaçant de test (stand-in) du serveur DocFace / BrateLor.

Ce n'est PAS le vrai serveur : bibliothèque standard Python uniquement, état en
mémoire (perdu à l'arrêt), amorcé depuis donnees.json. Les contrôles sont réels
(codes à usage unique, essais comptés, jetons par poste, identifiants uniques…),
mais aucun e-mail n'est envoyé (le code est renvoyé dans « code_test ») et tout
abonnement est impayé (« inactif ») : aucun envoi n'aboutit jamais.
Aucune mise à jour n'est publiée (pas de clé de signature).

Journal : une ligne par requête sur stderr (méthode, chemin sans requête, statut),
jamais le téléphone, le code ni le jeton.

Usage : server.py --port 8443 --cert run/cert.pem --key run/key.pem [--donnees donnees.json]
"""
import argparse
import hmac
import json
import os
import re
import secrets
import ssl
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

CODE_MINUTES = 15          # durée de validité d'un code
CODE_ESSAIS = 5            # essais avant blocage
DEMANDES_PAR_HEURE = 10    # codes demandés par e-mail et par heure
NB_DIRECT, NB_ETENDU = 6, 10

RE_EMAIL = re.compile(r"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$")
RE_LOGIN = re.compile(r"^[a-z0-9][a-z0-9._\-]{0,31}$")
RE_MOBILE = re.compile(r"^0[67][0-9]{8}$")


class Erreur(Exception):
    """Réponse d'erreur : {"ok": false, "error": code, ...extra}."""

    def __init__(self, statut, code, **extra):
        super().__init__(code)
        self.statut, self.code, self.extra = statut, code, extra


class Etat:
    """Tout l'état du remplaçant, protégé par un verrou unique."""

    def __init__(self, chemin):
        with open(chemin, encoding="utf-8") as f:
            d = json.load(f)
        self.comptes = {c["email"].lower(): dict(c) for c in d["comptes"]}
        self.medecins = {c["id"]: c for c in self.comptes.values()}   # id -> compte
        self.catalogues = d.get("catalogues", {})
        self.codes = {}       # e-mail -> {code, expire, restant}
        self.demandes = {}    # e-mail -> [horodatages des demandes de code]
        self.postes = {}      # id -> {id, nom, token, cabinet, logiciel, version, medecins: {id: login}}
        self.jetons = {}      # jeton -> id du poste
        self.boutons = {}     # id médecin -> {direct: [...], etendu: [...]}
        self.verrou = threading.Lock()

    # ----- comptes et codes -----------------------------------------------------
    def compte(self, email):
        email = (email or "").strip().lower() if isinstance(email, str) else ""
        if len(email) > 120 or not RE_EMAIL.match(email):
            raise Erreur(400, "email_invalide")
        return email, self.comptes.get(email)

    def demander_code(self, email, motif):
        if motif not in ("installation", "ajout_medecin"):
            raise Erreur(400, "motif_invalide")
        email, compte = self.compte(email)
        maintenant = time.time()
        recentes = [t for t in self.demandes.get(email, []) if maintenant - t < 3600]
        if len(recentes) >= DEMANDES_PAR_HEURE:
            raise Erreur(429, "trop_de_demandes")
        recentes.append(maintenant)
        self.demandes[email] = recentes
        if compte is None:
            raise Erreur(404, "compte_introuvable")
        code = "%06d" % secrets.randbelow(1000000)
        self.codes[email] = {"code": code, "expire": maintenant + CODE_MINUTES * 60, "restant": CODE_ESSAIS}
        local, domaine = email.split("@", 1)
        return {"ok": True, "envoye": True, "email_masque": local[0] + "***@" + domaine,
                "expire_minutes": CODE_MINUTES, "code_test": code}

    def verifier_code(self, email, code):
        """Contrôle partagé ; consomme le code s'il est bon. Rend le compte."""
        email, compte = self.compte(email)
        if compte is None:
            raise Erreur(404, "compte_introuvable")
        c = self.codes.get(email)
        if c is None or time.time() > c["expire"]:
            self.codes.pop(email, None)
            raise Erreur(400, "code_expire")
        if c["restant"] <= 0:
            raise Erreur(400, "code_bloque")
        saisi = re.sub(r"\s+", "", code) if isinstance(code, str) else ""
        if not hmac.compare_digest(saisi.encode(), c["code"].encode()):
            c["restant"] -= 1
            if c["restant"] <= 0:
                raise Erreur(400, "code_bloque", restant=0)
            raise Erreur(400, "code_incorrect", restant=c["restant"])
        del self.codes[email]   # usage unique
        return compte

    # ----- postes et médecins ---------------------------------------------------
    def poste_du_jeton(self, entete):
        jeton = entete[7:].strip() if entete and entete.startswith("Bearer ") else ""
        for j, pid in self.jetons.items():
            if jeton and hmac.compare_digest(j.encode(), jeton.encode()):
                return self.postes[pid]
        raise Erreur(401, "non_autorise")

    @staticmethod
    def login_valide(login):
        if login is None:
            return ""   # identifiant facultatif
        login = login.strip().lower() if isinstance(login, str) else None
        if login is None or (login and not RE_LOGIN.match(login)):
            raise Erreur(400, "login_invalide")
        return login

    @staticmethod
    def verifier_unicite(poste, login, sauf=None):
        if login and any(l == login for m, l in poste["medecins"].items() if m != sauf):
            raise Erreur(409, "login_deja_utilise")

    @staticmethod
    def medecin_du_poste(poste, mid):
        if not isinstance(mid, str) or mid not in poste["medecins"]:
            raise Erreur(404, "medecin_introuvable")
        return mid

    def vue_medecin(self, poste, mid, avec_abonnement=False):
        c = self.medecins[mid]
        v = {"id": mid, "nom_prononce": c["nom_prononce"], "prenom": c["prenom"],
             "specialite": c["specialite"], "login": poste["medecins"][mid]}
        if avec_abonnement:
            v["abonnement"] = {"statut": "inactif"}
        return v

    def creer_poste(self, b):
        login = self.login_valide(b.get("login"))
        nom = b.get("nom_poste")
        if not isinstance(nom, str) or not nom.strip() or len(nom) > 200:
            raise Erreur(400, "nom_poste_invalide")
        compte = self.verifier_code(b.get("email"), b.get("code"))
        if not compte.get("cabinet"):  # compte sans cabinet : cabinet personnel
            compte["cabinet"] = "Cabinet du Dr %s %s" % (compte["prenom"], compte["nom_prononce"])
        pid = "p-" + secrets.token_hex(6)
        jeton = secrets.token_urlsafe(32)
        poste = {"id": pid, "nom": nom.strip(), "token": jeton, "cabinet": compte["cabinet"],
                 "logiciel": str(b.get("logiciel") or ""), "version": str(b.get("version") or ""),
                 "medecins": {compte["id"]: login}}
        self.postes[pid], self.jetons[jeton] = poste, pid
        return 201, {"ok": True, "poste": {"id": pid, "nom": poste["nom"], "token": jeton},
                     "medecin": self.vue_medecin(poste, compte["id"]),
                     "abonnement": {"ok": False, "statut": "inactif"}}

    def ajouter_medecin(self, poste, b):
        login = self.login_valide(b.get("login"))
        self.verifier_unicite(poste, login)
        email, compte = self.compte(b.get("email"))
        if compte is not None and compte["id"] in poste["medecins"]:
            raise Erreur(409, "medecin_deja_present")   # le code n'est pas consommé
        compte = self.verifier_code(email, b.get("code"))
        poste["medecins"][compte["id"]] = login
        return 201, {"ok": True, "medecin": self.vue_medecin(poste, compte["id"]),
                     "abonnement": {"statut": "inactif"}}

    def changer_login(self, poste, b):
        mid = self.medecin_du_poste(poste, b.get("medecin"))
        login = self.login_valide(b.get("login"))
        self.verifier_unicite(poste, login, sauf=mid)
        poste["medecins"][mid] = login
        return 200, {"ok": True, "medecin": self.vue_medecin(poste, mid)}

    def retirer(self, poste, b):
        mid = self.medecin_du_poste(poste, b.get("medecin"))
        del poste["medecins"][mid]
        return 200, {"ok": True}

    # ----- vidéos, boutons, envois ----------------------------------------------
    def catalogue(self, mid):
        return self.catalogues.get(self.medecins[mid]["specialite"], [])

    def vue_boutons(self, mid):
        cat = self.catalogue(mid)
        if mid not in self.boutons:
            direct = [v["slug"] for v in cat if v.get("disponible")][:NB_DIRECT]
            self.boutons[mid] = {"direct": direct + [None] * (NB_DIRECT - len(direct)),
                                 "etendu": [None] * NB_ETENDU}
        b = self.boutons[mid]
        return 200, {"ok": True,
                     "catalogue": [{"slug": v["slug"], "titre": v["titre"], "disponible": bool(v.get("disponible")),
                                    "pret": bool(v.get("disponible"))} for v in cat],
                     "direct": list(b["direct"]), "etendu": list(b["etendu"])}

    def poser_boutons(self, mid, b):
        direct, etendu = b.get("direct"), b.get("etendu")
        if not (isinstance(direct, list) and isinstance(etendu, list)
                and len(direct) == NB_DIRECT and len(etendu) == NB_ETENDU):
            raise Erreur(400, "format_invalide")
        slugs = {v["slug"] for v in self.catalogue(mid)}
        vus = set()
        for s in direct + etendu:
            if s is None:
                continue
            if not isinstance(s, str) or s not in slugs:
                raise Erreur(400, "video_inconnue")
            if s in vus:
                raise Erreur(400, "doublon")
            vus.add(s)
        self.boutons[mid] = {"direct": list(direct), "etendu": list(etendu)}
        return self.vue_boutons(mid)

    def envoyer(self, poste, b):
        mid = self.medecin_du_poste(poste, b.get("medecin"))
        tel = b.get("telephone")
        if not isinstance(tel, str) or not RE_MOBILE.match(tel):
            raise Erreur(400, "telephone_invalide")
        video = next((v for v in self.catalogue(mid) if v["slug"] == b.get("video")), None)
        if video is None:
            raise Erreur(404, "video_inconnue")
        if not video.get("disponible"):
            raise Erreur(409, "video_indisponible")
        # Remplaçant de facturation : tout abonnement est impayé, toujours.
        raise Erreur(402, "abonnement_inactif")


class Gestionnaire(BaseHTTPRequestHandler):
    server_version = "DocFace-remplacant/1"
    sys_version = ""
    protocol_version = "HTTP/1.1"
    etat = None  # fixé au démarrage
    timeout = 30  # secondes : une connexion muette ne garde pas un fil indéfiniment

    def log_message(self, fmt, *args):  # journal par défaut coupé (il contiendrait la requête)
        pass

    def repondre(self, statut, corps):
        data = json.dumps(corps, ensure_ascii=False).encode("utf-8")
        self.send_response(statut)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(data)
        sys.stderr.write("%s %s %s %d\n" % (time.strftime("%H:%M:%S"), self.command,
                                            urlsplit(self.path).path[:200], statut))

    def corps_json(self):
        try:
            n = int(self.headers.get("Content-Length") or 0)
        except ValueError:
            n = -1
        if n < 0 or n > 65536:
            self.close_connection = True
            raise Erreur(413 if n > 0 else 400, "trop_volumineux" if n > 0 else "json_invalide")
        brut = self.rfile.read(n) if n > 0 else b""
        try:
            b = json.loads(brut.decode("utf-8")) if brut.strip() else {}
        except (ValueError, UnicodeDecodeError):
            raise Erreur(400, "json_invalide")
        if not isinstance(b, dict):
            raise Erreur(400, "json_invalide")
        return b

    def traiter(self):
        url = urlsplit(self.path)
        chemin, q = url.path, parse_qs(url.query)
        m, e = self.command, self.etat
        try:
            b = self.corps_json() if m in ("POST", "PUT") else {}
            with e.verrou:
                statut, corps = self.router(e, m, chemin, q, b)
        except Erreur as x:
            statut, corps = x.statut, dict({"ok": False, "error": x.code}, **x.extra)
        except Exception as x:  # jamais de trace détaillée côté client
            sys.stderr.write("erreur interne : %s\n" % type(x).__name__)
            statut, corps = 500, {"ok": False, "error": "erreur_interne"}
        self.repondre(statut, corps)

    def router(self, e, m, chemin, q, b):
        if (m, chemin) == ("POST", "/api/installation/code"):
            return 200, e.demander_code(b.get("email"), b.get("motif"))
        if (m, chemin) == ("POST", "/api/installation/poste"):
            return e.creer_poste(b)
        if not chemin.startswith("/api/poste/"):
            raise Erreur(404, "introuvable")
        routes = {("GET", "/api/poste/medecins"), ("POST", "/api/poste/medecins"),
                  ("PUT", "/api/poste/medecins/login"), ("POST", "/api/poste/medecins/retirer"),
                  ("GET", "/api/poste/abonnement"), ("GET", "/api/poste/boutons"),
                  ("PUT", "/api/poste/boutons"), ("POST", "/api/poste/envois")}
        if (m, chemin) not in routes:
            raise Erreur(404, "introuvable")
        poste = e.poste_du_jeton(self.headers.get("Authorization"))
        if chemin == "/api/poste/medecins":
            if m == "GET":
                return 200, {"ok": True, "medecins": [e.vue_medecin(poste, i, True) for i in poste["medecins"]]}
            return e.ajouter_medecin(poste, b)
        if chemin == "/api/poste/medecins/login":
            return e.changer_login(poste, b)
        if chemin == "/api/poste/medecins/retirer":
            return e.retirer(poste, b)
        if chemin == "/api/poste/envois":
            return e.envoyer(poste, b)
        mid = e.medecin_du_poste(poste, (q.get("medecin") or [""])[0])
        if chemin == "/api/poste/abonnement":
            return 200, {"ok": True, "abonnement": {"ok": False, "statut": "inactif"}}
        return e.vue_boutons(mid) if m == "GET" else e.poser_boutons(mid, b)

    def do_GET(self):
        self.traiter()

    def do_POST(self):
        self.traiter()

    def do_PUT(self):
        self.traiter()

    def do_DELETE(self):
        self.traiter()


class Serveur(ThreadingHTTPServer):
    daemon_threads = True

    def handle_error(self, request, client_address):
        # poignée de main refusée (certificat non approuvé), client parti… : une ligne, pas de trace
        x = sys.exc_info()[1]
        sys.stderr.write("%s connexion interrompue : %s\n" % (time.strftime("%H:%M:%S"),
                                                             getattr(x, "reason", None) or type(x).__name__))


def main():
    ici = os.path.dirname(os.path.abspath(__file__))
    p = argparse.ArgumentParser(description="Remplaçant de test du serveur DocFace (HTTPS, 127.0.0.1).")
    p.add_argument("--port", type=int, default=8443)
    p.add_argument("--cert", required=True)
    p.add_argument("--key", required=True)
    p.add_argument("--donnees", default=os.path.join(ici, "donnees.json"))
    a = p.parse_args()
    Gestionnaire.etat = Etat(a.donnees)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.minimum_version = ssl.TLSVersion.TLSv1_2
    ctx.load_cert_chain(a.cert, a.key)
    httpd = Serveur(("127.0.0.1", a.port), Gestionnaire)
    # poignée de main TLS faite dans le fil de la requête, pas dans la boucle d'acceptation
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True, do_handshake_on_connect=False)
    sys.stderr.write("Remplaçant DocFace : https://localhost:%d/ (127.0.0.1 uniquement)\n" % a.port)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()


if __name__ == "__main__":
    main()
