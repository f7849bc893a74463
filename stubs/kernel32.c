/*
 * Stand-in for kernel32.dll under Mono (mapped by CANAdapters.dll.config): LoadLibrary and
 * friends over dlopen/dlsym/dlclose. A bare library name is looked up in this shim's own
 * folder, where the stand-in drivers lie. The Windows folder is <that folder>/windows and the
 * system folder <that folder>/system32: there lie the stand-in RP1210 INI files and DLL.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdio.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

static void own_folder(char *path, size_t size)
{
    Dl_info info;
    char copy[4096];
    dladdr((void *)own_folder, &info);
    snprintf(copy, sizeof copy, "%s", info.dli_fname);
    snprintf(path, size, "%s", dirname(copy));
}

EXPORT void *LoadLibrary(const char *name)
{
    char path[4096];
    if (strchr(name, '/') != NULL)
        return dlopen(name, RTLD_NOW | RTLD_LOCAL);
    own_folder(path, sizeof path);
    strncat(path, "/", sizeof path - strlen(path) - 1);
    strncat(path, name, sizeof path - strlen(path) - 1);
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

EXPORT void *LoadLibraryEx(const char *name, int file, unsigned flags)
{
    (void)file;
    (void)flags;
    return LoadLibrary(name);
}

EXPORT void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

EXPORT int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

/* Returns the length copied, or the size needed (with the terminating zero) when it doesn't fit. */
static unsigned folder(const char *sub, char *buffer, unsigned size)
{
    char path[4096];
    own_folder(path, sizeof path);
    strncat(path, sub, sizeof path - strlen(path) - 1);
    unsigned length = (unsigned)strlen(path);
    if (buffer == NULL || size <= length)
        return length + 1;
    memcpy(buffer, path, length + 1);
    return length;
}

EXPORT unsigned GetSystemWindowsDirectory(char *buffer, unsigned size)
{
    return folder("/windows", buffer, size);
}

EXPORT unsigned GetSystemDirectory(char *buffer, unsigned size)
{
    return folder("/system32", buffer, size);
}
