/* Stand-in for the Windows kernel32 drive calls that NativeDrive makes (CreateFileW, DeviceIoControl,
 * CloseHandle), for Mono on Linux, which routes DllImport("kernel32.dll") to the process's own symbols.
 * Loaded with LD_PRELOAD (see stubs/run). \\.\PhysicalDriveN opens when the machine file named by
 * ALVARIO_MACHINE_FILE lists drive N under "hotplug" as "N": [MediaRemovable, MediaHotplug, DeviceHotplug];
 * IOCTL_STORAGE_GET_HOTPLUG_INFO then answers those three flags. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define IOCTL_STORAGE_GET_HOTPLUG_INFO 0x002D0C14u

struct drive { unsigned char flags[3]; };

static char *read_machine(void)
{
    const char *path = getenv("ALVARIO_MACHINE_FILE");
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (!file) return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    char *text = malloc(size + 1);
    size_t got = fread(text, 1, size, file);
    text[got] = 0;
    fclose(file);
    return text;
}

/* Finds "number": [a, b, c] inside the "hotplug" object; returns 1 with the flags set when listed. */
static int drive_flags(int number, unsigned char flags[3])
{
    char *text = read_machine(), key[16];
    int found = 0;
    char *start = text ? strstr(text, "\"hotplug\"") : NULL;
    char *end = start ? strchr(start, '}') : NULL;
    snprintf(key, sizeof key, "\"%d\"", number);
    char *entry = start ? strstr(start, key) : NULL;
    if (entry && entry < end) {
        int a, b, c;
        char *list = strchr(entry, '[');
        if (list && sscanf(list, "[ %d , %d , %d ]", &a, &b, &c) == 3) {
            flags[0] = (unsigned char)a; flags[1] = (unsigned char)b; flags[2] = (unsigned char)c;
            found = 1;
        }
    }
    free(text);
    return found;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t attributes, void *template_file)
{
    static const char prefix[] = "\\\\.\\PhysicalDrive";
    char path[64];
    size_t i = 0;
    for (; name[i] && i < sizeof path - 1; i++) path[i] = name[i] < 128 ? (char)name[i] : '?';
    path[i] = 0;
    char *digits = path + strlen(prefix), *rest;
    if (strncmp(path, prefix, strlen(prefix)) != 0 || *digits < '0' || *digits > '9') return INVALID_HANDLE;
    long number = strtol(digits, &rest, 10);
    struct drive drive;
    if (*rest || !drive_flags((int)number, drive.flags)) return INVALID_HANDLE;
    struct drive *handle = malloc(sizeof drive);
    *handle = drive;
    return handle;
}

int DeviceIoControl(void *device, uint32_t code, void *input, uint32_t input_size, void *output,
                    uint32_t output_size, uint32_t *returned, void *overlapped)
{
    struct drive *drive = device;
    unsigned char *info = output;
    if (!drive || drive == INVALID_HANDLE || code != IOCTL_STORAGE_GET_HOTPLUG_INFO || output_size < 8) return 0;
    memset(info, 0, 8);
    info[0] = 8; /* STORAGE_HOTPLUG_INFO.Size, little-endian */
    memcpy(info + 4, drive->flags, 3);
    if (returned) *returned = 8;
    return 1;
}

int CloseHandle(void *handle)
{
    if (!handle || handle == INVALID_HANDLE) return 0;
    free(handle);
    return 1;
}
