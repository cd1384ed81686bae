/* Stand-in, for hosts other than Windows, for the four Win32 functions that the launcher imports
   from advapi32.dll and kernel32.dll; src/App.config maps both DLLs to this library. Strings come
   in UTF-16 and go to the file system in UTF-8. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { int Length; void *Descriptor; int Inherit; } SecurityAttributes;

static size_t convert(const char *to, const char *from, const char *in, size_t size, char *out, size_t room) {
    char *src = (char *)in, *dst = out; size_t left = room;
    iconv_t cd = iconv_open(to, from); iconv(cd, &src, &size, &dst, &left); iconv_close(cd);
    return room - left;
}

/* A UTF-16 string as UTF-8, from malloc; one UTF-16 unit takes at most three bytes. */
static char *utf8(const uint16_t *text) {
    size_t n = 0; while (text[n]) n++;
    char *out = calloc(n * 3 + 1, 1); convert("UTF-8", "UTF-16LE", (const char *)text, n * 2, out, n * 3);
    return out;
}

/* The descriptor is the SDDL text itself. */
int ConvertStringSecurityDescriptorToSecurityDescriptorW(const uint16_t *sddl, uint32_t revision, void **result, uint32_t *size) {
    if (revision != 1) { errno = 1305; return 0; } /* ERROR_UNKNOWN_REVISION */
    *result = utf8(sddl); *size = strlen(*result) + 1;
    return 1;
}

/* A descriptor makes the folder private to its owner. An existing folder is an error. */
int CreateDirectoryW(const uint16_t *path, SecurityAttributes *security) {
    char *name = utf8(path); int ok = mkdir(name, security && security->Descriptor ? 0700 : 0777) == 0;
    if (!ok && errno == EEXIST) errno = 183; /* ERROR_ALREADY_EXISTS */
    free(name); return ok;
}

void *LocalFree(void *pointer) { free(pointer); return NULL; }

/* The folder in WINDIR: its length, or the size needed with the NUL when the buffer is too small. */
uint32_t GetWindowsDirectoryW(uint16_t *buffer, uint32_t size) {
    const char *dir = getenv("WINDIR"); if (!dir) return 0;
    size_t n = strlen(dir); uint16_t *text = calloc(n + 1, 2);
    uint32_t length = convert("UTF-16LE", "UTF-8", dir, n, (char *)text, n * 2) / 2;
    if (length < size) memcpy(buffer, text, (length + 1) * 2);
    free(text); return length < size ? length : length + 1;
}
