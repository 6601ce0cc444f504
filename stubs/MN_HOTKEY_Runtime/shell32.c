/* Stand-in for Windows' shell32.dll, built as libshell32.so beside the launcher,
   where Mono looks for it. Only SHGetKnownFolderPath, and only for Downloads:
   the folder in XDG_DOWNLOAD_DIR, else a failure so the launcher's own fallback applies. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* FOLDERID_Downloads, 374DE290-123F-4565-9164-39C4925E467B, as laid out in memory */
static const unsigned char downloads_id[16] = {
    0x90, 0xE2, 0x4D, 0x37, 0x3F, 0x12, 0x65, 0x45,
    0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B
};

int SHGetKnownFolderPath(const unsigned char *id, unsigned flags, void *token,
                         uint16_t **path)
{
    const char *folder = getenv("XDG_DOWNLOAD_DIR");
    size_t i = 0, n = 0;
    *path = NULL;
    if (memcmp(id, downloads_id, 16) != 0 || folder == NULL)
        return (int)0x80070002; /* HRESULT for "file not found" */
    /* UTF-8 to UTF-16: never more units than bytes */
    *path = malloc((strlen(folder) + 1) * sizeof(uint16_t));
    if (*path == NULL)
        return (int)0x8007000E; /* E_OUTOFMEMORY */
    while (folder[i]) {
        unsigned char lead = folder[i++];
        int extra = lead >= 0xF0 ? 3 : lead >= 0xE0 ? 2 : lead >= 0xC0 ? 1 : 0;
        uint32_t code = extra ? lead & (0x3F >> extra) : lead;
        while (extra-- > 0 && (folder[i] & 0xC0) == 0x80)
            code = (code << 6) | (folder[i++] & 0x3F);
        if (code >= 0x10000) {
            code -= 0x10000;
            (*path)[n++] = (uint16_t)(0xD800 | (code >> 10));
            code = 0xDC00 | (code & 0x3FF);
        }
        (*path)[n++] = (uint16_t)code;
    }
    (*path)[n] = 0;
    return 0;
}
