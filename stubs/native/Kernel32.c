/* Stand-in for the three Kernel32.dll functions that EcOnPc calls; Mono has no Kernel32.dll.
   The program's App.config maps Kernel32.dll to this library (libKernel32.so). */
#include <fcntl.h>
#include <stdint.h>
#include <time.h>
#include <unistd.h>

/* Milliseconds from a monotonic clock; wraps like the original after about 49.7 days. */
unsigned int GetTickCount(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (unsigned int)((unsigned long long)ts.tv_sec * 1000u + (unsigned long long)ts.tv_nsec / 1000000u);
}

/* Nonzero while the handle (a file descriptor here) is open; the DCB is left as it is. */
unsigned int GetCommState(intptr_t handle, void *dcb)
{
	(void)dcb;
	return fcntl((int)handle, F_GETFD) != -1;
}

unsigned int CloseHandle(intptr_t handle)
{
	return close((int)handle) == 0;
}
