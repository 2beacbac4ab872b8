/*
 * Stand-in, loaded with LD_PRELOAD under Mono on Linux, for two things that only Windows and a
 * real serial driver give the service: kernel32's GetModuleFileName (Log and LogComm call it for
 * the log header) and the modem-line ioctls that a pseudo terminal from socat answers with ENOTTY
 * (ComSerial opens the printer port with Rts and Dtr on). On ENOTTY the lines are kept here.
 * Build: gcc -shared -fPIC -o stubs/libmonopreload.so stubs/mono_preload.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

unsigned int GetModuleFileName(void *module, char *buffer, int size)
{
    ssize_t length = readlink("/proc/self/exe", buffer, size - 1);
    if (length < 0)
        return 0;
    buffer[length] = 0;
    return (unsigned int)length;
}

static int modemLines = 0;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, void *) = NULL;
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);
    if (realIoctl == NULL)
        realIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = realIoctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY)
        return result;

    switch (request)
    {
    case TIOCMGET: *(int *)argument = modemLines; return 0;
    case TIOCMBIS: modemLines |= *(int *)argument; return 0;
    case TIOCMBIC: modemLines &= ~*(int *)argument; return 0;
    case TIOCMSET: modemLines = *(int *)argument; return 0;
    }
    return result;
}
