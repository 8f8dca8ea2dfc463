/* Stand-in for the Windows kernel32 library under Mono (built as libkernel32.so beside the exe):
 * GetPrivateProfileString and WritePrivateProfileString on an INI file, as Windows does them.
 * Sections and keys are found without regard to case; a '\' in the file's path is a folder separator. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

/* The whole file as a string, an empty one when it can't be read. */
static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text;
    long n = 0;
    if (f) {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        rewind(f);
    }
    text = malloc(n + 1);
    n = f ? (long)fread(text, 1, n, f) : 0;
    text[n] = 0;
    if (f)
        fclose(f);
    return text;
}

static void trim(const char **from, const char **to)
{
    while (*from < *to && isspace((unsigned char)**from))
        (*from)++;
    while (*to > *from && isspace((unsigned char)(*to)[-1]))
        (*to)--;
}

static int name_is(const char *from, const char *to, const char *name)
{
    trim(&from, &to);
    return strlen(name) == (size_t)(to - from) && strncasecmp(from, name, to - from) == 0;
}

static char *end_of_line(char *line)
{
    char *eol = strchr(line, '\n');
    return eol ? eol + 1 : line + strlen(line);
}

/* Sets *key_line to the line of key in section, *section_end to the end of the section's last line;
 * NULL for what is not there. */
static void find(char *text, const char *section, const char *key, char **key_line, char **section_end)
{
    char *line, *eol, *s, *mark;
    int in = 0;
    *key_line = *section_end = NULL;
    for (line = text; *line && !*key_line; line = eol) {
        eol = end_of_line(line);
        for (s = line; s < eol && (*s == ' ' || *s == '\t'); s++)
            ;
        if (*s == '[') {
            mark = memchr(s, ']', eol - s);
            in = mark && name_is(s + 1, mark, section);
        } else if (in && (mark = memchr(line, '=', eol - line)) && name_is(line, mark, key)) {
            *key_line = line;
        }
        if (in)
            *section_end = eol;
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    char *path, *text, *key_line, *section_end;
    const char *from = def ? def : "", *to = from + strlen(from);
    int n;
    if (size <= 0)
        return 0;
    path = unix_path(file);
    text = read_file(path);
    free(path);
    find(text, section, key, &key_line, &section_end);
    if (key_line) {
        from = strchr(key_line, '=') + 1;
        to = end_of_line(key_line);
        trim(&from, &to);
    }
    n = to - from > size - 1 ? size - 1 : (int)(to - from);
    memcpy(ret, from, n);
    ret[n] = 0;
    free(text);
    return n;
}

int WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    char *path = unix_path(file), *text = read_file(path), *key_line, *section_end, *at;
    FILE *out = fopen(path, "wb");
    free(path);
    if (!out) {
        free(text);
        return 0;
    }
    find(text, section, key, &key_line, &section_end);
    at = key_line ? key_line : section_end ? section_end : text + strlen(text);
    fwrite(text, 1, at - text, out);
    if (at > text && at[-1] != '\n')
        fputc('\n', out);
    if (!key_line && !section_end)
        fprintf(out, "[%s]\n", section);
    fprintf(out, "%s=%s\n", key, val);
    fputs(key_line ? end_of_line(key_line) : at, out);
    fclose(out);
    free(text);
    return 1;
}
