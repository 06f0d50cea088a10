/* Stand-in for kernel32.dll's GetDiskFreeSpaceExW under Mono (LocalStorage.RequireSpace).
 * TalleTor.exe.config maps kernel32.dll here: <dllmap dll="kernel32.dll" target="libtalletor-kernel32.so"/>
 * Build: gcc -shared -fPIC -O2 -Wall -o libtalletor-kernel32.so stubs/kernel32/kernel32.c
 * Returns 1 and the byte counts from statvfs(2) on the UTF-16 path, or 0 with errno set. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/statvfs.h>

int GetDiskFreeSpaceExW(const uint16_t *path, uint64_t *available, uint64_t *total, uint64_t *free_bytes)
{
    size_t n = 0, o = 0;
    char *utf8;
    struct statvfs st;
    if (available) *available = 0;
    if (total) *total = 0;
    if (free_bytes) *free_bytes = 0;
    if (path == NULL) { errno = EINVAL; return 0; }
    while (path[n]) n++;
    if ((utf8 = malloc(n * 3 + 1)) == NULL) return 0;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) utf8[o++] = (char)c;
        else if (c < 0x800) { utf8[o++] = (char)(0xC0 | c >> 6); utf8[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { utf8[o++] = (char)(0xE0 | c >> 12); utf8[o++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[o++] = (char)(0x80 | (c & 0x3F)); }
        else { utf8[o++] = (char)(0xF0 | c >> 18); utf8[o++] = (char)(0x80 | (c >> 12 & 0x3F)); utf8[o++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    utf8[o] = 0;
    int failed = statvfs(utf8, &st);
    free(utf8);
    if (failed) return 0;
    if (available) *available = (uint64_t)st.f_bavail * st.f_frsize;
    if (total) *total = (uint64_t)st.f_blocks * st.f_frsize;
    if (free_bytes) *free_bytes = (uint64_t)st.f_bfree * st.f_frsize;
    return 1;
}
