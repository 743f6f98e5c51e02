/*
 * Stand-in for the few Windows DLL functions TelvoMex imports, which Linux lacks. Built by the
 * project as libtelvomex-win32.so beside the exe and reached through the dllmap entries in
 * TelvoMex.exe.config. Strings arrive as UTF-16, as Windows' W functions take them.
 *   kernel32 LoadLibraryExW  loads the library at that path (TextSource loads pdfium.dll this way)
 *   shlwapi  StrCmpLogicalW  compares names as Explorer sorts them: case aside, digits as numbers
 *   shell32  SHChangeNotify  tells the Windows shell of new associations; no shell here, so nothing
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <wctype.h>

typedef unsigned short wchar16;

void *LoadLibraryExW(const wchar16 *path, void *file, unsigned flags) {
    size_t n = 0;
    while (path[n]) n++;
    char *utf8 = malloc(n * 3 + 1), *o = utf8;
    if (!utf8) return NULL;
    for (size_t i = 0; i < n; i++) {
        unsigned c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    void *h = dlopen(utf8, RTLD_NOW);
    free(utf8);
    (void)file; (void)flags;
    return h;
}

static int isdigit16(wchar16 c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const wchar16 *a, const wchar16 *b) {
    while (*a && *b) {
        if (isdigit16(*a) && isdigit16(*b)) {
            /* Runs of digits compare as numbers: leading zeros aside, the longer run is larger. */
            while (*a == '0' && isdigit16(a[1])) a++;
            while (*b == '0' && isdigit16(b[1])) b++;
            size_t la = 0, lb = 0;
            while (isdigit16(a[la])) la++;
            while (isdigit16(b[lb])) lb++;
            if (la != lb) return la < lb ? -1 : 1;
            for (size_t i = 0; i < la; i++)
                if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
            a += la; b += lb;
            continue;
        }
        wint_t ca = towlower(*a), cb = towlower(*b);
        if (ca != cb) return ca < cb ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}

void SHChangeNotify(int eventId, unsigned flags, const void *item1, const void *item2) {
    (void)eventId; (void)flags; (void)item1; (void)item2;
}
