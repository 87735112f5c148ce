/*
 * Stand-in (remplaçant) Linux de user32.dll pour DocFace : libuser32.so, chargée par Mono
 * pour les [DllImport("user32.dll")] de Native.cs, répond avec Xlib (HWND = identifiant de
 * fenêtre X). Fonctions : EnumWindows, IsWindowVisible, IsIconic, GetWindowThreadProcessId,
 * GetClassName(A), GetWindowText(A), GetWindowRect, PrintWindow (toujours 0 : repli écran).
 * Chaînes en UTF-8 (CharSet.Auto = ANSI sous Mono Linux), BOOL = int sur 4 octets.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int L, T, R, B; } RECT;
typedef int (*EnumWindowsProc)(void *hwnd, void *lparam);

static pthread_mutex_t verrou = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int (*gestionnaire_prec)(Display *, XErrorEvent *);

/* Les erreurs de notre connexion (fenêtre disparue : BadWindow...) sont ignorées ;
 * celles des autres connexions du processus (Mono WinForms) vont au gestionnaire précédent. */
static int erreur_x(Display *d, XErrorEvent *e)
{
    if (d == dpy || !gestionnaire_prec) return 0;
    return gestionnaire_prec(d, e);
}

/* Prend le verrou et ouvre l'affichage au premier appel ; NULL (verrou rendu) si pas d'affichage. */
static Display *prendre(void)
{
    pthread_mutex_lock(&verrou);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) { pthread_mutex_unlock(&verrou); return NULL; }
    int (*prec)(Display *, XErrorEvent *) = XSetErrorHandler(erreur_x);
    if (prec != erreur_x) gestionnaire_prec = prec;
    return dpy;
}

static void rendre(void) { pthread_mutex_unlock(&verrou); }

static Window fen(void *h) { return (Window)(uintptr_t)h; }

/* Lit une propriété ; le résultat (à libérer par XFree) ou NULL. */
static unsigned char *propriete(Window w, const char *nom, Atom *type, int *format, unsigned long *n)
{
    unsigned long reste;
    unsigned char *val = NULL;
    Atom a = XInternAtom(dpy, nom, False);
    if (XGetWindowProperty(dpy, w, a, 0, 1 << 16, False, AnyPropertyType, type, format, n,
                           &reste, &val) != Success || !val) return NULL;
    if (*type == None) { XFree(val); return NULL; }
    return val;
}

/* Copie UTF-8 tronquée sans couper un caractère ; Latin-1 converti si latin1. Renvoie la longueur. */
static int copier(char *dst, int max, const unsigned char *src, unsigned long n, int latin1)
{
    unsigned long i;
    int k = 0;
    if (!dst || max <= 0) return 0;
    for (i = 0; i < n && src[i]; i++) {
        int t = (latin1 && src[i] >= 0x80) ? 2 : 1;
        if (k + t > max - 1) break;
        if (t == 2) { dst[k++] = (char)(0xC0 | (src[i] >> 6)); dst[k++] = (char)(0x80 | (src[i] & 0x3F)); }
        else dst[k++] = (char)src[i];
    }
    if (!latin1 && i < n) /* tronqué : ne pas garder un début de caractère UTF-8 */
        while (k > 0 && (src[k] & 0xC0) == 0x80) k--;
    dst[k] = 0;
    return k;
}

int EnumWindows(EnumWindowsProc cb, void *lparam)
{
    Window *liste = NULL;
    unsigned long n = 0;
    if (!cb || !prendre()) return 0;
    Window racine = DefaultRootWindow(dpy);
    Atom type; int format;
    unsigned long nb;
    unsigned char *v = propriete(racine, "_NET_CLIENT_LIST", &type, &format, &nb);
    if (v && format == 32 && nb > 0) {
        liste = malloc(nb * sizeof(Window));
        if (liste) { memcpy(liste, v, nb * sizeof(Window)); n = nb; } /* format 32 = long côté client */
    } else {
        Window r, p, *enfants = NULL;
        unsigned int ne = 0;
        if (XQueryTree(dpy, racine, &r, &p, &enfants, &ne) && enfants) {
            liste = malloc(ne * sizeof(Window));
            for (unsigned int i = 0; liste && i < ne; i++) liste[i] = enfants[ne - 1 - i]; /* dessus d'abord */
            n = liste ? ne : 0;
            XFree(enfants);
        }
    }
    if (v) XFree(v);
    rendre();
    /* Rappels hors verrou : le rappel interroge lui-même les autres fonctions. */
    for (unsigned long i = 0; i < n; i++)
        if (!cb((void *)(uintptr_t)liste[i], lparam)) break;
    free(liste);
    return 1;
}

int IsWindowVisible(void *h)
{
    XWindowAttributes a;
    if (!prendre()) return 0;
    int ok = XGetWindowAttributes(dpy, fen(h), &a) && a.map_state == IsViewable;
    rendre();
    return ok;
}

int IsIconic(void *h)
{
    Atom type; int format; unsigned long n;
    int icone = 0;
    if (!prendre()) return 0;
    unsigned char *v = propriete(fen(h), "WM_STATE", &type, &format, &n);
    if (v && format == 32 && n >= 1 && ((long *)v)[0] == IconicState) icone = 1;
    if (v) XFree(v);
    v = propriete(fen(h), "_NET_WM_STATE", &type, &format, &n);
    if (v && format == 32) {
        Atom cache = XInternAtom(dpy, "_NET_WM_STATE_HIDDEN", False);
        for (unsigned long i = 0; i < n; i++) if (((Atom *)v)[i] == cache) icone = 1;
    }
    if (v) XFree(v);
    rendre();
    return icone;
}

unsigned int GetWindowThreadProcessId(void *h, unsigned int *pid)
{
    Atom type; int format; unsigned long n;
    unsigned int p = 0;
    if (prendre()) {
        unsigned char *v = propriete(fen(h), "_NET_WM_PID", &type, &format, &n);
        if (v && format == 32 && n >= 1) p = (unsigned int)((long *)v)[0];
        if (v) XFree(v);
        rendre();
    }
    if (pid) *pid = p;
    return p; /* « thread » = pid (fil principal sous Linux) ; 0 si inconnu */
}

int GetClassName(void *h, char *sb, int max)
{
    XClassHint ch = { NULL, NULL };
    int k = 0;
    if (sb && max > 0) sb[0] = 0;
    if (!prendre()) return 0;
    if (XGetClassHint(dpy, fen(h), &ch) && ch.res_class)
        k = copier(sb, max, (unsigned char *)ch.res_class, strlen(ch.res_class), 0);
    if (ch.res_name) XFree(ch.res_name);
    if (ch.res_class) XFree(ch.res_class);
    rendre();
    return k;
}

int GetWindowText(void *h, char *sb, int max)
{
    Atom type; int format; unsigned long n;
    int k = 0;
    if (sb && max > 0) sb[0] = 0;
    if (!prendre()) return 0;
    unsigned char *v = propriete(fen(h), "_NET_WM_NAME", &type, &format, &n);
    if (v && format == 8 && n > 0) k = copier(sb, max, v, n, 0);
    else {
        if (v) XFree(v);
        v = propriete(fen(h), "WM_NAME", &type, &format, &n);
        if (v && format == 8) k = copier(sb, max, v, n, type == XA_STRING);
    }
    if (v) XFree(v);
    rendre();
    return k;
}

int GetClassNameA(void *h, char *sb, int max) { return GetClassName(h, sb, max); }
int GetWindowTextA(void *h, char *sb, int max) { return GetWindowText(h, sb, max); }

int GetWindowRect(void *h, RECT *r)
{
    XWindowAttributes a;
    int x = 0, y = 0, ok = 0;
    Window enfant;
    if (!prendre()) return 0;
    if (XGetWindowAttributes(dpy, fen(h), &a) &&
        XTranslateCoordinates(dpy, fen(h), a.root, 0, 0, &x, &y, &enfant)) {
        if (r) { r->L = x; r->T = y; r->R = x + a.width; r->B = y + a.height; }
        ok = 1;
    }
    rendre();
    return ok;
}

int PrintWindow(void *h, void *hdc, unsigned int flags)
{
    (void)h; (void)hdc; (void)flags;
    return 0; /* pas de rendu hors écran : DocFace se replie sur la capture d'écran */
}
