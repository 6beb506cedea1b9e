/* Stand-in for the Windows clipboard (user32/kernel32): CF_DIB data is written as a .bmp to the file named by POTENTIAL_CLIPBOARD_FILE. */
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CF_DIB 8u
#define GMEM_ZEROINIT 0x40u

/* A global memory handle points at this header; the block's bytes follow it. */
typedef union { size_t size; max_align_t align; } block;

static int open_now;
static void *held; /* the data the clipboard owns, freed when it is emptied or replaced */

void *GlobalAlloc(unsigned int flags, size_t bytes)
{
    block *handle = malloc(sizeof(block) + bytes);
    if (!handle) return NULL;
    handle->size = bytes;
    if (flags & GMEM_ZEROINIT) memset(handle + 1, 0, bytes);
    return handle;
}

void *GlobalLock(void *handle) { return handle ? (block *)handle + 1 : NULL; }

/* FALSE: the block is no longer locked. */
int GlobalUnlock(void *handle) { (void)handle; return 0; }

void *GlobalFree(void *handle) { free(handle); return NULL; }

int OpenClipboard(void *owner)
{
    (void)owner;
    if (open_now) return 0;
    open_now = 1;
    return 1;
}

int EmptyClipboard(void)
{
    if (!open_now) return 0;
    free(held);
    held = NULL;
    return 1;
}

int CloseClipboard(void)
{
    if (!open_now) return 0;
    open_now = 0;
    return 1;
}

static void put32(unsigned char *at, unsigned long value)
{
    for (int i = 0; i < 4; i++) at[i] = (unsigned char)(value >> (8 * i));
}

void *SetClipboardData(unsigned int format, void *handle)
{
    const char *path = getenv("POTENTIAL_CLIPBOARD_FILE");
    if (!open_now || !handle || format != CF_DIB || !path || !*path) return NULL;
    size_t size = ((block *)handle)->size;
    if (size < 40) return NULL;
    unsigned char header[14] = { 'B', 'M' };
    put32(header + 2, (unsigned long)(14 + size));
    put32(header + 10, 14 + 40);
    FILE *file = fopen(path, "wb");
    if (!file) return NULL;
    int written = fwrite(header, 1, sizeof header, file) == sizeof header
        && fwrite((block *)handle + 1, 1, size, file) == size;
    if (fclose(file) != 0 || !written) { remove(path); return NULL; }
    if (held != handle) free(held);
    held = handle;
    return handle;
}
