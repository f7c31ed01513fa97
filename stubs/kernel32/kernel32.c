/*
 * STAND-IN for Windows' kernel32.dll, for running DiskSpeedTest under Mono on Linux.
 * Not the real kernel32: only the functions the program imports, over POSIX.
 * Handles are fd + 1. A path "\\.\PhysicalDriveN" opens $DISKSPEEDTEST_DEVICES/PhysicalDriveN.img,
 * a stand-in disk; its PhysicalDriveN.ini may list BadSectors= and FlakySectors= (LBAs or ranges a-b,
 * in BytesPerSector units): a read touching a bad sector fails with ERROR_CRC (23) and reads nothing,
 * a flaky sector fails only its first read in the process. Errors set errno to the Windows code.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_FDS 4096
#define MAX_RANGES 64
#define MAX_FLAKY_SEEN 256

typedef struct { long long lo, hi; } range_t;
typedef struct {
    char path[1100];
    long long sector;
    int bad_count, flaky_count;
    range_t bad[MAX_RANGES], flaky[MAX_RANGES];
} device_t;

static device_t *devices[MAX_FDS];
static struct { char path[1100]; long long lba; } flaky_seen[MAX_FLAKY_SEEN];
static int flaky_seen_count;

static int win_error(int e)
{
    switch (e) {
    case ENOENT: case ENOTDIR: return 2;   /* ERROR_FILE_NOT_FOUND */
    case EACCES: case EPERM: case EROFS: case EISDIR: return 5; /* ERROR_ACCESS_DENIED */
    case EEXIST: return 80;                /* ERROR_FILE_EXISTS */
    case EINVAL: return 87;                /* ERROR_INVALID_PARAMETER */
    case ENOSPC: case EFBIG: return 112;   /* ERROR_DISK_FULL */
    default: return 31;                    /* ERROR_GEN_FAILURE */
    }
}

static int fail(int code) { errno = code; return 0; }

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static int parse_ranges(const char *text, range_t *ranges)
{
    int count = 0;
    while (*text && count < MAX_RANGES) {
        char *end;
        long long lo = strtoll(text, &end, 10), hi = lo;
        if (end == text) { text++; continue; }
        if (*end == '-') hi = strtoll(end + 1, &end, 10);
        ranges[count].lo = lo;
        ranges[count++].hi = hi;
        text = end;
    }
    return count;
}

/* Reads the disk's .ini beside its .img; a missing file means a disk with no faults. */
static device_t *load_device(const char *image)
{
    device_t *dev = calloc(1, sizeof *dev);
    char ini[1100], line[4096];
    snprintf(dev->path, sizeof dev->path, "%s", image);
    dev->sector = 512;
    snprintf(ini, sizeof ini, "%.*s.ini", (int)(strlen(image) - 4), image);
    FILE *file = fopen(ini, "r");
    if (!file) return dev;
    while (fgets(line, sizeof line, file)) {
        if (!strncmp(line, "BytesPerSector=", 15)) dev->sector = atoll(line + 15);
        else if (!strncmp(line, "BadSectors=", 11)) dev->bad_count = parse_ranges(line + 11, dev->bad);
        else if (!strncmp(line, "FlakySectors=", 13)) dev->flaky_count = parse_ranges(line + 13, dev->flaky);
    }
    fclose(file);
    if (dev->sector <= 0) dev->sector = 512;
    return dev;
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, void *template_file)
{
    char path[1024], mapped[1100];
    int number, oflags = O_CLOEXEC | ((access & 0x40000000u) ? O_RDWR : O_RDONLY);
    utf16_to_utf8(name, path, sizeof path);
    int device = sscanf(path, "\\\\.\\PhysicalDrive%d", &number) == 1;
    if (device) {
        const char *folder = getenv("DISKSPEEDTEST_DEVICES");
        snprintf(mapped, sizeof mapped, "%s/PhysicalDrive%d.img", folder ? folder : ".", number);
    } else {
        for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
        snprintf(mapped, sizeof mapped, "%s", path);
    }
    switch (creation) {
    case 1: oflags |= O_CREAT | O_EXCL; break;   /* CREATE_NEW */
    case 2: oflags |= O_CREAT | O_TRUNC; break;  /* CREATE_ALWAYS */
    case 3: break;                               /* OPEN_EXISTING */
    case 4: oflags |= O_CREAT; break;            /* OPEN_ALWAYS */
    case 5: oflags |= O_TRUNC; break;            /* TRUNCATE_EXISTING */
    default: errno = 87; return -1;
    }
    if (flags & 0x20000000u) oflags |= O_DIRECT;  /* FILE_FLAG_NO_BUFFERING */
    if (flags & 0x80000000u) oflags |= O_DSYNC;   /* FILE_FLAG_WRITE_THROUGH */
    int fd = open(mapped, oflags, 0666);
    if (fd < 0) { errno = win_error(errno); return -1; }
    if (fd >= MAX_FDS) { close(fd); errno = 4; return -1; } /* ERROR_TOO_MANY_OPEN_FILES */
    devices[fd] = device ? load_device(mapped) : NULL;
    return (intptr_t)fd + 1;
}

static int overlaps(const range_t *r, long long first, long long last)
{
    return r->lo <= last && r->hi >= first;
}

/* Marks the flaky sectors of [first, last] seen; returns 1 when one of them had not failed yet. */
static int flaky_first_read(device_t *dev, long long first, long long last)
{
    int fresh = 0;
    for (int i = 0; i < dev->flaky_count; i++) {
        if (!overlaps(&dev->flaky[i], first, last)) continue;
        long long lo = dev->flaky[i].lo > first ? dev->flaky[i].lo : first;
        long long hi = dev->flaky[i].hi < last ? dev->flaky[i].hi : last;
        for (long long lba = lo; lba <= hi; lba++) {
            int seen = 0;
            for (int k = 0; k < flaky_seen_count && !seen; k++)
                seen = flaky_seen[k].lba == lba && !strcmp(flaky_seen[k].path, dev->path);
            if (seen || flaky_seen_count >= MAX_FLAKY_SEEN) continue;
            snprintf(flaky_seen[flaky_seen_count].path, sizeof flaky_seen[0].path, "%s", dev->path);
            flaky_seen[flaky_seen_count++].lba = lba;
            fresh = 1;
        }
    }
    return fresh;
}

int ReadFile(intptr_t handle, void *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
    int fd = (int)handle - 1;
    *read_count = 0;
    device_t *dev = fd >= 0 && fd < MAX_FDS ? devices[fd] : NULL;
    if (dev && count > 0) {
        long long position = lseek(fd, 0, SEEK_CUR);
        long long first = position / dev->sector, last = (position + count - 1) / dev->sector;
        for (int i = 0; i < dev->bad_count; i++)
            if (overlaps(&dev->bad[i], first, last)) return fail(23); /* ERROR_CRC */
        if (flaky_first_read(dev, first, last)) return fail(23);
    }
    ssize_t done = read(fd, buffer, count);
    if (done < 0) return fail(win_error(errno));
    *read_count = (uint32_t)done;
    return 1;
}

int WriteFile(intptr_t handle, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    *written = 0;
    while (*written < count) {
        ssize_t done = write((int)handle - 1, (const char *)buffer + *written, count - *written);
        if (done < 0) return fail(win_error(errno));
        *written += (uint32_t)done;
    }
    return 1;
}

int SetFilePointerEx(intptr_t handle, long long distance, long long *position, uint32_t method)
{
    off_t result = lseek((int)handle - 1, distance, (int)method); /* FILE_BEGIN/CURRENT/END = SEEK_SET/CUR/END */
    if (result < 0) return fail(win_error(errno));
    if (position) *position = result;
    return 1;
}

int FlushFileBuffers(intptr_t handle)
{
    return fsync((int)handle - 1) == 0 ? 1 : fail(win_error(errno));
}

int CloseHandle(intptr_t handle)
{
    int fd = (int)handle - 1;
    if (fd >= 0 && fd < MAX_FDS) { free(devices[fd]); devices[fd] = NULL; }
    return close(fd) == 0 ? 1 : fail(win_error(errno));
}

void *VirtualAlloc(void *address, size_t size, uint32_t type, uint32_t protect)
{
    void *memory = NULL;
    if (posix_memalign(&memory, 4096, size ? size : 4096) != 0) { errno = 8; return NULL; } /* ERROR_NOT_ENOUGH_MEMORY */
    memset(memory, 0, size);
    return memory;
}

int VirtualFree(void *address, size_t size, uint32_t type)
{
    free(address);
    return 1;
}
