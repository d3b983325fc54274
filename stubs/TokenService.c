/*
 * 替身（stand-in）：USB Token 的驱动 TokenService.dll 在本机不存在。此文件编译为名为
 * TokenService.dll 的共享库，导出 Token.cs 中各委托对应的函数。
 * 环境变量 TOKENSERVICE_DIR 指向的文件夹就是插入的 Token（文件夹存在即 Token 已连接）。
 * 对象存为文件：<文件夹>/<应用名>/<data|cert>/<public|private>/<标签>；
 * 私有对象（isPirvate 为 1）的导入、导出须提供与 <文件夹>/pin 文件内容相同的 PIN。
 * 返回值：0 成功，其余见下方的错误码。导出的字符串用 malloc 分配，由调用方（Mono）释放。
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define TOKEN_OK             0u
#define TOKEN_NOT_PRESENT    0x0A000001u /* 没有插入 Token */
#define TOKEN_PIN_INCORRECT  0x0A000002u /* PIN 错误 */
#define TOKEN_NO_OBJECT      0x0A000003u /* 没有该对象 */
#define TOKEN_IO_ERROR       0x0A000004u /* 读写失败 */

static const char *token_dir(void)
{
    struct stat st;
    const char *dir = getenv("TOKENSERVICE_DIR");

    if (dir == NULL || *dir == '\0' || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return NULL;
    return dir;
}

/* 读出整个文件，末尾补 0；失败返回 NULL */
static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *buf;
    long len;

    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    len = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(len + 1);
    if (buf != NULL && fread(buf, 1, len, f) != (size_t)len) {
        free(buf);
        buf = NULL;
    }
    fclose(f);
    if (buf != NULL)
        buf[len] = '\0';
    return buf;
}

static unsigned int check_pin(const char *dir, const char *pin)
{
    char path[4096];
    char *kept;
    size_t len;
    unsigned int status;

    snprintf(path, sizeof path, "%s/pin", dir);
    kept = read_file(path);
    if (kept == NULL)
        return TOKEN_PIN_INCORRECT;
    len = strlen(kept);
    while (len > 0 && (kept[len - 1] == '\n' || kept[len - 1] == '\r'))
        kept[--len] = '\0';
    status = pin != NULL && strcmp(kept, pin) == 0 ? TOKEN_OK : TOKEN_PIN_INCORRECT;
    free(kept);
    return status;
}

/* 找到 Token 并核对 PIN，写出对象的文件路径 */
static unsigned int open_object(const char *kind, const char *app, const char *label,
                                int is_private, const char *pin, char *path, size_t size)
{
    const char *dir = token_dir();

    if (dir == NULL)
        return TOKEN_NOT_PRESENT;
    if (is_private == 1 && check_pin(dir, pin) != TOKEN_OK)
        return TOKEN_PIN_INCORRECT;
    snprintf(path, size, "%s/%s/%s/%s/%s", dir, app, kind, is_private == 1 ? "private" : "public", label);
    return TOKEN_OK;
}

/* 建立文件所在的各级文件夹 */
static int make_folders(char *path)
{
    char *p;

    for (p = path + 1; *p; p++) {
        if (*p == '/') {
            *p = '\0';
            if (mkdir(path, 0700) != 0 && errno != EEXIST)
                return -1;
            *p = '/';
        }
    }
    return 0;
}

static unsigned int import_object(const char *kind, const char *app, const char *label,
                                  const char *data, int is_private, const char *pin)
{
    char path[4096];
    unsigned int status = open_object(kind, app, label, is_private, pin, path, sizeof path);
    FILE *f;
    size_t len = data == NULL ? 0 : strlen(data);

    if (status != TOKEN_OK)
        return status;
    if (make_folders(path) != 0)
        return TOKEN_IO_ERROR;
    f = fopen(path, "wb");
    if (f == NULL)
        return TOKEN_IO_ERROR;
    if (fwrite(data, 1, len, f) != len) {
        fclose(f);
        return TOKEN_IO_ERROR;
    }
    return fclose(f) == 0 ? TOKEN_OK : TOKEN_IO_ERROR;
}

static unsigned int export_object(const char *kind, const char *app, const char *label,
                                  char **data, int is_private, const char *pin)
{
    char path[4096];
    unsigned int status = open_object(kind, app, label, is_private, pin, path, sizeof path);
    char *found;

    if (status != TOKEN_OK)
        return status;
    found = read_file(path);
    if (found == NULL)
        return TOKEN_NO_OBJECT;
    *data = found;
    return TOKEN_OK;
}

unsigned int TokenConn(void)
{
    return token_dir() == NULL ? TOKEN_NOT_PRESENT : TOKEN_OK;
}

unsigned int DataImports(const char *app, const char *label, const char *data, int is_private, const char *pin)
{
    return import_object("data", app, label, data, is_private, pin);
}

unsigned int CertImports(const char *app, const char *label, const char *data, int is_private, const char *pin)
{
    return import_object("cert", app, label, data, is_private, pin);
}

unsigned int DataExports(const char *app, const char *label, char **data, int is_private, const char *pin)
{
    return export_object("data", app, label, data, is_private, pin);
}

unsigned int CertExports(const char *app, const char *label, char **data, int is_private, const char *pin)
{
    return export_object("cert", app, label, data, is_private, pin);
}

int GetSum(int a, int b)
{
    return a + b;
}
