/*
 * Stand-in for the Windows API under Mono on Linux (Mono provides no kernel32, user32, uxtheme or
 * dwmapi). One small library holds just the functions the program DllImports; the program's
 * config file maps those DLL names onto it with <dllmap>. Built by 002_Diagnostics/Diagnostics.csproj
 * (target BuildNativeStubs) with gcc into the output folder as libwinapi.so.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

/* ---- kernel32 ---- */

/* A bare file name is looked up in the working directory first (the Windows folder is the empty
   path under Mono), then along the loader's usual search path. */
void *LoadLibraryA(const char *name)
{
    if (name == NULL) return NULL;
    if (strchr(name, '/') == NULL) {
        char local[4096];
        snprintf(local, sizeof local, "./%s", name);
        void *h = dlopen(local, RTLD_NOW | RTLD_LOCAL);
        if (h != NULL) return h;
    }
    return dlopen(name, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return module != NULL && name != NULL ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

/* ---- user32, uxtheme, dwmapi: added here with the main window's embedding ---- */
