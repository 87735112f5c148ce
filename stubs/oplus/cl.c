/*
 * Stand-in (remplaçant) Linux du logiciel médical « Oplus » pour tester DocFace : programme X11
 * nommé « cl », fenêtre de classe gdkWindowToplevel (_NET_WM_PID posé), titre portant le login
 * comme le vrai logiciel, et une fiche patient simple avec un cadre « Téléphones » lisible par OCR.
 * Usage : cl [--login re] [--poste POSTE1] [--medecin "Dr DURAND Jérôme"] [--patient "M. EXEMPLE Jean"]
 *            [--personnel N] [--travail N] [--portable N] [--titre T] [--x 40] [--y 40]
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/Xft/Xft.h>
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <unistd.h>

#define LARGEUR 900
#define HAUTEUR 600

static volatile sig_atomic_t arret;
static void sur_signal(int s) { (void)s; arret = 1; }

static Display *dpy;
static Window win;
static XftDraw *dessin;
static XftFont *police, *gras;
static const char *medecin = "Dr DURAND Jérôme", *patient = "M. EXEMPLE Jean";
static const char *libelles[3] = { "Personnel", "Travail", "Portable" };
static const char *numeros[3] = { "01 99 00 12 34", "01 99 00 56 78", "06 39 98 12 34" };
static char titre[512];

static XftColor couleur(const char *nom)
{
    XftColor c;
    XftColorAllocName(dpy, DefaultVisual(dpy, DefaultScreen(dpy)),
                      DefaultColormap(dpy, DefaultScreen(dpy)), nom, &c);
    return c;
}

static void texte(XftFont *f, XftColor *c, int x, int y, const char *s)
{
    XftDrawStringUtf8(dessin, c, f, x, y, (const FcChar8 *)s, (int)strlen(s));
}

/* Cadre d'un pixel d'épaisseur. */
static void bord(XftColor *c, int x, int y, int w, int h)
{
    XftDrawRect(dessin, c, x, y, w, 1);
    XftDrawRect(dessin, c, x, y + h - 1, w, 1);
    XftDrawRect(dessin, c, x, y, 1, h);
    XftDrawRect(dessin, c, x + w - 1, y, 1, h);
}

static void dessiner(void)
{
    char ligne[600];
    XftColor fond = couleur("#ECECEC"), bandeau = couleur("#2F5597"), blanc = couleur("#FFFFFF");
    XftColor noir = couleur("#000000"), gris = couleur("#808080"), sombre = couleur("#202020");

    XftDrawRect(dessin, &fond, 0, 0, LARGEUR, HAUTEUR);
    XftDrawRect(dessin, &bandeau, 0, 0, LARGEUR, 44);
    texte(gras, &blanc, 16, 28, titre);

    snprintf(ligne, sizeof ligne, "Médecin : %s", medecin);
    texte(police, &sombre, 30, 84, ligne);
    snprintf(ligne, sizeof ligne, "Patient : %s", patient);
    texte(police, &sombre, 30, 116, ligne);

    /* Cadre « Téléphones » : libellé à gauche, champ blanc bordé à droite, lignes à 40 px. */
    texte(gras, &sombre, 30, 160, "Téléphones");
    bord(&gris, 30, 170, 420, 150);
    for (int i = 0; i < 3; i++) {
        int y = 190 + 40 * i;
        int base = y + (30 + police->ascent - police->descent) / 2;
        texte(police, &sombre, 50, base, libelles[i]);
        XftDrawRect(dessin, &blanc, 190, y, 220, 30);
        bord(&gris, 190, y, 220, 30);
        texte(police, &noir, 200, base, numeros[i]);
    }
    XFlush(dpy);
}

/* Titre en Latin-1 pour WM_NAME (le titre UTF-8 complet va dans _NET_WM_NAME). */
static void poser_titre(Atom utf8)
{
    char latin1[512];
    int k = 0;
    for (const unsigned char *p = (const unsigned char *)titre; *p && k < 510; p++) {
        if (*p < 0x80) latin1[k++] = (char)*p;
        else if ((*p & 0xE0) == 0xC0 && (p[1] & 0xC0) == 0x80) { latin1[k++] = (char)(((*p & 0x1F) << 6) | (p[1] & 0x3F)); p++; }
        else if ((*p & 0xC0) != 0x80) latin1[k++] = '?';
    }
    latin1[k] = 0;
    XStoreName(dpy, win, latin1);
    XChangeProperty(dpy, win, XInternAtom(dpy, "_NET_WM_NAME", False), utf8, 8, PropModeReplace,
                    (unsigned char *)titre, (int)strlen(titre));
}

int main(int argc, char **argv)
{
    const char *login = "re", *poste = "POSTE1", *titre_force = NULL;
    int x = 40, y = 40;
    for (int i = 1; i + 1 < argc; i += 2) {
        const char *o = argv[i], *v = argv[i + 1];
        if (!strcmp(o, "--login")) login = v;
        else if (!strcmp(o, "--poste")) poste = v;
        else if (!strcmp(o, "--medecin")) medecin = v;
        else if (!strcmp(o, "--patient")) patient = v;
        else if (!strcmp(o, "--personnel")) numeros[0] = v;
        else if (!strcmp(o, "--travail")) numeros[1] = v;
        else if (!strcmp(o, "--portable")) numeros[2] = v;
        else if (!strcmp(o, "--titre")) titre_force = v;
        else if (!strcmp(o, "--x")) x = atoi(v);
        else if (!strcmp(o, "--y")) y = atoi(v);
        else { fprintf(stderr, "cl : option inconnue %s\n", o); return 2; }
    }
    if (titre_force) snprintf(titre, sizeof titre, "%s", titre_force);
    else snprintf(titre, sizeof titre, "Oplus 5.2 - %s_-%s - Dossier %s", login, poste, patient);

    dpy = XOpenDisplay(NULL);
    if (!dpy) { fprintf(stderr, "cl : affichage X introuvable\n"); return 1; }
    int ecran = DefaultScreen(dpy);
    win = XCreateSimpleWindow(dpy, RootWindow(dpy, ecran), x, y, LARGEUR, HAUTEUR, 0,
                              BlackPixel(dpy, ecran), WhitePixel(dpy, ecran));

    XClassHint classe = { (char *)"cl", (char *)"gdkWindowToplevel" };
    XSetClassHint(dpy, win, &classe);
    XSizeHints *taille = XAllocSizeHints();
    taille->flags = USPosition | PPosition | PSize | PMinSize | PMaxSize;
    taille->x = x; taille->y = y;
    taille->width = taille->min_width = taille->max_width = LARGEUR;
    taille->height = taille->min_height = taille->max_height = HAUTEUR;
    XSetWMNormalHints(dpy, win, taille);
    XFree(taille);
    long pid = (long)getpid();
    XChangeProperty(dpy, win, XInternAtom(dpy, "_NET_WM_PID", False), XA_CARDINAL, 32,
                    PropModeReplace, (unsigned char *)&pid, 1);
    poser_titre(XInternAtom(dpy, "UTF8_STRING", False));
    Atom fermer = XInternAtom(dpy, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(dpy, win, &fermer, 1);
    XSelectInput(dpy, win, ExposureMask | StructureNotifyMask);

    police = XftFontOpenName(dpy, ecran, "DejaVu Sans:pixelsize=15");
    gras = XftFontOpenName(dpy, ecran, "DejaVu Sans:bold:pixelsize=16");
    if (!police || !gras) { fprintf(stderr, "cl : police DejaVu Sans introuvable\n"); return 1; }
    dessin = XftDrawCreate(dpy, win, DefaultVisual(dpy, ecran), DefaultColormap(dpy, ecran));

    struct sigaction sa;
    memset(&sa, 0, sizeof sa);
    sa.sa_handler = sur_signal; /* sans SA_RESTART : select() est interrompu */
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);

    XMapWindow(dpy, win);
    XMoveWindow(dpy, win, x, y); /* sans gestionnaire de fenêtres, la position est la nôtre */
    XFlush(dpy);

    int fd = ConnectionNumber(dpy);
    while (!arret) {
        while (!arret && XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.type == Expose && ev.xexpose.count == 0) dessiner();
            else if (ev.type == ClientMessage && (Atom)ev.xclient.data.l[0] == fermer) arret = 1;
            else if (ev.type == DestroyNotify) arret = 2;
        }
        if (arret) break;
        fd_set lus;
        FD_ZERO(&lus);
        FD_SET(fd, &lus);
        struct timeval tv = { 0, 200000 };
        if (select(fd + 1, &lus, NULL, NULL, &tv) < 0 && errno != EINTR) break;
    }

    if (arret != 2) { /* fenêtre encore là : la détruire proprement */
        XftDrawDestroy(dessin);
        XDestroyWindow(dpy, win);
    }
    XftFontClose(dpy, police);
    XftFontClose(dpy, gras);
    XCloseDisplay(dpy);
    return 0;
}
