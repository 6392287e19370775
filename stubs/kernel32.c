/* Stand-in for the two profile (ini) calls of Windows' kernel32 that Installer makes, so its
   ini handling runs under Mono. Built as libkernel32.so by the test project. It reads and writes
   the ini as Install creates it: UTF-16LE with a BOM. Section and key match without regard to
   case, values are trimmed. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wch;
typedef struct { wch *t; size_t n; } Text;

static size_t wlen(const wch *s) { size_t n = 0; while (s[n]) n++; return n; }
static wch lower(wch c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }
static int space(wch c) { return c == ' ' || c == '\t' || c == '\r'; }
static void trim(const wch *t, size_t *a, size_t *b)
{
    while (*a < *b && space(t[*a])) (*a)++;
    while (*b > *a && space(t[*b - 1])) (*b)--;
}
static int same(const wch *s, size_t n, const wch *name)
{
    if (wlen(name) != n) return 0;
    for (size_t i = 0; i < n; i++) if (lower(s[i]) != lower(name[i])) return 0;
    return 1;
}

/* UTF-16 path to the UTF-8 that fopen takes. */
static char *utf8(const wch *s, char *out, size_t size)
{
    size_t o = 0;
    for (; *s && o + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
    return out;
}

static Text load(const wch *file)
{
    Text x = { NULL, 0 };
    char path[4096];
    FILE *f = fopen(utf8(file, path, sizeof path), "rb");
    if (!f) return x;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    x.t = malloc(size + 2);
    x.n = fread(x.t, 1, size, f) / 2;
    fclose(f);
    if (x.n && x.t[0] == 0xFEFF) memmove(x.t, x.t + 1, --x.n * 2);
    return x;
}

/* 1: the key is in the section, its line at [*line, *eol) and its value at [*val, *vend).
   0: only the section is, and its lines end at *end. -1: neither is. */
static int find(Text x, const wch *sec, const wch *key, size_t *line, size_t *eol, size_t *val, size_t *vend, size_t *end)
{
    int in = 0, found = -1;
    *end = x.n;
    for (size_t i = 0, j; i < x.n; i = j + 1) {
        for (j = i; j < x.n && x.t[j] != '\n'; j++) ;
        size_t a = i, b = j;
        trim(x.t, &a, &b);
        if (a < b && x.t[a] == '[') {
            if (in) { *end = i; return found; }
            size_t s = a + 1, e = s;
            while (e < b && x.t[e] != ']') e++;
            trim(x.t, &s, &e);
            if ((in = same(x.t + s, e - s, sec))) found = 0;
            continue;
        }
        size_t eq = a;
        while (eq < b && x.t[eq] != '=') eq++;
        if (!in || eq == b) continue;
        size_t ka = a, kb = eq;
        trim(x.t, &ka, &kb);
        if (!same(x.t + ka, kb - ka, key)) continue;
        *line = i; *eol = j; *val = eq + 1; *vend = b;
        trim(x.t, val, vend);
        return 1;
    }
    return found;
}

int GetPrivateProfileStringW(const wch *sec, const wch *key, const wch *def, wch *buf, int size, const wch *file)
{
    Text x = load(file);
    size_t line, eol, a, b, end, len = def ? wlen(def) : 0;
    const wch *src = def;
    if (size <= 0) { free(x.t); return 0; }
    if (find(x, sec, key, &line, &eol, &a, &b, &end) == 1) { src = x.t + a; len = b - a; }
    if (len > (size_t)size - 1) len = size - 1;
    if (len) memcpy(buf, src, len * 2);
    buf[len] = 0;
    free(x.t);
    return (int)len;
}

static void put(wch *d, size_t *k, const wch *s) { while (*s) d[(*k)++] = *s++; }
static void puta(wch *d, size_t *k, const char *s) { while (*s) d[(*k)++] = (unsigned char)*s++; }

/* Replaces the key's line, or adds the key at the end of its section, or adds the section. */
int WritePrivateProfileStringW(const wch *sec, const wch *key, const wch *val, const wch *file)
{
    Text x = load(file);
    size_t line, eol, a, b, end, from, to, k = 0;
    int r = find(x, sec, key, &line, &eol, &a, &b, &end);
    wch *add = malloc((wlen(sec) + wlen(key) + wlen(val) + 16) * 2);
    if (r == 1) { from = line; to = eol < x.n ? eol + 1 : eol; }
    else {
        from = to = r == 0 ? end : x.n;
        if (from > 0 && x.t[from - 1] != '\n') puta(add, &k, "\r\n");
        if (r < 0) { puta(add, &k, "["); put(add, &k, sec); puta(add, &k, "]\r\n"); }
    }
    put(add, &k, key); puta(add, &k, "="); put(add, &k, val); puta(add, &k, "\r\n");

    char path[4096];
    FILE *f = fopen(utf8(file, path, sizeof path), "wb");
    wch bom = 0xFEFF;
    int ok = f && fwrite(&bom, 2, 1, f) == 1 && fwrite(x.t, 2, from, f) == from
          && fwrite(add, 2, k, f) == k && fwrite(x.t + to, 2, x.n - to, f) == x.n - to;
    if (f && fclose(f)) ok = 0;
    free(add); free(x.t);
    return ok;
}
