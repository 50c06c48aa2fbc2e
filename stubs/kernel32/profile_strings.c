/*
 * Stand-in for the Windows profile-string calls of kernel32 (GetPrivateProfileString,
 * WritePrivateProfileString) that IniFile imports. Mono loads this library as "kernel32"
 * (libkernel32.so beside the program). It reads and writes the INI file named: sections and
 * keys match without regard to case, a missing file, section or key gives the default, and a
 * write creates the file and the section and keeps every other key and section.
 * Backslashes in the path are taken as folder separators, as on Windows.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINES 4096

static char *unix_path(const char *path)
{
    char *copy = strdup(path ? path : "");
    for (char *c = copy; *c; c++)
        if (*c == '\\') *c = '/';
    return copy;
}

/* Trims the blanks at both ends of s in place and returns its first non-blank character. */
static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* Reads the file into lines (without line ends); returns the count, or -1 when it cannot be opened. */
static int read_lines(const char *path, char **lines)
{
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    int count = 0;
    char *line = NULL;
    size_t cap = 0;
    ssize_t len;
    while (count < MAX_LINES && (len = getline(&line, &cap, f)) >= 0) {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r')) line[--len] = '\0';
        lines[count++] = strdup(line);
    }
    free(line);
    fclose(f);
    return count;
}

/* True when the line is the header [section]. */
static int is_section(const char *line, const char *section)
{
    char *copy = strdup(line), *t = trim(copy);
    size_t n = strlen(t);
    int match = 0;
    if (n >= 2 && t[0] == '[' && t[n - 1] == ']') {
        t[n - 1] = '\0';
        match = section == NULL || strcasecmp(trim(t + 1), section) == 0;
    }
    free(copy);
    return match;
}

/* Returns the value of key=value on this line (a new string), or NULL when the line holds another key. */
static char *key_value(const char *line, const char *key)
{
    const char *eq = strchr(line, '=');
    if (!eq) return NULL;
    char *name = strndup(line, (size_t)(eq - line));
    int match = strcasecmp(trim(name), key) == 0;
    free(name);
    if (!match) return NULL;
    char *value = strdup(eq + 1), *t = trim(value);
    char *result = strdup(t);
    free(value);
    return result;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file_path)
{
    char *path = unix_path(file_path), *lines[MAX_LINES], *found = NULL;
    int count = read_lines(path, lines), in_section = 0;
    for (int i = 0; i < count; i++) {
        if (!found) {
            if (is_section(lines[i], NULL)) in_section = is_section(lines[i], section);
            else if (in_section) found = key_value(lines[i], key);
        }
        free(lines[i]);
    }
    free(path);
    const char *value = found ? found : (def ? def : "");
    int copied = 0;
    if (size > 0) {
        copied = (int)strlen(value);
        if (copied > size - 1) copied = size - 1;
        memcpy(buffer, value, (size_t)copied);
        buffer[copied] = '\0';
    }
    free(found);
    return copied;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *file_path)
{
    char *path = unix_path(file_path), *lines[MAX_LINES];
    int count = read_lines(path, lines);
    if (count < 0) count = 0;
    FILE *f = fopen(path, "w");
    free(path);
    if (!f) {
        for (int i = 0; i < count; i++) free(lines[i]);
        return 0;
    }
    /* last_in_section: index of the last non-blank line of the section, where a new key goes. */
    int in_section = 0, written = 0, last_in_section = -1;
    for (int i = 0; i < count; i++) {
        if (is_section(lines[i], NULL)) in_section = is_section(lines[i], section);
        if (in_section && !written) {
            char *old = key_value(lines[i], key);
            if (old) {
                free(old);
                free(lines[i]);
                lines[i] = NULL;
                size_t n = strlen(key) + strlen(value ? value : "") + 2;
                lines[i] = malloc(n);
                snprintf(lines[i], n, "%s=%s", key, value ? value : "");
                written = 1;
            }
            if (lines[i][0] != '\0' && strspn(lines[i], " \t") != strlen(lines[i])) last_in_section = i;
        }
    }
    for (int i = 0; i < count; i++) {
        fprintf(f, "%s\n", lines[i]);
        if (!written && i == last_in_section) {
            fprintf(f, "%s=%s\n", key, value ? value : "");
            written = 1;
        }
        free(lines[i]);
    }
    if (!written) fprintf(f, "[%s]\n%s=%s\n", section, key, value ? value : "");
    fclose(f);
    return 1;
}
