/*
 * 替身：Windows kernel32.dll 的 _lopen 与 CloseHandle，只供 FileOperation.FileIsOpen 在非 Windows 上调用。
 * 构建时由 SerialOperation.csproj 用 gcc 编为 kernel32.dll.so。
 */
#include <fcntl.h>
#include <stdint.h>
#include <sys/file.h>
#include <unistd.h>

/* 以读写方式打开文件；打不开，或另一个打开的句柄锁着它（.NET 的 FileStream 持有共享 flock）时返回 -1 */
int _lopen(const char *path, int mode)
{
    int fd = open(path, O_RDWR);
    (void)mode;
    if (fd < 0)
        return -1;
    if (flock(fd, LOCK_EX | LOCK_NB) != 0)
    {
        close(fd);
        return -1;
    }
    flock(fd, LOCK_UN);
    return fd;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
