/*
 * Stand-in for the three kernel32.dll functions that Oblabex.Func calls, for running under Mono
 * where Windows' kernel32.dll does not exist. The csproj builds it into libkernel32.so beside the
 * exe on non-Windows systems, and App.config maps the code's import names to it with dllmap.
 */
#define _DEFAULT_SOURCE
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

#define TICKS_PER_SECOND 10000000ULL
#define SECONDS_1601_TO_1970 11644473600LL

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = '\0';
    return s;
}

/* Copies the value of key in section of the INI file, or the default when the file, the section or
 * the key is missing, into buf; names match without regard to case. Returns the length copied. */
uint32_t GetPrivateProfileStringA(const char *section, const char *key, const char *def,
                                  char *buf, uint32_t size, const char *file)
{
    char line[1024];
    const char *value = def ? def : "";
    int in_section = 0;
    size_t len;
    FILE *fp = fopen(file, "r");

    while (fp && fgets(line, sizeof line, fp)) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *end = strchr(s, ']');
            if (end) *end = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && (eq = strchr(s, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0) {
                value = trim(eq + 1);
                break;
            }
        }
    }
    if (fp) fclose(fp);
    if (size == 0) return 0;
    len = strlen(value);
    if (len > size - 1) len = size - 1;
    memmove(buf, value, len);
    buf[len] = '\0';
    return (uint32_t)len;
}

static void set_filetime(FILETIME *ft, uint64_t ticks)
{
    ft->dwLowDateTime = (uint32_t)ticks;
    ft->dwHighDateTime = (uint32_t)(ticks >> 32);
}

/* date: day in bits 0-4, month 5-8, years since 1980 9-15; time: seconds/2 in bits 0-4,
 * minutes 5-10, hours 11-15. Gives the same wall-clock time as a FILETIME. */
int DosDateTimeToFileTime(uint16_t date, uint16_t time, FILETIME *ft)
{
    struct tm tm = {0};
    tm.tm_year = 80 + (date >> 9);
    tm.tm_mon = ((date >> 5) & 0x0F) - 1;
    tm.tm_mday = date & 0x1F;
    tm.tm_hour = time >> 11;
    tm.tm_min = (time >> 5) & 0x3F;
    tm.tm_sec = (time & 0x1F) * 2;
    set_filetime(ft, (uint64_t)((int64_t)timegm(&tm) + SECONDS_1601_TO_1970) * TICKS_PER_SECOND);
    return 1;
}

/* Converts a FILETIME of local wall-clock time to UTC with the local time zone's rules. */
int LocalFileTimeToFileTime(const FILETIME *local, FILETIME *utc)
{
    uint64_t ticks = ((uint64_t)local->dwHighDateTime << 32) | local->dwLowDateTime;
    time_t wall = (time_t)((int64_t)(ticks / TICKS_PER_SECOND) - SECONDS_1601_TO_1970);
    struct tm tm;
    time_t t;
    gmtime_r(&wall, &tm);
    tm.tm_isdst = -1;
    t = mktime(&tm);
    set_filetime(utc, (uint64_t)((int64_t)t + SECONDS_1601_TO_1970) * TICKS_PER_SECOND
                          + ticks % TICKS_PER_SECOND);
    return 1;
}
