/* Stand-in for the Windows calls that src/Native.cs declares (user32, kernel32, ntdll), so that the
 * launcher runs under Mono on Linux; stubs/build makes libuser32.so, libkernel32.so and libntdll.so of it.
 * A window is a folder that its process writes: $TMPDIR (else /tmp)/win32-stand-in/<pid>/, with the files
 * class and title; one file per control, named by its id, holding its text; <id>.items, a combo's list,
 * an item a line; clicks, a clicked button's id a line; console, that process's console text.
 * A window's handle is pid<<16, a control's is that | id. Texts are ASCII. */
#include <signal.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t wchar;
typedef int (*enum_proc)(intptr_t h, intptr_t l);
typedef struct { int16_t X, Y; } COORD;
typedef struct { int16_t Left, Top, Right, Bottom; } SMALL_RECT;
typedef struct { COORD dwSize, dwCursorPosition; uint16_t wAttributes; SMALL_RECT srWindow; COORD dwMaximumWindowSize; } CONSOLE_SCREEN_BUFFER_INFO;
typedef struct { intptr_t ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId; } PROCESS_BASIC_INFORMATION;

#define ID(h) ((int)((h) & 0xFFFF))

/* The window folder of handle h (pid 0: the folder of all windows), or a file in it. */
static char *path(char *out, intptr_t h, const char *name) {
    const char *tmp = getenv("TMPDIR");
    int n = snprintf(out, 512, "%s/win32-stand-in", tmp && *tmp ? tmp : "/tmp");
    if (h >> 16) n += snprintf(out + n, 512 - n, "/%ld", (long)(h >> 16));
    if (name) snprintf(out + n, 512 - n, "/%s", name);
    return out;
}

/* The file that holds a window's title or a control's text. */
static char *text_path(char *out, intptr_t h, const char *suffix) {
    char name[32];
    if (ID(h)) snprintf(name, sizeof name, "%d%s", ID(h), suffix); else snprintf(name, sizeof name, "title");
    return path(out, h, name);
}

static char *slurp(const char *p) {
    FILE *f = fopen(p, "rb");
    if (!f) return NULL;
    size_t n = 0, cap = 256;
    char *s = malloc(cap);
    for (size_t r; (r = fread(s + n, 1, cap - n - 1, f)) > 0;) if ((n += r) == cap - 1) s = realloc(s, cap *= 2);
    fclose(f);
    s[n] = 0;
    return s;
}

static void put(const char *p, const char *s, const char *mode) {
    FILE *f = fopen(p, mode);
    if (f) { fputs(s, f); fclose(f); }
}

static int to_wide(const char *s, wchar *buf, int cap) {
    int n = 0;
    if (cap <= 0) return 0;
    while (s && s[n] && n < cap - 1) { buf[n] = (unsigned char)s[n]; n++; }
    buf[n] = 0;
    return n;
}

static char *from_wide(const wchar *w) {
    size_t n = 0;
    while (w && w[n]) n++;
    char *s = malloc(n + 1);
    for (size_t i = 0; i < n; i++) s[i] = w[i] < 128 ? (char)w[i] : '?';
    s[n] = 0;
    return s;
}

/* Copies a file's text into a wide buffer; returns its length, 0 when the file is missing. */
static int read_wide(const char *p, wchar *buf, int cap) {
    char *s = slurp(p);
    int n = to_wide(s ? s : "", buf, cap);
    free(s);
    return n;
}

/* Item i of a combo's list into out (256 bytes); 0 when there is none. */
static int item(intptr_t h, int i, char *out) {
    char p[512], line[256];
    FILE *f = fopen(text_path(p, h, ".items"), "r");
    int found = 0;
    while (f && i >= 0 && fgets(line, sizeof line, f)) if (i-- == 0) { line[strcspn(line, "\r\n")] = 0; strcpy(out, line); found = 1; }
    if (f) fclose(f);
    return found;
}

int EnumWindows(enum_proc cb, intptr_t l) {
    char p[512];
    DIR *d = opendir(path(p, 0, NULL));
    for (struct dirent *e; d && (e = readdir(d));) {
        long pid = atol(e->d_name);
        if (pid > 0 && kill(pid, 0) == 0 && !cb((intptr_t)pid << 16, l)) break;
    }
    if (d) closedir(d);
    return 1;
}

int EnumChildWindows(intptr_t parent, enum_proc cb, intptr_t l) {
    char p[512];
    DIR *d = ID(parent) ? NULL : opendir(path(p, parent, NULL));
    for (struct dirent *e; d && (e = readdir(d));) {
        int id = atoi(e->d_name);
        if (id > 0 && strspn(e->d_name, "0123456789") == strlen(e->d_name) && !cb(parent | id, l)) break;
    }
    if (d) closedir(d);
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid) { *pid = (uint32_t)(h >> 16); return *pid; }
int GetDlgCtrlID(intptr_t h) { return ID(h); }
intptr_t GetParent(intptr_t h) { return ID(h) ? h & ~(intptr_t)0xFFFF : 0; }
int ShowWindow(intptr_t h, int cmd) { return 1; }

int GetClassNameW(intptr_t h, wchar *buf, int cap) {
    char p[512];
    return ID(h) ? to_wide("", buf, cap) : read_wide(path(p, h, "class"), buf, cap);
}

int GetWindowTextW(intptr_t h, wchar *buf, int cap) { char p[512]; return read_wide(text_path(p, h, ""), buf, cap); }

int SetWindowTextW(intptr_t h, const wchar *text) {
    char p[512], *s = from_wide(text);
    put(text_path(p, h, ""), s, "w");
    free(s);
    return 1;
}

intptr_t SendMessageW(intptr_t h, int msg, intptr_t wp, intptr_t lp) {
    char p[512], it[256], *s;
    intptr_t r = 0;
    switch (msg) {
    case 0x000C: return SetWindowTextW(h, (const wchar *)lp);                      /* WM_SETTEXT */
    case 0x000D: return GetWindowTextW(h, (wchar *)lp, (int)wp);                   /* WM_GETTEXT */
    case 0x000E:                                                                   /* WM_GETTEXTLENGTH */
    case 0x0408:                                                                   /* PBM_GETPOS */
        s = slurp(text_path(p, h, ""));
        r = !s ? 0 : msg == 0x000E ? (intptr_t)strlen(s) : atoi(s);
        free(s);
        return r;
    case 0x0146: while (item(h, (int)r, it)) r++; return r;                       /* CB_GETCOUNT */
    case 0x0148: return item(h, (int)wp, it) ? to_wide(it, (wchar *)lp, 256) : -1; /* CB_GETLBTEXT */
    case 0x014E:                                                                   /* CB_SETCURSEL */
        if (!item(h, (int)wp, it)) return -1;
        put(text_path(p, h, ""), it, "w");
        return wp;
    case 0x014D:                                                                   /* CB_SELECTSTRING */
        s = from_wide((const wchar *)lp);
        for (r = 0; item(h, (int)r, it) && strncasecmp(it, s, strlen(s)) != 0; r++) {}
        if (item(h, (int)r, it)) put(text_path(p, h, ""), it, "w"); else r = -1;
        free(s);
        return r;
    case 0x0111:                                                                   /* WM_COMMAND */
        if (((wp >> 16) & 0xFFFF) == 0) { snprintf(it, sizeof it, "%d\n", (int)(wp & 0xFFFF)); put(path(p, h, "clicks"), it, "a"); }
        return 0;
    }
    return 0;                                                                      /* CB_SHOWDROPDOWN, BM_SETSTATE */
}

int PostMessageW(intptr_t h, int msg, intptr_t wp, intptr_t lp) { SendMessageW(h, msg, wp, lp); return 1; }

static long console_pid;

int AttachConsole(uint32_t pid) {
    char p[512];
    if (access(path(p, (intptr_t)pid << 16, "console"), R_OK) != 0) return 0;
    console_pid = pid;
    return 1;
}

int FreeConsole(void) { console_pid = 0; return 1; }
int CloseHandle(intptr_t h) { return 1; }

intptr_t CreateFileW(const wchar *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *tmpl) {
    char *s = from_wide(name);
    intptr_t h = console_pid && strcmp(s, "CONOUT$") == 0 ? (intptr_t)console_pid << 16 : -1;
    free(s);
    return h;
}

/* 80 columns, a row a line of the console file, the cursor on the last row. */
int GetConsoleScreenBufferInfo(intptr_t h, CONSOLE_SCREEN_BUFFER_INFO *info) {
    char p[512], *s = slurp(path(p, h, "console"));
    if (!s) return 0;
    int16_t rows = 1;
    for (char *c = s; *c; c++) rows += *c == '\n';
    free(s);
    memset(info, 0, sizeof *info);
    info->dwSize.X = 80;
    info->dwSize.Y = rows;
    info->dwCursorPosition.Y = rows - 1;
    info->srWindow.Right = 79;
    info->srWindow.Bottom = rows - 1;
    info->dwMaximumWindowSize = info->dwSize;
    return 1;
}

int ReadConsoleOutputCharacterW(intptr_t h, wchar *buf, uint32_t len, COORD at, uint32_t *read) {
    char p[512], *s = slurp(path(p, h, "console")), *line = s;
    long start = at.Y * 80L + at.X;
    uint32_t n = 0;
    if (!s) return 0;
    for (long row = 0; line; row++) {
        char *nl = strchr(line, '\n');
        long width = nl ? nl - line : (long)strlen(line);
        if (width > 0 && line[width - 1] == '\r') width--;
        for (long col = 0; col < 80 && n < len; col++) if (row * 80 + col >= start) buf[n++] = col < width ? (unsigned char)line[col] : ' ';
        line = nl ? nl + 1 : NULL;
    }
    *read = n;
    free(s);
    return 1;
}

int NtQueryInformationProcess(intptr_t process, int info_class, PROCESS_BASIC_INFORMATION *info, uint32_t length, uint32_t *ret) {
    memset(info, 0, sizeof *info);
    info->UniqueProcessId = getpid();
    info->InheritedFromUniqueProcessId = getppid();
    if (ret) *ret = sizeof *info;
    return 0;
}
