/*
 * Replacement for the two private-profile calls of kernel32 that IniFile imports, which Linux lacks.
 * It does the real work on INI files: [section] headers and key=value lines, section and key matched
 * without regard to case, spaces around '=' trimmed.
 * The build compiles it as libkernel32.so, the name under which .NET on Linux finds DllImport("kernel32").
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The whole file and its length; an empty text for a file that is missing. */
static char *load(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    char *text;
    *len = 0;
    if (f && fseek(f, 0, SEEK_END) == 0) {
        *len = ftell(f);
        rewind(f);
    }
    text = malloc(*len + 1);
    if (f) {
        *len = fread(text, 1, *len, f);
        fclose(f);
    }
    return text;
}

/* Whether s, n chars long with its trailing spaces left out, is name, whatever the case. */
static int matches(const char *s, size_t n, const char *name)
{
    while (n > 0 && isspace((unsigned char)s[n - 1]))
        n--;
    return strlen(name) == n && strncasecmp(s, name, n) == 0;
}

/*
 * Looks for key in [section]: returns 1 with [*from, *to) the key's line; 0 when only the section is there,
 * with *from and *to both at the end of the section's last line that isn't blank; -1 when neither is.
 */
static int find(const char *text, size_t len, const char *section, const char *key, size_t *from, size_t *to)
{
    int found = -1, inside = 0;
    size_t pos = 0;
    while (pos < len) {
        size_t start = pos;
        const char *nl = memchr(text + pos, '\n', len - pos);
        const char *s = text + start, *e;
        pos = nl ? (size_t)(nl - text) + 1 : len;
        e = text + pos;
        while (s < e && isspace((unsigned char)*s))
            s++;
        if (s == e)
            continue;
        if (*s == '[') {
            const char *close = memchr(s, ']', e - s);
            inside = close && matches(s + 1, close - s - 1, section);
            if (inside)
                found = 0;
        } else if (inside) {
            const char *eq = memchr(s, '=', e - s);
            if (eq && matches(s, eq - s, key)) {
                *from = start;
                *to = pos;
                return 1;
            }
        }
        if (inside)
            *from = *to = pos;
    }
    return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size,
                            const char *path)
{
    size_t len, from, to, n = strlen(def);
    char *text = load(path, &len);
    const char *value = def;
    if (find(text, len, section, key, &from, &to) == 1) {
        value = (char *)memchr(text + from, '=', to - from) + 1;
        n = text + to - value;
        while (n > 0 && isspace((unsigned char)*value)) {
            value++;
            n--;
        }
        while (n > 0 && isspace((unsigned char)value[n - 1]))
            n--;
    }
    if (n > (size_t)size - 1)
        n = size - 1;
    memcpy(buf, value, n);
    buf[n] = 0;
    free(text);
    return (int)n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    size_t len, from, to;
    char *text = load(path, &len);
    int found = find(text, len, section, key, &from, &to);
    FILE *f = fopen(path, "wb");
    if (!f) {
        free(text);
        return 0;
    }
    if (found < 0)
        from = to = len;
    fwrite(text, 1, from, f);
    if (from > 0 && text[from - 1] != '\n')
        fputc('\n', f);
    if (found < 0)
        fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s\n", key, value);
    fwrite(text + to, 1, len - to, f);
    free(text);
    return fclose(f) == 0;
}
