/*
 * Stand-ins for the parts of Windows' user32.dll, kernel32.dll and winmm.dll that Pelnetix calls,
 * so that it runs under Mono on Linux with an X server (Xvfb will do). The build compiles this one
 * file into libuser32.so, libkernel32.so and libwinmm.so beside Pelnetix.exe, where Mono looks
 * "user32.dll", "kernel32.dll" and "winmm.dll" up.
 *
 * - The low-level keyboard hook: a thread for each hook watches the X keyboard and calls the hook
 *   procedure for the keys that HotkeyMonitor knows, so `xdotool keydown Alt_R` is Right Alt held.
 * - SendInput: KEYEVENTF_UNICODE keystrokes, typed into the focused X window through XTest.
 * - GetForegroundWindow and GetWindowThreadProcessId: the window with the X input focus, and the
 *   process id in its _NET_WM_PID or its parent's.
 * - waveIn: a microphone that plays the 16-bit, mono, 16 kHz WAV file named by PELNETIX_MIC_WAV,
 *   from its start at each recording and at the pace of a real one; silence where none is named.
 * - DestroyIcon and GetModuleHandle: as little as their callers need.
 *
 * Each caller of Xlib opens a Display of its own, so no Display is shared between threads.
 */
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>
#include <X11/keysym.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

/* ---- user32: the low-level keyboard hook ---- */

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wparam, intptr_t lparam);

typedef struct {
    uint32_t vkCode, scanCode, flags, time;
    uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

static const struct { KeySym sym; uint32_t vk; } watched[] = {
    { XK_Alt_R, 0xA5 }, { XK_Alt_L, 0xA4 }, { XK_Control_R, 0xA3 }, { XK_Shift_R, 0xA1 },
    { XK_F5, 0x74 }, { XK_F13, 0x7C }, { XK_F14, 0x7D }, { XK_Escape, 0x1B },
};
#define WATCHED (sizeof watched / sizeof watched[0])

typedef struct {
    HOOKPROC proc;
    Display *dpy;
    pthread_t thread;
    volatile int stop;
} Hook;

static int pressed(const char keymap[32], KeyCode k) { return k && (keymap[k / 8] >> (k % 8) & 1); }

static uint32_t ms_now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

/* Polls the keyboard every 5 ms and reports each watched key that went down or up. */
static void *watch_keyboard(void *arg) {
    Hook *h = arg;
    KeyCode codes[WATCHED];
    for (size_t i = 0; i < WATCHED; i++) codes[i] = XKeysymToKeycode(h->dpy, watched[i].sym);
    char was[32] = { 0 }, now[32];
    while (!h->stop) {
        XQueryKeymap(h->dpy, now);
        for (size_t i = 0; i < WATCHED; i++) {
            int down = pressed(now, codes[i]);
            if (down == pressed(was, codes[i])) continue;
            int alt = watched[i].vk == 0xA4 || watched[i].vk == 0xA5;
            KBDLLHOOKSTRUCT kb = { watched[i].vk, codes[i], (alt ? 0x20 : 0) | (down ? 0 : 0x80), ms_now(), 0 };
            uintptr_t msg = down ? (alt ? 0x104 : 0x100) : (alt ? 0x105 : 0x101);
            h->proc(0, msg, (intptr_t)&kb);
        }
        memcpy(was, now, sizeof was);
        usleep(5000);
    }
    return NULL;
}

void *SetWindowsHookEx(int id, HOOKPROC proc, void *module, uint32_t thread) {
    (void)module; (void)thread;
    if (id != 13) return NULL;  /* WH_KEYBOARD_LL only */
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) return NULL;
    Hook *h = calloc(1, sizeof *h);
    h->proc = proc;
    h->dpy = dpy;
    pthread_create(&h->thread, NULL, watch_keyboard, h);
    return h;
}

int UnhookWindowsHookEx(void *hook) {
    Hook *h = hook;
    if (!h) return 0;
    h->stop = 1;
    pthread_join(h->thread, NULL);
    XCloseDisplay(h->dpy);
    free(h);
    return 1;
}

intptr_t CallNextHookEx(void *hook, int code, uintptr_t wparam, intptr_t lparam) {
    (void)hook; (void)code; (void)wparam; (void)lparam;
    return 0;
}

/* ---- user32: SendInput ---- */

/* INPUT's keyboard arm as 64-bit Windows lays it out: the union starts 8 bytes in. */
typedef struct {
    uint32_t type, union_padding;
    uint16_t wVk, wScan;
    uint32_t dwFlags, time;
    uintptr_t dwExtraInfo;
} KEYBOARD_INPUT;

/* A keycode with no keysym on it, to lend to a character the keyboard lacks. */
static KeyCode spare_keycode(Display *dpy) {
    int lo, hi, per;
    XDisplayKeycodes(dpy, &lo, &hi);
    KeySym *map = XGetKeyboardMapping(dpy, lo, hi - lo + 1, &per);
    KeyCode found = 0;
    for (int k = hi; k >= lo && !found; k--) {
        int empty = 1;
        for (int j = 0; j < per; j++) empty &= map[(k - lo) * per + j] == NoSymbol;
        if (empty) found = k;
    }
    XFree(map);
    return found;
}

static void type_character(Display *dpy, uint32_t c) {
    KeySym sym = c == '\n' || c == '\r' ? XK_Return
               : c == '\t'              ? XK_Tab
               : c == '\b'              ? XK_BackSpace
               : c < 0x100              ? c
                                        : 0x01000000 | c;
    KeyCode k = XKeysymToKeycode(dpy, sym);
    int level = -1;
    for (int l = 0; k && l < 2 && level < 0; l++)
        if (XkbKeycodeToKeysym(dpy, k, 0, l) == sym) level = l;

    int lent = level < 0;
    if (lent) {
        if (!(k = spare_keycode(dpy))) return;
        KeySym both[2] = { sym, sym };
        XChangeKeyboardMapping(dpy, k, 2, both, 1);
        XSync(dpy, False);
        level = 0;
    }
    KeyCode shift = XKeysymToKeycode(dpy, XK_Shift_L);
    if (level) XTestFakeKeyEvent(dpy, shift, True, 0);
    XTestFakeKeyEvent(dpy, k, True, 0);
    XTestFakeKeyEvent(dpy, k, False, 0);
    if (level) XTestFakeKeyEvent(dpy, shift, False, 0);
    XSync(dpy, False);
    if (lent) {
        /* The window looks the key up after it hears of the new mapping; give it time to. */
        usleep(50000);
        KeySym none[2] = { NoSymbol, NoSymbol };
        XChangeKeyboardMapping(dpy, k, 2, none, 1);
        XSync(dpy, False);
    }
}

/* Each KEYEVENTF_UNICODE press types its character; the releases have nothing left to do. */
uint32_t SendInput(uint32_t count, const unsigned char *inputs, int size) {
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) return 0;
    uint32_t high = 0;
    for (uint32_t i = 0; i < count; i++) {
        const KEYBOARD_INPUT *in = (const void *)(inputs + (size_t)i * size);
        if (in->type != 1 || !(in->dwFlags & 0x4) || (in->dwFlags & 0x2)) continue;
        uint32_t c = in->wScan;
        if (c >= 0xD800 && c < 0xDC00) { high = c; continue; }  /* the first half of a pair */
        if (c >= 0xDC00 && c < 0xE000) c = 0x10000 + ((high - 0xD800) << 10) + (c - 0xDC00);
        type_character(dpy, c);
    }
    XCloseDisplay(dpy);
    return count;
}

/* ---- user32: the foreground window and its process ---- */

uintptr_t GetForegroundWindow(void) {
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) return 0;
    Window focus, root, child;
    int revert, x, y, wx, wy;
    unsigned int mask;
    XGetInputFocus(dpy, &focus, &revert);
    /* With PointerRoot the focus follows the pointer: the top window under it has it. */
    if (focus == PointerRoot) {
        XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &x, &y, &wx, &wy, &mask);
        focus = child;
    }
    XCloseDisplay(dpy);
    return focus;
}

uint32_t GetWindowThreadProcessId(uintptr_t window, uint32_t *pid) {
    uint32_t found = 0;
    Display *dpy = XOpenDisplay(NULL);
    if (dpy) {
        Atom wm_pid = XInternAtom(dpy, "_NET_WM_PID", False);
        Window w = window, root, parent, *children;
        unsigned int n_children;
        while (w && !found) {
            Atom type;
            int format;
            unsigned long n, after;
            unsigned char *data = NULL;
            if (XGetWindowProperty(dpy, w, wm_pid, 0, 1, False, XA_CARDINAL, &type, &format, &n, &after, &data) == Success
                && data && n)
                found = (uint32_t)*(unsigned long *)data;
            if (data) XFree(data);
            if (found || !XQueryTree(dpy, w, &root, &parent, &children, &n_children)) break;
            if (children) XFree(children);
            w = parent == root ? 0 : parent;
        }
        XCloseDisplay(dpy);
    }
    if (pid) *pid = found;
    return found;  /* the thread: a process's first thread has its id */
}

/* ---- user32 and kernel32: handles ---- */

int DestroyIcon(void *icon) {
    (void)icon;
    return 1;
}

void *GetModuleHandle(const char *name) { return dlopen(name, RTLD_LAZY | RTLD_NOLOAD); }

/* ---- winmm: waveIn ---- */

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} __attribute__((packed)) WAVEFORMATEX;

enum { WHDR_DONE = 0x1, WHDR_PREPARED = 0x2, WHDR_INQUEUE = 0x10, WAVERR_BADFORMAT = 32 };

typedef struct {
    pthread_mutex_t lock;
    pthread_t thread;
    int running;
    WAVEHDR *queue;  /* linked through lpNext, as a driver keeps it */
    FILE *wav;       /* at the next sample; NULL: silence */
    uint32_t left;   /* bytes of samples left in the file */
} Microphone;

/* Opens the WAV file that stands in for the voice, at the start of its samples. */
static void open_wav(Microphone *m) {
    const char *path = getenv("PELNETIX_MIC_WAV");
    m->wav = path && *path ? fopen(path, "rb") : NULL;
    m->left = 0;
    unsigned char head[12], chunk[8];
    if (!m->wav || fread(head, 1, 12, m->wav) != 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "WAVE", 4))
        return;
    while (fread(chunk, 1, 8, m->wav) == 8) {
        uint32_t size = chunk[4] | chunk[5] << 8 | chunk[6] << 16 | (uint32_t)chunk[7] << 24;
        if (!memcmp(chunk, "data", 4)) { m->left = size; return; }
        fseek(m->wav, size + (size & 1), SEEK_CUR);
    }
}

/* Fills each queued buffer once the time it holds has passed, as a real microphone would. */
static void *record(void *arg) {
    Microphone *m = arg;
    struct timespec due;
    clock_gettime(CLOCK_MONOTONIC, &due);
    for (;;) {
        pthread_mutex_lock(&m->lock);
        WAVEHDR *h = m->running ? m->queue : NULL;
        int running = m->running;
        pthread_mutex_unlock(&m->lock);
        if (!running) return NULL;
        if (!h) { usleep(2000); continue; }

        long ns = due.tv_nsec + (long)h->dwBufferLength * 1000000000L / 32000;
        due.tv_sec += ns / 1000000000L;
        due.tv_nsec = ns % 1000000000L;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);

        pthread_mutex_lock(&m->lock);
        if (m->running) {
            uint32_t got = 0;
            if (m->wav && m->left) got = fread(h->lpData, 1, h->dwBufferLength < m->left ? h->dwBufferLength : m->left, m->wav);
            m->left -= got;
            memset(h->lpData + got, 0, h->dwBufferLength - got);
            h->dwBytesRecorded = h->dwBufferLength;
            m->queue = h->lpNext;
            h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        }
        pthread_mutex_unlock(&m->lock);
    }
}

uint32_t waveInOpen(void **wave, uint32_t device, const WAVEFORMATEX *format, uintptr_t callback,
                    uintptr_t instance, uint32_t flags) {
    (void)device; (void)callback; (void)instance; (void)flags;
    if (format->wFormatTag != 1 || format->nChannels != 1 || format->nSamplesPerSec != 16000
        || format->wBitsPerSample != 16)
        return WAVERR_BADFORMAT;
    Microphone *m = calloc(1, sizeof *m);
    pthread_mutex_init(&m->lock, NULL);
    *wave = m;
    return 0;
}

uint32_t waveInPrepareHeader(void *wave, WAVEHDR *h, uint32_t size) {
    (void)wave; (void)size;
    h->dwFlags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveInUnprepareHeader(void *wave, WAVEHDR *h, uint32_t size) {
    (void)wave; (void)size;
    h->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveInAddBuffer(void *wave, WAVEHDR *h, uint32_t size) {
    (void)size;
    Microphone *m = wave;
    pthread_mutex_lock(&m->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->dwBytesRecorded = 0;
    h->lpNext = NULL;
    WAVEHDR **tail = &m->queue;
    while (*tail) tail = &(*tail)->lpNext;
    *tail = h;
    pthread_mutex_unlock(&m->lock);
    return 0;
}

uint32_t waveInStart(void *wave) {
    Microphone *m = wave;
    if (m->running) return 0;
    open_wav(m);
    m->running = 1;
    pthread_create(&m->thread, NULL, record, m);
    return 0;
}

/* Stops recording and hands every queued buffer back, done. */
uint32_t waveInReset(void *wave) {
    Microphone *m = wave;
    pthread_mutex_lock(&m->lock);
    int was_running = m->running;
    m->running = 0;
    pthread_mutex_unlock(&m->lock);
    if (was_running) pthread_join(m->thread, NULL);
    for (WAVEHDR *h = m->queue; h; h = h->lpNext) h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    m->queue = NULL;
    if (m->wav) fclose(m->wav);
    m->wav = NULL;
    return 0;
}

uint32_t waveInClose(void *wave) {
    waveInReset(wave);
    free(wave);
    return 0;
}
