/* Stand-in for the three kernel32 functions that QualeLix's UnmanagedLibrary imports, over
   dlopen, dlsym and dlclose. Built as libkernel32.so next to the assemblies that need it.
   Windows paths may use backslashes: they are turned into slashes before the library is opened. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *fileName)
{
    char *path = strdup(fileName);
    for (char *c = path; *c; c++)
    {
        if (*c == '\\')
            *c = '/';
    }
    void *handle = dlopen(path, RTLD_NOW);
    free(path);
    return handle;
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
