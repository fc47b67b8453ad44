/* Stand-in for Windows' kernel32.dll, loaded by Mono as libkernel32.so: the INI file calls
   GetPrivateProfileString and WritePrivateProfileString, reading and writing the named file.
   Sections and keys match without regard to case; the rest of the file is kept as it is. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The whole file, NUL-terminated, or NULL when it can't be read. */
static char *read_all(const char *file, long *length)
{
    FILE *f = fopen(file, "rb");
    char *text = NULL;
    *length = 0;
    if (!f) return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*length = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0
        && (text = malloc(*length + 1)) != NULL)
        text[fread(text, 1, *length, f)] = 0;
    fclose(f);
    return text;
}

/* Whether text[from, to), blanks around it left out, is name. */
static int same(const char *from, const char *to, const char *name)
{
    size_t n = strlen(name);
    while (from < to && (*from == ' ' || *from == '\t')) from++;
    while (to > from && (to[-1] == ' ' || to[-1] == '\t')) to--;
    return (size_t)(to - from) == n && strncasecmp(from, name, n) == 0;
}

/* Finds key in section. *key_line and *key_end span the key's line (NULL if not there);
   *section_end is where a new key of the section goes (NULL if there is no such section). */
static void find(char *text, const char *section, const char *key,
                 char **key_line, char **key_end, char **section_end)
{
    int inside = 0;
    char *line = text;
    *key_line = *key_end = *section_end = NULL;
    while (*line)
    {
        char *end = line + strcspn(line, "\r\n");
        char *start = line + strspn(line, " \t");
        char *next = end + (*end == '\r');
        next += *next == '\n';
        if (*start == '[')
        {
            char *close = memchr(start, ']', end - start);
            inside = close && same(start + 1, close, section);
            if (inside) *section_end = next;
        }
        else if (inside && start < end)
        {
            char *eq = memchr(start, '=', end - start);
            if (eq && same(start, eq, key)) { *key_line = line; *key_end = end; return; }
            *section_end = next;
        }
        line = next;
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    long length;
    char *text = read_all(file, &length), *key_line, *key_end, *section_end;
    const char *value = def ? def : "";
    size_t n = strlen(value);
    if (text)
    {
        find(text, section, key, &key_line, &key_end, &section_end);
        if (key_line)
        {
            value = memchr(key_line, '=', key_end - key_line) + 1;
            value += strspn(value, " \t");
            while (key_end > value && (key_end[-1] == ' ' || key_end[-1] == '\t')) key_end--;
            n = key_end - value;
        }
    }
    if (size <= 0) n = 0;
    else
    {
        if (n > (size_t)size - 1) n = size - 1;
        memcpy(ret, value, n);
        ret[n] = 0;
    }
    free(text);
    return (int)n;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value,
                              const char *file)
{
    long length;
    char *text = read_all(file, &length), *key_line, *key_end, *section_end, *from, *to;
    char added[1024];
    FILE *f;
    if (!text) { text = calloc(1, 1); length = 0; }
    find(text, section, key, &key_line, &key_end, &section_end);
    if (key_line)
    {
        from = key_line; to = key_end;
        snprintf(added, sizeof added, "%s=%s", key, value);
    }
    else
    {
        /* A new key goes after the section's last line, a new section at the end. */
        from = to = section_end ? section_end : text + length;
        snprintf(added, sizeof added, "%s%s%s%s%s=%s\r\n",
                 from > text && from[-1] != '\n' ? "\r\n" : "",
                 section_end ? "" : "[", section_end ? "" : section,
                 section_end ? "" : "]\r\n", key, value);
    }
    f = fopen(file, "wb");
    if (f)
    {
        fwrite(text, 1, from - text, f);
        fputs(added, f);
        fwrite(to, 1, text + length - to, f);
        fclose(f);
    }
    free(text);
    return f != NULL;
}
