/* Stand-in for Windows' kernel32.dll, for builds that are not on Windows: the one function that
   ZenroVex calls, CreateFileW. It opens the file or folder read-only, without following a link when
   FILE_FLAG_OPEN_REPARSE_POINT is asked for, and hands back the descriptor as the handle, which it
   keeps open until the process ends; -1 (INVALID_HANDLE_VALUE) when it cannot. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>

#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t sharing, void *security, uint32_t creation, uint32_t flags, void *template_file) {
    size_t length = 0;
    while (name[length]) length++;
    char *path = malloc(length * 3 + 1), *out = path;
    if (!path) return -1;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && name[i + 1] >= 0xDC00 && name[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = (char)(0xC0 | c >> 6); *out++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *out++ = (char)(0xE0 | c >> 12); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else { *out++ = (char)(0xF0 | c >> 18); *out++ = (char)(0x80 | (c >> 12 & 0x3F)); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    }
    *out = 0;
    int descriptor = open(path, O_RDONLY | O_CLOEXEC | ((flags & FILE_FLAG_OPEN_REPARSE_POINT) ? O_NOFOLLOW : 0));
    free(path);
    return descriptor;
}
