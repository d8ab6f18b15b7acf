/*
 * Stand-in: LD_PRELOAD shim that lets a pseudo-terminal (socat pty) stand in for a USB-serial
 * adapter under Mono. A pty has no modem lines, so the kernel refuses TIOCMGET/TIOCMSET with
 * ENOTTY and Mono's SerialPort.Open fails ("Inappropriate ioctl for device"). For a terminal
 * that refuses them, the modem-line requests here succeed and act on one word of lines kept in
 * this process; every other ioctl goes to the C library unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -o bin/libptyserial.so ptyserial.c -ldl
 * Use:   LD_PRELOAD=$PWD/bin/libptyserial.so mono program.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY || !isatty(fd))
        return result;

    int *lines = argument;
    switch (request)
    {
    case TIOCMGET:
        *lines = modem_lines;
        return 0;
    case TIOCMSET:
        modem_lines = *lines;
        return 0;
    case TIOCMBIS:
        modem_lines |= *lines;
        return 0;
    case TIOCMBIC:
        modem_lines &= ~*lines;
        return 0;
    default:
        errno = ENOTTY;
        return -1;
    }
}
