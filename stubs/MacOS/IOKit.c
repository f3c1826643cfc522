/*
 * Stand-in for the macOS IOKit framework (/System/Library/Frameworks/IOKit.framework/IOKit) on Linux:
 * only the system power notification functions that MacOSIOKitInterop (009) imports.
 * This machine's sleep and wake are stood in for by signals to the process:
 *   kill -USR1 <pid>   the system will sleep      (kIOMessageSystemWillSleep, to be allowed by IOAllowPowerChange)
 *   kill -USR2 <pid>   the system has powered on  (kIOMessageSystemHasPoweredOn)
 * The signal handlers are installed by IORegisterForSystemPower and removed by IODeregisterForSystemPower.
 * The message reaches the callback on the thread that runs the run loop the notification port's source
 * was added to, through a pipe that stands for the Mach port (see CoreFoundation.c).
 * Built as libIOKit.so with the framework path as its soname (see build.sh).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef long CFIndex;
typedef unsigned char Boolean;
typedef uint32_t io_object_t, io_connect_t;
typedef int IOReturn;
typedef void (*IOServiceInterestCallback)(void *refCon, io_object_t service, uint32_t messageType, void *messageArgument);

#define kIOReturnSuccess 0
#define kIOReturnBadArgument ((IOReturn)0xe00002c2)
#define kIOMessageSystemWillSleep 0xe0000280u
#define kIOMessageSystemHasPoweredOn 0xe0000300u

/* From the CoreFoundation stand-in. */
typedef struct {
	CFIndex version;
	void *info;
	const void *(*retain)(const void *info);
	void (*release)(const void *info);
	void *(*copyDescription)(const void *info);
	Boolean (*equal)(const void *info1, const void *info2);
	unsigned long (*hash)(const void *info);
	int (*getPort)(void *info);
	void *(*perform)(void *msg, CFIndex size, void *allocator, void *info);
} CFRunLoopSourceContext1;
void *CFRunLoopSourceCreate(void *allocator, CFIndex order, CFRunLoopSourceContext1 *context);
void CFRunLoopSourceInvalidate(void *source);
void CFRelease(const void *cf);

typedef struct IONotificationPort { int pipe[2]; void *source; } *IONotificationPortRef;

#define ROOT_PORT 0x1103
#define NOTIFIER 0x1203

static IONotificationPortRef registeredPort;
static IOServiceInterestCallback registeredCallback;
static void *registeredRefCon;
static volatile sig_atomic_t writeFd = -1;
static struct sigaction previousUsr1, previousUsr2;
static intptr_t lastSleepNotification, pendingSleepNotification;

static void on_signal(int signal)
{
	int saved = errno;
	char message = signal == SIGUSR1 ? 's' : 'w';
	if (writeFd >= 0 && write(writeFd, &message, 1) < 0) {
		/* the port is full: the message is dropped, as a full Mach port would drop it */
	}
	errno = saved;
}

static int port_of(void *info)
{
	return ((IONotificationPortRef)info)->pipe[0];
}

static void *deliver(void *msg, CFIndex size, void *allocator, void *info)
{
	char message;
	while (read(port_of(info), &message, 1) == 1) {
		if (registeredCallback == NULL) {
			continue;
		}
		if (message == 's') {
			pendingSleepNotification = ++lastSleepNotification;
			registeredCallback(registeredRefCon, ROOT_PORT, kIOMessageSystemWillSleep, (void *)pendingSleepNotification);
		} else {
			registeredCallback(registeredRefCon, ROOT_PORT, kIOMessageSystemHasPoweredOn, NULL);
		}
	}
	return NULL;
}

io_connect_t IORegisterForSystemPower(void *refCon, IONotificationPortRef *thePortRef, IOServiceInterestCallback callback, io_object_t *notifier)
{
	IONotificationPortRef port = calloc(1, sizeof(struct IONotificationPort));
	if (registeredPort != NULL || callback == NULL || pipe2(port->pipe, O_CLOEXEC | O_NONBLOCK) != 0) {
		free(port);
		return 0;
	}
	registeredPort = port;
	registeredCallback = callback;
	registeredRefCon = refCon;
	writeFd = port->pipe[1];

	struct sigaction action = { .sa_handler = on_signal, .sa_flags = SA_RESTART };
	sigemptyset(&action.sa_mask);
	sigaction(SIGUSR1, &action, &previousUsr1);
	sigaction(SIGUSR2, &action, &previousUsr2);

	*thePortRef = port;
	*notifier = NOTIFIER;
	return ROOT_PORT;
}

void *IONotificationPortGetRunLoopSource(IONotificationPortRef notify)
{
	if (notify != NULL && notify->source == NULL) {
		CFRunLoopSourceContext1 context = { .version = 1, .info = notify, .getPort = port_of, .perform = deliver };
		notify->source = CFRunLoopSourceCreate(NULL, 0, &context);
	}
	return notify != NULL ? notify->source : NULL;
}

IOReturn IODeregisterForSystemPower(io_object_t *notifier)
{
	if (notifier == NULL || *notifier != NOTIFIER || registeredCallback == NULL) {
		return kIOReturnBadArgument;
	}
	sigaction(SIGUSR1, &previousUsr1, NULL);
	sigaction(SIGUSR2, &previousUsr2, NULL);
	writeFd = -1;
	registeredCallback = NULL;
	*notifier = 0;
	return kIOReturnSuccess;
}

void IONotificationPortDestroy(IONotificationPortRef notify)
{
	if (notify == NULL) {
		return;
	}
	if (notify->source != NULL) {
		CFRunLoopSourceInvalidate(notify->source);
		CFRelease(notify->source);
	}
	if (notify == registeredPort) {
		writeFd = -1;
		registeredPort = NULL;
	}
	close(notify->pipe[0]);
	close(notify->pipe[1]);
	free(notify);
}

IOReturn IOServiceClose(io_connect_t connect)
{
	return connect == ROOT_PORT ? kIOReturnSuccess : kIOReturnBadArgument;
}

/* Acknowledges the pending kIOMessageSystemWillSleep. */
IOReturn IOAllowPowerChange(io_connect_t kernelPort, intptr_t notificationID)
{
	if (kernelPort != ROOT_PORT || notificationID == 0 || notificationID != pendingSleepNotification) {
		return kIOReturnBadArgument;
	}
	pendingSleepNotification = 0;
	return kIOReturnSuccess;
}
