/*
 * Stand-in for the FTDI D2XX driver (stubs/ftd2xx), built as libFTD2XX.so, which Mono loads
 * for DllImport "FTD2XX.dll". Device 0 is the serial line named in the environment variable
 * FTD2XX_PORT (a pty from socat), so Connection's USB path runs unchanged.
 */
#include <fcntl.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

enum { FT_OK = 0, FT_DEVICE_NOT_FOUND = 2, FT_IO_ERROR = 4, FT_INVALID_BAUD_RATE = 7 };

int FT_Open(unsigned int device, unsigned int *handle)
{
    const char *port = getenv("FTD2XX_PORT");
    if (device != 0 || port == NULL)
        return FT_DEVICE_NOT_FOUND;
    int fd = open(port, O_RDWR | O_NOCTTY);
    if (fd < 0)
        return FT_DEVICE_NOT_FOUND;
    struct termios t;
    if (tcgetattr(fd, &t) == 0) {
        cfmakeraw(&t);
        tcsetattr(fd, TCSANOW, &t);
    }
    *handle = (unsigned int)fd;
    return FT_OK;
}

int FT_Close(unsigned int handle)
{
    return close((int)handle) == 0 ? FT_OK : FT_IO_ERROR;
}

int FT_SetBaudRate(unsigned int handle, unsigned int baud)
{
    static const unsigned int rates[] = { 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400 };
    static const speed_t speeds[] = { B2400, B4800, B9600, B19200, B38400, B57600, B115200, B230400 };
    struct termios t;
    if (tcgetattr((int)handle, &t) != 0)
        return FT_IO_ERROR;
    for (unsigned int i = 0; i < sizeof(rates) / sizeof(rates[0]); i++)
        if (rates[i] == baud) {
            cfsetspeed(&t, speeds[i]);
            return tcsetattr((int)handle, TCSANOW, &t) == 0 ? FT_OK : FT_IO_ERROR;
        }
    return FT_INVALID_BAUD_RATE;
}

int FT_SetDataCharacteristics(unsigned int handle, unsigned char bits, unsigned char stop, unsigned char parity)
{
    struct termios t;
    if (tcgetattr((int)handle, &t) != 0)
        return FT_IO_ERROR;
    t.c_cflag &= ~(CSIZE | CSTOPB | PARENB | PARODD);
    t.c_cflag |= (bits == 7 ? CS7 : bits == 6 ? CS6 : bits == 5 ? CS5 : CS8);
    if (stop == 2)
        t.c_cflag |= CSTOPB;
    if (parity == 1 || parity == 2)
        t.c_cflag |= PARENB | (parity == 1 ? PARODD : 0);
    return tcsetattr((int)handle, TCSANOW, &t) == 0 ? FT_OK : FT_IO_ERROR;
}

int FT_GetStatus(unsigned int handle, unsigned int *rx, unsigned int *tx, unsigned int *event)
{
    int n = 0;
    if (ioctl((int)handle, FIONREAD, &n) != 0)
        return FT_IO_ERROR;
    *rx = (unsigned int)n;
    *tx = 0;
    *event = 0;
    return FT_OK;
}

int FT_Read(unsigned int handle, unsigned char *buff, unsigned int count, unsigned int *got)
{
    *got = 0;
    while (*got < count) {
        ssize_t r = read((int)handle, buff + *got, count - *got);
        if (r <= 0)
            return FT_IO_ERROR;
        *got += (unsigned int)r;
    }
    return FT_OK;
}

int FT_Write(unsigned int handle, unsigned char *buff, unsigned int count, unsigned int *written)
{
    ssize_t r = write((int)handle, buff, count);
    if (r < 0)
        return FT_IO_ERROR;
    *written = (unsigned int)r;
    return FT_OK;
}
