/*
 * 替身（stand-in）：USB 接收器 zpen.dll 的 Linux 替身，用 gcc 编成 exe 旁边的 libzpen.so
 * （Mono 把 DllImport("zpen.dll") 映射到它），只有 FormQualaRix 调用的导出函数。
 *   ZPEN_IN    GetHIDData 从这个文件依次读出 64 字节的报告：从第一次读时的文件末尾开始，
 *              之后追加到文件里的报告就是接收器收到的
 *   ZPEN_OUT   Send2HIDData 把程序发出的每个 64 字节报告追加到这个文件
 *   ZPEN_TABLE SetClientArray 收到的 240 字节手写板表写到这个文件
 * 编译：gcc -shared -fPIC -o libzpen.so zpen.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define REPORT_SIZE 64
#define TABLE_SIZE 240

static long in_offset = -1;
static unsigned char client_array[TABLE_SIZE];

int OpenDevices(void) { return 1; }

int InitDevices(void) { return 1; }

int CloseDevices(void) { return 1; }

int SetClientArray(const unsigned char *table)
{
    const char *path = getenv("ZPEN_TABLE");
    memset(client_array, 0, TABLE_SIZE);
    if (table != NULL) memcpy(client_array, table, TABLE_SIZE);
    if (path != NULL)
    {
        FILE *f = fopen(path, "wb");
        if (f == NULL) return 0;
        fwrite(client_array, 1, TABLE_SIZE, f);
        fclose(f);
    }
    return 1;
}

/* 读到下一个 64 字节报告返回 1，否则 0 */
int GetHIDData(unsigned char *buffer)
{
    const char *path = getenv("ZPEN_IN");
    FILE *f;
    size_t n;
    if (path == NULL || (f = fopen(path, "rb")) == NULL) return 0;
    if (in_offset < 0 && fseek(f, 0, SEEK_END) == 0) in_offset = ftell(f);
    n = (fseek(f, in_offset, SEEK_SET) == 0) ? fread(buffer, 1, REPORT_SIZE, f) : 0;
    fclose(f);
    if (n != REPORT_SIZE) return 0;
    in_offset += REPORT_SIZE;
    return 1;
}

int Send2HIDData(const unsigned char *buffer)
{
    const char *path = getenv("ZPEN_OUT");
    FILE *f;
    if (path == NULL || (f = fopen(path, "ab")) == NULL) return 0;
    fwrite(buffer, 1, REPORT_SIZE, f);
    fclose(f);
    return 1;
}
