/*
 * Stand-in for the Win32 loader in kernel32.dll (LoadLibrary, GetProcAddress, FreeLibrary) under Mono:
 * hands on to dlopen, dlsym and dlclose. LegacyController.dll.config maps kernel32.dll to this library.
 */
#include <dlfcn.h>
#include <string.h>

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW);
}

/* a stdcall name such as _TC_Identify@20 is exported here as TC_Identify */
void *GetProcAddress(void *module, const char *name)
{
    char plain[256];
    const char *at = strrchr(name, '@');

    if (name[0] == '_' && at != NULL && (size_t)(at - name) <= sizeof plain)
    {
        size_t length = (size_t)(at - name) - 1;
        memcpy(plain, name + 1, length);
        plain[length] = '\0';
        name = plain;
    }
    return dlsym(module, name);
}

/* non-zero on success, as Win32's BOOL */
int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
