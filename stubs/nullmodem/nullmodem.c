/*
 * Stand-in for the modem lines of a null-modem cable on Linux (see README): a preload library
 * (LD_PRELOAD) for a pair of ptys from socat, which have no modem lines and no parity, so that
 * .NET's SerialPort can open a pty as T1 opens its port.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

/* Modem-line requests (DtrEnable, RtsEnable) that a pty refuses with ENOTTY succeed; TIOCMGET reports no lines. */
int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	va_list args;
	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);

	int ret = real_ioctl(fd, request, arg);
	if (ret == -1 && errno == ENOTTY
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return ret;
}

/* A pty has no parity: the kernel drops PARENB, and glibc then fails the call with EINVAL
 * as soon as nothing else changes (the second time a port is opened with odd parity). */
int tcsetattr(int fd, int actions, const struct termios *settings)
{
	static int (*real_tcsetattr)(int, int, const struct termios *);
	if (!real_tcsetattr)
		real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");

	const char *name = ttyname(fd);
	if (name && strncmp(name, "/dev/pts/", 9) == 0) {
		struct termios copy = *settings;
		copy.c_cflag &= ~PARENB;
		return real_tcsetattr(fd, actions, &copy);
	}
	return real_tcsetattr(fd, actions, settings);
}
