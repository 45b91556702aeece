/*
 * Stand-in for the maker's native elmetixASM.dll, which is not available here.
 * It exports only the four functions tools.cs calls (FileDeleteW, FileCopyW, FileMoveW,
 * DirDeleteW). Paths arrive as UTF-16 (CharSet.Unicode); each call returns 1 on success and
 * 0 on failure, like the Win32 calls the names follow.
 * Built by the elmetix project's normal build (gcc) and copied beside the assemblies as
 * elmetixASM.dll, the name DllImport probes.
 */
#define _XOPEN_SOURCE 700
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* UTF-16 to UTF-8; the caller frees the result. */
static char *to_utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w && w[n]) n++;
    char *out = malloc(n * 3 + 1);
    size_t o = 0;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

static int copy_file(const char *src, const char *dst)
{
    /* Copying a file onto itself fails and leaves it whole, as the call it stands for does. */
    struct stat a, b;
    if (stat(src, &a) == 0 && stat(dst, &b) == 0 && a.st_dev == b.st_dev && a.st_ino == b.st_ino) return 0;
    FILE *in = fopen(src, "rb");
    if (!in) return 0;
    FILE *out = fopen(dst, "wb");
    if (!out) { fclose(in); return 0; }
    char buf[65536];
    size_t r;
    int ok = 1;
    while ((r = fread(buf, 1, sizeof buf, in)) > 0) {
        if (fwrite(buf, 1, r, out) != r) { ok = 0; break; }
    }
    if (ferror(in)) ok = 0;
    fclose(in);
    if (fclose(out) != 0) ok = 0;
    return ok;
}

int FileDeleteW(const uint16_t *path)
{
    char *p = to_utf8(path);
    int ok = p && unlink(p) == 0;
    free(p);
    return ok;
}

int FileCopyW(const uint16_t *srcpath, const uint16_t *dstpath)
{
    char *s = to_utf8(srcpath), *d = to_utf8(dstpath);
    int ok = s && d && copy_file(s, d);
    free(s);
    free(d);
    return ok;
}

int FileMoveW(const uint16_t *srcpath, const uint16_t *dstpath)
{
    char *s = to_utf8(srcpath), *d = to_utf8(dstpath);
    int ok = 0;
    if (s && d) {
        ok = rename(s, d) == 0;
        /* Across file systems rename fails: copy, then remove the source. */
        if (!ok && copy_file(s, d)) ok = unlink(s) == 0;
    }
    free(s);
    free(d);
    return ok;
}

static int remove_entry(const char *path, const struct stat *sb, int flag, struct FTW *ftw)
{
    (void)sb; (void)flag; (void)ftw;
    return remove(path);
}

/* Deletes the folder with everything in it. */
int DirDeleteW(const uint16_t *path)
{
    char *p = to_utf8(path);
    int ok = p && nftw(p, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0;
    free(p);
    return ok;
}
