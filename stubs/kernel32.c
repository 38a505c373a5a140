/* Stand-in for Windows' kernel32 LoadLibrary, which the storage library's static constructor calls:
   built as libkernel32.so beside the assemblies, it loads the library with dlopen, globally so that
   later imports by the same name find it. */
#include <dlfcn.h>

void *LoadLibrary(const char *path)
{
  return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}
