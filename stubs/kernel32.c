/*
 * 替身（stand-in）：Windows 的 kernel32 在本机（Linux、Mono）不存在。此文件只实现 DllInvoke
 * 调用的 LoadLibrary、GetProcAddress、FreeLibrary，建立在 dlopen、dlsym、dlclose 之上。
 * 编译为 libkernel32.so，放在 Security.dll 旁边：Mono 把 DllImport("kernel32") 解析为它。
 * 路径中的反斜杠换成斜杠。
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *path)
{
    char *unix_path = strdup(path);
    char *p;
    void *lib;

    if (unix_path == NULL)
        return NULL;
    for (p = unix_path; *p; p++)
        if (*p == '\\')
            *p = '/';
    lib = dlopen(unix_path, RTLD_NOW | RTLD_LOCAL);
    free(unix_path);
    return lib;
}

void *GetProcAddress(void *lib, const char *name)
{
    return lib == NULL ? NULL : dlsym(lib, name);
}

int FreeLibrary(void *lib)
{
    return lib != NULL && dlclose(lib) == 0;
}
