/*
 * Stand-in for the Windows DLLs that Priraro Halo calls (user32, gdi32, dwmapi, shcore,
 * Magnification, ole32), so the program and its tests run on Linux under Mono and Xvfb.
 * It is not Windows: window calls succeed and draw nothing (PRIRARO_TRACE=1 prints each one
 * on stderr); what a job reads is real: the X pointer, its buttons and the keys (XInput2 raw
 * events feed the low-level hooks and the hotkeys), DIB memory, the shell link written to disk.
 * One monitor at 96 dpi. Built by stubs/windows/doublure.targets, never on Windows.
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XInput2.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>

typedef int32_t BOOL;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef intptr_t (*HOOKPROC)(int32_t, intptr_t, intptr_t);

static void trace(const char *format, ...)
{
    if (!getenv("PRIRARO_TRACE")) return;
    va_list args;
    va_start(args, format);
    fprintf(stderr, "[windows] ");
    vfprintf(stderr, format, args);
    fputc('\n', stderr);
    va_end(args);
}

static pthread_mutex_t verrou = PTHREAD_MUTEX_INITIALIZER;

/* ------------------------------------------------------------------ windows: places, styles */

typedef struct { void *hwnd; RECT r; int visible, style, exstyle; } fenetre;
#define NB_MAXI 4096
static fenetre fenetres[NB_MAXI];
static int nb_fenetres, recyclee;

static fenetre *trouver(void *hwnd, int creer)
{
    for (int i = 0; i < nb_fenetres; i++)
        if (fenetres[i].hwnd == hwnd) return &fenetres[i];
    if (!creer) return NULL;
    /* full: the oldest entries are taken again (Mono's own windows are never destroyed here) */
    fenetre *f = nb_fenetres < NB_MAXI ? &fenetres[nb_fenetres++] : &fenetres[recyclee++ % NB_MAXI];
    memset(f, 0, sizeof *f);
    f->hwnd = hwnd;
    return f;
}

BOOL ShowWindow(void *hwnd, int32_t cmd)
{
    pthread_mutex_lock(&verrou);
    fenetre *f = trouver(hwnd, 1);
    int avant = f->visible;
    f->visible = cmd != 0;
    pthread_mutex_unlock(&verrou);
    trace("ShowWindow hwnd=%p cmd=%d", hwnd, cmd);
    return avant;
}

BOOL SetWindowPos(void *hwnd, void *apres, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t drapeaux)
{
    pthread_mutex_lock(&verrou);
    fenetre *f = trouver(hwnd, 1);
    if (!(drapeaux & 0x2)) { int w = f->r.right - f->r.left, h = f->r.bottom - f->r.top; f->r = (RECT){ x, y, x + w, y + h }; }
    if (!(drapeaux & 0x1)) { f->r.right = f->r.left + cx; f->r.bottom = f->r.top + cy; }
    if (drapeaux & 0x40) f->visible = 1;
    if (drapeaux & 0x80) f->visible = 0;
    pthread_mutex_unlock(&verrou);
    trace("SetWindowPos hwnd=%p after=%p x=%d y=%d cx=%d cy=%d flags=0x%x", hwnd, apres, x, y, cx, cy, drapeaux);
    return 1;
}

int32_t GetWindowLong(void *hwnd, int32_t index)
{
    pthread_mutex_lock(&verrou);
    fenetre *f = trouver(hwnd, 0);
    int32_t v = !f ? 0 : index == -16 ? f->style : index == -20 ? f->exstyle : 0;
    pthread_mutex_unlock(&verrou);
    return v;
}

int32_t SetWindowLong(void *hwnd, int32_t index, int32_t valeur)
{
    pthread_mutex_lock(&verrou);
    fenetre *f = trouver(hwnd, 1);
    int32_t *champ = index == -16 ? &f->style : index == -20 ? &f->exstyle : NULL;
    int32_t avant = champ ? *champ : 0;
    if (champ) *champ = valeur;
    pthread_mutex_unlock(&verrou);
    trace("SetWindowLong hwnd=%p index=%d value=0x%x", hwnd, index, valeur);
    return avant;
}

BOOL SetLayeredWindowAttributes(void *hwnd, uint32_t cle, uint8_t alpha, uint32_t drapeaux)
{
    trace("SetLayeredWindowAttributes hwnd=%p alpha=%u flags=0x%x", hwnd, alpha, drapeaux);
    return 1;
}

static void placer(void *hwnd, const POINT *p, const SIZE *s)
{
    pthread_mutex_lock(&verrou);
    fenetre *f = trouver(hwnd, 1);
    if (p) { int w = f->r.right - f->r.left, h = f->r.bottom - f->r.top; f->r = (RECT){ p->x, p->y, p->x + w, p->y + h }; }
    if (s) { f->r.right = f->r.left + s->cx; f->r.bottom = f->r.top + s->cy; }
    pthread_mutex_unlock(&verrou);
}

BOOL UpdateLayeredWindow(void *hwnd, void *dst, POINT *p, SIZE *s, void *src, POINT *ps, uint32_t cle,
                         uint8_t *fusion, uint32_t drapeaux)
{
    placer(hwnd, p, s);
    trace("UpdateLayeredWindow hwnd=%p x=%d y=%d cx=%d cy=%d alpha=%u", hwnd, p ? p->x : 0, p ? p->y : 0,
          s ? s->cx : 0, s ? s->cy : 0, fusion ? fusion[2] : 255);
    return 1;
}

typedef struct {
    int32_t taille; void *dst; POINT *p; SIZE *s; void *src; POINT *ps; uint32_t cle; uint8_t *fusion;
    uint32_t drapeaux; RECT *sale;
} ULWINFO;

BOOL UpdateLayeredWindowIndirect(void *hwnd, ULWINFO *i)
{
    placer(hwnd, i->p, i->s);
    RECT z = i->sale ? *i->sale : (RECT){ 0, 0, 0, 0 };
    trace("UpdateLayeredWindowIndirect hwnd=%p x=%d y=%d cx=%d cy=%d dirty=%d,%d,%d,%d", hwnd,
          i->p ? i->p->x : 0, i->p ? i->p->y : 0, i->s ? i->s->cx : 0, i->s ? i->s->cy : 0, z.left, z.top, z.right, z.bottom);
    return 1;
}

BOOL GetWindowRect(void *hwnd, RECT *r)
{
    pthread_mutex_lock(&verrou);
    fenetre *f = trouver(hwnd, 0);
    if (f) *r = f->r;
    pthread_mutex_unlock(&verrou);
    return f != NULL;
}

BOOL IsWindowVisible(void *hwnd) { pthread_mutex_lock(&verrou); fenetre *f = trouver(hwnd, 0); int v = f && f->visible; pthread_mutex_unlock(&verrou); return v; }
BOOL IsWindow(void *hwnd) { pthread_mutex_lock(&verrou); int v = trouver(hwnd, 0) != NULL; pthread_mutex_unlock(&verrou); return v; }
BOOL IsIconic(void *hwnd) { return 0; }
/* The desktop's other windows are not listed: a drawing is never pinned to one. */
void *GetTopWindow(void *hwnd) { return NULL; }
void *GetWindow(void *hwnd, uint32_t cmd) { return NULL; }
void *GetForegroundWindow(void) { return NULL; }
BOOL SetForegroundWindow(void *hwnd) { return 1; }
BOOL GetGUIThreadInfo(uint32_t fil, void *infos) { return 0; }
int32_t GetClassName(void *hwnd, uint16_t *nom, int32_t taille) { if (taille > 0) nom[0] = 0; return 0; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processus) { if (processus) *processus = 0; return 0; }
BOOL DestroyIcon(void *icone) { return 1; }
void *MonitorFromPoint(POINT p, uint32_t drapeaux) { return (void *)1; }
int32_t GetDpiForMonitor(void *ecran, int32_t type, uint32_t *x, uint32_t *y) { *x = *y = 96; return 0; }
int32_t DwmGetWindowAttribute(void *hwnd, int32_t attribut, int32_t *valeur, int32_t taille) { *valeur = 0; return 0; }

static intptr_t prochain_hwnd = 0x7ff00000;
static int loupe_initialisee;

void *CreateWindowEx(int32_t exstyle, const uint16_t *classe, const uint16_t *nom, int32_t style, int32_t x, int32_t y,
                     int32_t cx, int32_t cy, void *parent, void *menu, void *instance, void *param)
{
    static const uint16_t loupe[] = { 'M', 'a', 'g', 'n', 'i', 'f', 'i', 'e', 'r', 0 };
    int est_loupe = 1;
    for (int i = 0; loupe[i] || classe[i]; i++) if (loupe[i] != classe[i]) { est_loupe = 0; break; }
    if (est_loupe && !loupe_initialisee) return NULL; /* the class exists once MagInitialize has run */
    pthread_mutex_lock(&verrou);
    void *hwnd = (void *)prochain_hwnd++;
    fenetre *f = trouver(hwnd, 1);
    f->r = (RECT){ x, y, x + cx, y + cy };
    f->style = style; f->exstyle = exstyle; f->visible = (style & 0x10000000) != 0;
    pthread_mutex_unlock(&verrou);
    trace("CreateWindowEx hwnd=%p parent=%p cx=%d cy=%d", hwnd, parent, cx, cy);
    return hwnd;
}

BOOL DestroyWindow(void *hwnd)
{
    pthread_mutex_lock(&verrou);
    fenetre *f = trouver(hwnd, 0);
    if (f) *f = fenetres[--nb_fenetres];
    pthread_mutex_unlock(&verrou);
    trace("DestroyWindow hwnd=%p", hwnd);
    return f != NULL;
}

/* ------------------------------------------------------------------ Magnification */

BOOL MagInitialize(void) { loupe_initialisee = !getenv("PRIRARO_SANS_LOUPE"); trace("MagInitialize -> %d", loupe_initialisee); return loupe_initialisee; }
BOOL MagUninitialize(void) { loupe_initialisee = 0; trace("MagUninitialize"); return 1; }
BOOL MagSetWindowSource(void *hwnd, RECT r) { trace("MagSetWindowSource hwnd=%p %d,%d,%d,%d", hwnd, r.left, r.top, r.right, r.bottom); return 1; }
BOOL MagSetWindowTransform(void *hwnd, float *m) { trace("MagSetWindowTransform hwnd=%p zoom=%.2f", hwnd, m[0]); return 1; }
BOOL MagSetWindowFilterList(void *hwnd, int32_t mode, int32_t n, void **liste) { trace("MagSetWindowFilterList hwnd=%p mode=%d count=%d", hwnd, mode, n); return 1; }
BOOL MagSetLensUseBitmapSmoothing(void *hwnd, BOOL lisse) { trace("MagSetLensUseBitmapSmoothing hwnd=%p %d", hwnd, lisse); return 1; }

/* ------------------------------------------------------------------ gdi32: DCs, DIB sections, regions */

enum { DC = 0x44434443, DIB = 0x44494221, RGN = 0x52474e21 };
typedef struct { uint32_t genre; void *objet; void *points; } objet_gdi;

static objet_gdi *nouvel_objet(uint32_t genre)
{
    objet_gdi *o = calloc(1, sizeof *o);
    o->genre = genre;
    return o;
}

void *GetDC(void *hwnd) { return nouvel_objet(DC); }
int32_t ReleaseDC(void *hwnd, void *dc) { free(dc); return 1; }
void *CreateCompatibleDC(void *dc) { return nouvel_objet(DC); }
BOOL DeleteDC(void *dc) { free(dc); return 1; }

void *SelectObject(void *dc, void *objet)
{
    objet_gdi *d = dc;
    void *avant = d->objet;
    d->objet = objet;
    return avant;
}

/* An HBITMAP from Mono's Bitmap.GetHbitmap is a libgdiplus image: it is freed there. */
BOOL DeleteObject(void *objet)
{
    objet_gdi *o = objet;
    if (!o) return 0;
    if (o->genre == DIB || o->genre == RGN) { free(o->points); free(o); return 1; }
    static int (*liberer)(void *);
    if (!liberer) {
        void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
        if (!gdiplus) gdiplus = dlopen("libgdiplus.so", RTLD_LAZY);
        if (gdiplus) liberer = (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage");
    }
    return liberer && liberer(objet) == 0;
}

typedef struct { int32_t taille, largeur, hauteur; int16_t plans, bits; } BITMAPINFOHEADER;

void *CreateDIBSection(void *dc, BITMAPINFOHEADER *entete, uint32_t usage, void **points, void *section, uint32_t decalage)
{
    size_t octets = (size_t)entete->largeur * (size_t)abs(entete->hauteur) * (size_t)(entete->bits / 8);
    objet_gdi *o = nouvel_objet(DIB);
    o->points = calloc(1, octets ? octets : 1);
    if (!o->points) { free(o); return NULL; }
    *points = o->points;
    trace("CreateDIBSection %dx%d bits=%d", entete->largeur, entete->hauteur, entete->bits);
    return o;
}

void *CreateEllipticRgn(int32_t x1, int32_t y1, int32_t x2, int32_t y2) { return nouvel_objet(RGN); }

int32_t SetWindowRgn(void *hwnd, void *region, BOOL redessiner)
{
    trace("SetWindowRgn hwnd=%p", hwnd);
    DeleteObject(region); /* the system owns it now */
    return 1;
}

/* ------------------------------------------------------------------ input: pointer, keys, hooks, hotkeys */

static Display *ecran_appels;          /* for calls made by the program, under the lock */
static uint8_t touches[256];           /* 0x80 down, 0x01 toggled: what GetKeyState answers */
static uint8_t code_de_vk[256];        /* X keycode last seen for each virtual key */
static HOOKPROC crochet_souris, crochet_clavier;
typedef struct { void *hwnd; int32_t id; uint32_t mods, vk; } raccourci;
static raccourci raccourcis[64];
static int nb_raccourcis;
static pthread_t fil_entrees;
static int fil_lance;

static Display *appels(void)
{
    if (!ecran_appels) ecran_appels = XOpenDisplay(NULL);
    return ecran_appels;
}

BOOL GetCursorPos(POINT *p)
{
    pthread_mutex_lock(&verrou);
    Display *d = appels();
    Window racine, enfant;
    int x = 0, y = 0, wx, wy;
    unsigned int masque;
    if (d) XQueryPointer(d, DefaultRootWindow(d), &racine, &enfant, &x, &y, &wx, &wy, &masque);
    pthread_mutex_unlock(&verrou);
    p->x = x; p->y = y;
    return d != NULL;
}

int16_t GetAsyncKeyState(int32_t vk) { return (int16_t)((touches[vk & 0xff] & 0x80) ? 0x8000 : 0); }
int16_t GetKeyState(int32_t vk) { uint8_t t = touches[vk & 0xff]; return (int16_t)(((t & 0x80) ? 0x8000 : 0) | (t & 1)); }
void *GetKeyboardLayout(uint32_t fil) { return (void *)0x040c040c; }

/* The virtual key of an X key symbol (the unshifted one of its key). */
static int vk_de(KeySym s)
{
    if (s >= XK_a && s <= XK_z) return 'A' + (int)(s - XK_a);
    if (s >= XK_A && s <= XK_Z) return (int)s;
    if (s >= XK_0 && s <= XK_9) return (int)s;
    if (s >= XK_F1 && s <= XK_F24) return 0x70 + (int)(s - XK_F1);
    if (s >= XK_KP_0 && s <= XK_KP_9) return 0x60 + (int)(s - XK_KP_0);
    static const struct { KeySym s; int vk; } table[] = {
        { XK_BackSpace, 0x08 }, { XK_Tab, 0x09 }, { XK_Return, 0x0d }, { XK_Pause, 0x13 }, { XK_Caps_Lock, 0x14 },
        { XK_Escape, 0x1b }, { XK_space, 0x20 }, { XK_Prior, 0x21 }, { XK_Next, 0x22 }, { XK_End, 0x23 },
        { XK_Home, 0x24 }, { XK_Left, 0x25 }, { XK_Up, 0x26 }, { XK_Right, 0x27 }, { XK_Down, 0x28 },
        { XK_Print, 0x2c }, { XK_Insert, 0x2d }, { XK_Delete, 0x2e }, { XK_Super_L, 0x5b }, { XK_Super_R, 0x5c },
        { XK_Menu, 0x5d }, { XK_KP_Multiply, 0x6a }, { XK_KP_Add, 0x6b }, { XK_KP_Subtract, 0x6d },
        { XK_KP_Decimal, 0x6e }, { XK_KP_Divide, 0x6f }, { XK_Num_Lock, 0x90 }, { XK_Scroll_Lock, 0x91 },
        { XK_Shift_L, 0xa0 }, { XK_Shift_R, 0xa1 }, { XK_Control_L, 0xa2 }, { XK_Control_R, 0xa3 },
        { XK_Alt_L, 0xa4 }, { XK_Alt_R, 0xa5 }, { XK_ISO_Level3_Shift, 0xa5 }, { XK_semicolon, 0xba },
        { XK_equal, 0xbb }, { XK_comma, 0xbc }, { XK_minus, 0xbd }, { XK_period, 0xbe }, { XK_slash, 0xbf },
        { XK_grave, 0xc0 }, { XK_bracketleft, 0xdb }, { XK_backslash, 0xdc }, { XK_bracketright, 0xdd },
        { XK_apostrophe, 0xde },
    };
    for (size_t i = 0; i < sizeof table / sizeof table[0]; i++) if (table[i].s == s) return table[i].vk;
    return 0xdf; /* VK_OEM_8: a key of the layout that Windows names by its sign */
}

static void etat(int vk, int enfonce)
{
    if (enfonce && vk == 0x14 && !(touches[vk] & 0x80)) touches[vk] ^= 1;
    touches[vk] = (uint8_t)((touches[vk] & 1) | (enfonce ? 0x80 : 0));
    touches[0x10] = (touches[0xa0] | touches[0xa1]) & 0x80;
    touches[0x11] = (touches[0xa2] | touches[0xa3]) & 0x80;
    touches[0x12] = (touches[0xa4] | touches[0xa5]) & 0x80;
}

static uint32_t modificateurs(void)
{
    return (touches[0x12] ? 1 : 0) | (touches[0x11] ? 2 : 0) | (touches[0x10] ? 4 : 0)
         | ((touches[0x5b] | touches[0x5c]) & 0x80 ? 8 : 0);
}

/* Dead keys give the sign that Windows reports for them. */
static int signe_mort(KeySym s)
{
    switch (s) {
    case XK_dead_circumflex: return '^';
    case XK_dead_diaeresis: return 0xa8;
    case XK_dead_grave: return '`';
    case XK_dead_tilde: return '~';
    case XK_dead_acute: return 0xb4;
    default: return 0;
    }
}

static int caractere_de(KeySym s)
{
    if ((s >= 0x20 && s <= 0x7e) || (s >= 0xa0 && s <= 0xff)) return (int)s;
    if ((s & 0xff000000) == 0x01000000) return (int)(s & 0xffffff);
    if (s == XK_Return) return '\r';
    if (s == XK_Tab) return '\t';
    if (s == XK_BackSpace) return '\b';
    if (s == XK_Escape) return 0x1b;
    return 0;
}

static KeySym symbole(Display *d, int code, int niveau)
{
    return code ? XkbKeycodeToKeysym(d, (KeyCode)code, 0, niveau) : NoSymbol;
}

/* The scan code handed to the hook is the X keycode, so it comes back here. */
int32_t ToUnicodeEx(uint32_t vk, uint32_t code, uint8_t *etat_touches, uint16_t *tampon, int32_t taille, uint32_t drapeaux, void *disposition)
{
    if (!code) code = code_de_vk[vk & 0xff];
    pthread_mutex_lock(&verrou);
    Display *d = appels();
    int maj = (etat_touches[0x10] & 0x80) != 0, verr = etat_touches[0x14] & 1, altgr = (etat_touches[0xa5] & 0x80) != 0;
    KeySym s = d ? symbole(d, (int)code, (altgr ? 2 : 0) + maj) : NoSymbol;
    if (s == NoSymbol && d) s = symbole(d, (int)code, maj);
    pthread_mutex_unlock(&verrou);
    if (verr && s >= XK_a && s <= XK_z) s -= XK_a - XK_A;
    int mort = signe_mort(s), c = mort ? mort : caractere_de(s);
    if (!c || taille < 1) return 0;
    tampon[0] = (uint16_t)c;
    return mort ? -1 : 1;
}

uint32_t MapVirtualKeyEx(uint32_t code, uint32_t genre, void *disposition)
{
    if (genre != 2) return 0;
    if ((code >= 'A' && code <= 'Z') || (code >= '0' && code <= '9')) return code;
    pthread_mutex_lock(&verrou);
    Display *d = appels();
    KeySym s = d ? symbole(d, code_de_vk[code & 0xff], 0) : NoSymbol;
    pthread_mutex_unlock(&verrou);
    int mort = signe_mort(s);
    return mort ? (0x80000000u | (uint32_t)mort) : (uint32_t)caractere_de(s);
}

typedef struct { POINT pt; uint32_t donnees, drapeaux, temps; uintptr_t info; } MSLLHOOKSTRUCT;
typedef struct { uint32_t vk, code, drapeaux, temps; uintptr_t info; } KBDLLHOOKSTRUCT;

static int souris_x = -1, souris_y = -1;

/* A move is reported whenever the pointer stands elsewhere: a warped pointer (xdotool mousemove) sends no raw motion. */
static void souris(Display *d, int message)
{
    Window racine, enfant;
    int x, y, wx, wy;
    unsigned int masque;
    XQueryPointer(d, DefaultRootWindow(d), &racine, &enfant, &x, &y, &wx, &wy, &masque);
    int bouge = x != souris_x || y != souris_y;
    souris_x = x; souris_y = y;
    pthread_mutex_lock(&verrou);
    HOOKPROC proc = crochet_souris;
    pthread_mutex_unlock(&verrou);
    if (!proc) return;
    MSLLHOOKSTRUCT s = { { x, y }, 0, 0, 0, 0 };
    if (bouge) proc(0, 0x200, (intptr_t)&s);
    if (message != 0x200) proc(0, message, (intptr_t)&s);
}

static void clavier(Display *d, int code, int enfonce, int repete)
{
    int vk = vk_de(symbole(d, code, 0));
    code_de_vk[vk] = (uint8_t)code;
    pthread_mutex_lock(&verrou);
    HOOKPROC proc = crochet_clavier;
    raccourci a_envoyer[64];
    int n = 0;
    uint32_t mods = modificateurs();
    for (int i = 0; enfonce && !repete && i < nb_raccourcis; i++)
        if (raccourcis[i].vk == (uint32_t)vk && raccourcis[i].mods == mods) a_envoyer[n++] = raccourcis[i];
    pthread_mutex_unlock(&verrou);

    int sys = touches[0x12] && !touches[0x11];
    if (proc) {
        KBDLLHOOKSTRUCT s = { (uint32_t)vk, (uint32_t)code, enfonce ? 0 : 0x80, 0, 0 };
        proc(0, enfonce ? (sys ? 0x104 : 0x100) : (sys ? 0x105 : 0x101), (intptr_t)&s);
    }
    etat(vk, enfonce); /* as on Windows, the hook sees the state from before the key */

    Atom message = n ? XInternAtom(d, "_SWF_PostMessageAtom", False) : None;
    for (int i = 0; i < n; i++) {
        XEvent e;
        memset(&e, 0, sizeof e);
        e.xclient.type = ClientMessage;
        e.xclient.window = (Window)(uintptr_t)a_envoyer[i].hwnd;
        e.xclient.message_type = message;
        e.xclient.format = 32;
        e.xclient.data.l[0] = (long)(uintptr_t)a_envoyer[i].hwnd;
        e.xclient.data.l[1] = 0x312; /* WM_HOTKEY */
        e.xclient.data.l[2] = a_envoyer[i].id;
        e.xclient.data.l[3] = (long)(mods | ((uint32_t)vk << 16));
        XSendEvent(d, e.xclient.window, False, 0, &e);
        trace("WM_HOTKEY hwnd=%p id=%d", a_envoyer[i].hwnd, a_envoyer[i].id);
    }
    if (n) XFlush(d);
}

/* Once no hook and no shortcut is left, the thread ends (Mono waits for it before the process ends). */
static int plus_personne(void)
{
    pthread_mutex_lock(&verrou);
    int fini = !crochet_souris && !crochet_clavier && !nb_raccourcis;
    if (fini) fil_lance = 0;
    pthread_mutex_unlock(&verrou);
    return fini;
}

/* XInput2 raw events on the root window: none is missed, however short the tap or click.
   From 2.1 on they come during grabs too: the press on a window grabs the pointer until the release. */
static void *ecouter(void *rien)
{
    Display *d = XOpenDisplay(NULL);
    int opcode, evenement, erreur, majeur = 2, mineur = 2;
    if (!d || !XQueryExtension(d, "XInputExtension", &opcode, &evenement, &erreur) || XIQueryVersion(d, &majeur, &mineur) != Success) {
        fprintf(stderr, "[windows] no X display with XInput2: no mouse or keyboard input\n");
        return NULL;
    }
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask masque = { XIAllMasterDevices, sizeof bits, bits };
    XISetMask(bits, XI_RawMotion);
    XISetMask(bits, XI_RawButtonPress);
    XISetMask(bits, XI_RawButtonRelease);
    XISetMask(bits, XI_RawKeyPress);
    XISetMask(bits, XI_RawKeyRelease);
    XISelectEvents(d, DefaultRootWindow(d), &masque, 1);
    XSync(d, False);
    static const int boutons[4][2] = { { 0, 0 }, { 0x201, 0x202 }, { 0x207, 0x208 }, { 0x204, 0x205 } };
    for (;;) {
        XEvent e;
        while (!XPending(d)) {
            if (plus_personne()) { XCloseDisplay(d); trace("input thread ends"); return NULL; }
            fd_set lire;
            FD_ZERO(&lire);
            FD_SET(ConnectionNumber(d), &lire);
            struct timeval pas = { 0, 10000 };
            if (select(ConnectionNumber(d) + 1, &lire, NULL, NULL, &pas) == 0) souris(d, 0x200);
        }
        XNextEvent(d, &e);
        if (e.type != GenericEvent || e.xcookie.extension != opcode || !XGetEventData(d, &e.xcookie)) continue;
        XIRawEvent *brut = e.xcookie.data;
        switch (e.xcookie.evtype) {
        case XI_RawMotion: souris(d, 0x200); break;
        case XI_RawButtonPress:
        case XI_RawButtonRelease:
            if (brut->detail >= 1 && brut->detail <= 3) souris(d, boutons[brut->detail][e.xcookie.evtype == XI_RawButtonRelease]);
            break;
        case XI_RawKeyPress: clavier(d, brut->detail, 1, (brut->flags & XIKeyRepeat) != 0); break;
        case XI_RawKeyRelease: clavier(d, brut->detail, 0, 0); break;
        }
        XFreeEventData(d, &e.xcookie);
    }
    return NULL;
}

static void lancer(void)
{
    if (fil_lance) return;
    fil_lance = 1;
    pthread_create(&fil_entrees, NULL, ecouter, NULL);
    pthread_detach(fil_entrees);
}

void *SetWindowsHookEx(int32_t genre, HOOKPROC proc, void *module, uint32_t fil)
{
    if (genre != 13 && genre != 14) return NULL;
    pthread_mutex_lock(&verrou);
    if (genre == 14) crochet_souris = proc; else crochet_clavier = proc;
    lancer();
    pthread_mutex_unlock(&verrou);
    trace("SetWindowsHookEx type=%d", genre);
    return (void *)(intptr_t)genre;
}

BOOL UnhookWindowsHookEx(void *crochet)
{
    pthread_mutex_lock(&verrou);
    if ((intptr_t)crochet == 14) crochet_souris = NULL;
    else if ((intptr_t)crochet == 13) crochet_clavier = NULL;
    pthread_mutex_unlock(&verrou);
    trace("UnhookWindowsHookEx type=%d", (int)(intptr_t)crochet);
    return 1;
}

intptr_t CallNextHookEx(void *crochet, int32_t code, intptr_t w, intptr_t l) { return 0; }

/* A combination already registered, by this program or another, is refused. */
BOOL RegisterHotKey(void *hwnd, int32_t id, uint32_t mods, uint32_t vk)
{
    pthread_mutex_lock(&verrou);
    int libre = nb_raccourcis < 64;
    for (int i = 0; i < nb_raccourcis; i++)
        if (raccourcis[i].vk == vk && raccourcis[i].mods == (mods & 0xf)) libre = 0;
    if (libre) raccourcis[nb_raccourcis++] = (raccourci){ hwnd, id, mods & 0xf, vk };
    lancer();
    pthread_mutex_unlock(&verrou);
    trace("RegisterHotKey hwnd=%p id=%d mods=0x%x vk=0x%x -> %d", hwnd, id, mods, vk, libre);
    return libre;
}

BOOL UnregisterHotKey(void *hwnd, int32_t id)
{
    pthread_mutex_lock(&verrou);
    int trouve = 0;
    for (int i = 0; i < nb_raccourcis; i++)
        if (raccourcis[i].hwnd == hwnd && raccourcis[i].id == id) { raccourcis[i--] = raccourcis[--nb_raccourcis]; trouve = 1; }
    pthread_mutex_unlock(&verrou);
    return trouve;
}

/* ------------------------------------------------------------------ ole32: the shell link (IShellLinkW, IPersistFile) */

typedef struct lien {
    void **vt_lien, **vt_fichier;
    int refs;
    char cible[1024], dossier[1024], description[512], icone[1024];
} lien;

static const uint8_t IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xc0, 0, 0, 0, 0, 0, 0, 0x46 };
static const uint8_t IID_IShellLinkW[16] = { 0xf9, 0x14, 0x02, 0, 0, 0, 0, 0, 0xc0, 0, 0, 0, 0, 0, 0, 0x46 };
static const uint8_t IID_IPersistFile[16] = { 0x0b, 0x01, 0, 0, 0, 0, 0, 0, 0xc0, 0, 0, 0, 0, 0, 0, 0x46 };

static void utf8(const uint16_t *texte, char *sortie, size_t taille)
{
    size_t n = 0;
    for (; texte && *texte && n + 4 < taille; texte++) {
        uint32_t c = *texte;
        if (c >= 0xd800 && c < 0xdc00 && texte[1] >= 0xdc00 && texte[1] < 0xe000) c = 0x10000 + ((c - 0xd800) << 10) + (*++texte - 0xdc00);
        if (c < 0x80) sortie[n++] = (char)c;
        else if (c < 0x800) { sortie[n++] = (char)(0xc0 | c >> 6); sortie[n++] = (char)(0x80 | (c & 0x3f)); }
        else if (c < 0x10000) { sortie[n++] = (char)(0xe0 | c >> 12); sortie[n++] = (char)(0x80 | ((c >> 6) & 0x3f)); sortie[n++] = (char)(0x80 | (c & 0x3f)); }
        else { sortie[n++] = (char)(0xf0 | c >> 18); sortie[n++] = (char)(0x80 | ((c >> 12) & 0x3f)); sortie[n++] = (char)(0x80 | ((c >> 6) & 0x3f)); sortie[n++] = (char)(0x80 | (c & 0x3f)); }
    }
    sortie[n] = 0;
}

static lien *de_fichier(void *moi) { return (lien *)((char *)moi - offsetof(lien, vt_fichier)); }

static int32_t l_qi(lien *l, const uint8_t *iid, void **sortie)
{
    if (!memcmp(iid, IID_IUnknown, 16) || !memcmp(iid, IID_IShellLinkW, 16)) *sortie = &l->vt_lien;
    else if (!memcmp(iid, IID_IPersistFile, 16)) *sortie = &l->vt_fichier;
    else { *sortie = NULL; return (int32_t)0x80004002; /* E_NOINTERFACE */ }
    l->refs++;
    return 0;
}
static uint32_t l_addref(lien *l) { return (uint32_t)++l->refs; }
static uint32_t l_release(lien *l) { int n = --l->refs; if (!n) free(l); return (uint32_t)n; }
static int32_t l_nonfait(void) { return (int32_t)0x80004001; /* E_NOTIMPL */ }
static int32_t l_description(lien *l, const uint16_t *t) { utf8(t, l->description, sizeof l->description); return 0; }
static int32_t l_dossier(lien *l, const uint16_t *t) { utf8(t, l->dossier, sizeof l->dossier); return 0; }
static int32_t l_icone(lien *l, const uint16_t *t, int32_t n) { utf8(t, l->icone, sizeof l->icone); return 0; }
static int32_t l_chemin(lien *l, const uint16_t *t) { utf8(t, l->cible, sizeof l->cible); return 0; }

static int32_t f_qi(void *moi, const uint8_t *iid, void **sortie) { return l_qi(de_fichier(moi), iid, sortie); }
static uint32_t f_addref(void *moi) { return l_addref(de_fichier(moi)); }
static uint32_t f_release(void *moi) { return l_release(de_fichier(moi)); }
static int32_t f_save(void *moi, const uint16_t *nom, BOOL retenir)
{
    lien *l = de_fichier(moi);
    char chemin[1024];
    utf8(nom, chemin, sizeof chemin);
    FILE *f = fopen(chemin, "w");
    if (!f) return (int32_t)0x80004005; /* E_FAIL */
    fprintf(f, "[shell link]\ntarget=%s\nworking_directory=%s\ndescription=%s\nicon=%s\n", l->cible, l->dossier, l->description, l->icone);
    fclose(f);
    trace("IPersistFile.Save %s -> %s", chemin, l->cible);
    return 0;
}

/* Slots in the order of Installation's IRaccourciWindows, after IUnknown's three. */
static void *vt_lien[] = {
    l_qi, l_addref, l_release,
    l_nonfait, l_nonfait, l_nonfait, l_nonfait, l_description, l_nonfait, l_dossier, l_nonfait, l_nonfait,
    l_nonfait, l_nonfait, l_nonfait, l_nonfait, l_nonfait, l_icone, l_nonfait, l_nonfait, l_chemin,
};
static void *vt_fichier[] = { f_qi, f_addref, f_release, l_nonfait, l_nonfait, l_nonfait, f_save, l_nonfait, l_nonfait };

int32_t CoCreateInstance(const uint8_t *classe, void *exterieur, uint32_t contexte, const uint8_t *iid, void **sortie)
{
    static const uint8_t CLSID_ShellLink[16] = { 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xc0, 0, 0, 0, 0, 0, 0, 0x46 };
    *sortie = NULL;
    if (memcmp(classe, CLSID_ShellLink, 16)) return (int32_t)0x80040154; /* REGDB_E_CLASSNOTREG */
    lien *l = calloc(1, sizeof *l);
    l->vt_lien = vt_lien;
    l->vt_fichier = vt_fichier;
    int32_t r = l_qi(l, iid, sortie);
    if (r) free(l);
    return r;
}
