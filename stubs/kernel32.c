/*
 * STAND-IN for the two kernel32 functions the library calls on Windows; not the product.
 * Runs preload it (LD_PRELOAD), since Mono maps kernel32.dll to its own process, and
 * DynamicCommifPInvoke finds it as libkernel32.so through LD_LIBRARY_PATH.
 */
#include <dlfcn.h>

/* There is no console window here. */
void *GetConsoleWindow(void)
{
    return 0;
}

/* Loads the library at path; null on failure. */
void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}
