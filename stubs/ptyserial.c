/* Stand-in part of the Arduino DCC sniffer (stubs/dcc-sniffer): an LD_PRELOAD library.
   Mono's SerialPort.Open asks the port for its modem lines (TIOCMGET, TIOCMSET,
   TIOCMBIS, TIOCMBIC), which a pseudo-terminal refuses with ENOTTY. Only where the
   real ioctl fails so, it answers as a serial port with DTR, RTS, CTS and DSR set. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int inFd, unsigned long inRequest, ...)
{
    static int (*realIoctl)(int, unsigned long, void *);
    va_list tmpArgs;
    void *tmpArg;
    int tmpResult;

    va_start(tmpArgs, inRequest);
    tmpArg = va_arg(tmpArgs, void *);
    va_end(tmpArgs);

    if (realIoctl == NULL)
    {
        realIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    tmpResult = realIoctl(inFd, inRequest, tmpArg);
    if (tmpResult == -1 && errno == ENOTTY)
    {
        if (inRequest == TIOCMGET)
        {
            *(int *)tmpArg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR;
            return 0;
        }
        if (inRequest == TIOCMSET || inRequest == TIOCMBIS || inRequest == TIOCMBIC)
        {
            return 0;
        }
    }
    return tmpResult;
}
