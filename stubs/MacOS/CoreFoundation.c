/*
 * Stand-in for the macOS CoreFoundation framework
 * (/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation) on Linux: only the functions that
 * MacOSCoreFoundationInterop (017) imports, and the run loop sources the IOKit stand-in (IOKit.c) uses.
 * - Run loops: one per thread; a run returns at once when no source is added, else it waits for its
 *   sources until stopped or timed out. All modes are one mode. A version 1 source's port is a file
 *   descriptor here (a Mach port on macOS): the source is performed when the descriptor is readable.
 * - The main bundle is the folder of the running program; its Info dictionary holds the <string> values
 *   of the Info.plist in that folder (none when there is no Info.plist).
 * - Strings hold UTF-8; the ASCII and UTF-8 encodings are known.
 * Built as libCoreFoundation.so with the framework path as its soname (see build.sh).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef long CFIndex;
typedef unsigned char Boolean;
typedef uint32_t CFStringEncoding;

#define kCFStringEncodingASCII 0x0600
#define kCFStringEncodingUTF8 0x08000100
enum { kCFRunLoopRunFinished = 1, kCFRunLoopRunStopped = 2, kCFRunLoopRunTimedOut = 3, kCFRunLoopRunHandledSource = 4 };

/* Every object that CFRelease takes begins with this. */
typedef struct { atomic_int refs; char *text; } CFRuntimeBase;
typedef struct { CFRuntimeBase base; } CFString, *CFStringRef;
typedef struct { CFRuntimeBase base; } CFURL, *CFURLRef;

/* The version 1 context of a run loop source; getPort answers a file descriptor. */
typedef struct {
	CFIndex version;
	void *info;
	const void *(*retain)(const void *info);
	void (*release)(const void *info);
	CFStringRef (*copyDescription)(const void *info);
	Boolean (*equal)(const void *info1, const void *info2);
	unsigned long (*hash)(const void *info);
	int (*getPort)(void *info);
	void *(*perform)(void *msg, CFIndex size, void *allocator, void *info);
} CFRunLoopSourceContext1;

#define MAX_SOURCES 16
typedef struct CFRunLoopSource { CFRuntimeBase base; CFRunLoopSourceContext1 context; atomic_int valid; } *CFRunLoopSourceRef;
typedef struct CFRunLoop {
	pthread_mutex_t lock;
	int wake[2];
	atomic_int stopped;
	CFRunLoopSourceRef sources[MAX_SOURCES];
	int sourceCount;
} *CFRunLoopRef;

typedef struct { int count; char **keys; CFStringRef *values; char *path; } CFBundle, *CFBundleRef;

void CFRelease(const void *cf)
{
	CFRuntimeBase *base = (CFRuntimeBase *)cf;
	if (base != NULL && atomic_fetch_sub(&base->refs, 1) == 1) {
		free(base->text);
		free(base);
	}
}

static CFStringRef string_from_utf8(const char *utf8, size_t length)
{
	CFStringRef string = calloc(1, sizeof(CFString));
	atomic_init(&string->base.refs, 1);
	string->base.text = strndup(utf8, length);
	return string;
}

CFStringRef CFStringCreateWithCString(void *allocator, const char *cStr, CFStringEncoding encoding)
{
	if (cStr == NULL || (encoding != kCFStringEncodingASCII && encoding != kCFStringEncodingUTF8)) {
		return NULL;
	}
	for (const unsigned char *c = (const unsigned char *)cStr; encoding == kCFStringEncodingASCII && *c; c++) {
		if (*c > 0x7f) {
			return NULL;
		}
	}
	return string_from_utf8(cStr, strlen(cStr));
}

/* The length in UTF-16 code units, as CoreFoundation counts it. */
CFIndex CFStringGetLength(CFStringRef theString)
{
	CFIndex length = 0;
	for (const unsigned char *c = (const unsigned char *)theString->base.text; *c; c++) {
		if ((*c & 0xc0) != 0x80) {
			length += (*c >= 0xf0) ? 2 : 1;
		}
	}
	return length;
}

CFIndex CFStringGetMaximumSizeForEncoding(CFIndex length, CFStringEncoding encoding)
{
	return encoding == kCFStringEncodingUTF8 ? length * 3 : length;
}

Boolean CFStringGetCString(CFStringRef theString, char *buffer, CFIndex bufferSize, CFStringEncoding encoding)
{
	size_t length = strlen(theString->base.text);
	if ((encoding != kCFStringEncodingASCII && encoding != kCFStringEncodingUTF8) || (CFIndex)length >= bufferSize) {
		return 0;
	}
	for (size_t i = 0; encoding == kCFStringEncodingASCII && i < length; i++) {
		if ((unsigned char)theString->base.text[i] > 0x7f) {
			return 0;
		}
	}
	memcpy(buffer, theString->base.text, length + 1);
	return 1;
}

/* Bundles */

static char *xml_unescape(const char *text, size_t length)
{
	static const char *entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
	char *out = malloc(length + 1), *o = out;
	for (size_t i = 0; i < length;) {
		size_t e = 0;
		while (e < 5 && strncmp(text + i, entities[e][0], strlen(entities[e][0])) != 0) {
			e++;
		}
		if (e < 5 && i + strlen(entities[e][0]) <= length) {
			*o++ = entities[e][1][0];
			i += strlen(entities[e][0]);
		} else {
			*o++ = text[i++];
		}
	}
	*o = '\0';
	return out;
}

/* Reads each <key>...</key> followed by a <string>...</string> of an XML property list. */
static void read_info_plist(CFBundleRef bundle, const char *file)
{
	FILE *plist = fopen(file, "r");
	if (plist == NULL) {
		return;
	}
	char *xml = NULL;
	size_t size = 0;
	FILE *memory = open_memstream(&xml, &size);
	char chunk[4096];
	size_t read;
	while ((read = fread(chunk, 1, sizeof chunk, plist)) > 0) {
		fwrite(chunk, 1, read, memory);
	}
	fclose(memory);
	fclose(plist);

	for (char *key = strstr(xml, "<key>"); key != NULL; key = strstr(key, "<key>")) {
		key += strlen("<key>");
		char *keyEnd = strstr(key, "</key>");
		if (keyEnd == NULL) {
			break;
		}
		char *value = keyEnd + strlen("</key>");
		value += strspn(value, " \t\r\n");
		char *valueEnd = strstr(value, "</string>");
		if (strncmp(value, "<string>", strlen("<string>")) == 0 && valueEnd != NULL) {
			value += strlen("<string>");
			char *unescaped = xml_unescape(value, valueEnd - value);
			bundle->keys = realloc(bundle->keys, (bundle->count + 1) * sizeof(char *));
			bundle->values = realloc(bundle->values, (bundle->count + 1) * sizeof(CFStringRef));
			bundle->keys[bundle->count] = xml_unescape(key, keyEnd - key);
			bundle->values[bundle->count++] = string_from_utf8(unescaped, strlen(unescaped));
			free(unescaped);
		}
		key = keyEnd;
	}
	free(xml);
}

static CFBundle mainBundle;

static void load_main_bundle(void)
{
	char program[PATH_MAX], file[PATH_MAX + 16];
	ssize_t length = readlink("/proc/self/exe", program, sizeof program - 1);
	if (length <= 0) {
		return;
	}
	program[length] = '\0';
	*strrchr(program, '/') = '\0';
	mainBundle.path = strdup(program);
	snprintf(file, sizeof file, "%s/Info.plist", program);
	read_info_plist(&mainBundle, file);
}

CFBundleRef CFBundleGetMainBundle(void)
{
	static pthread_once_t once = PTHREAD_ONCE_INIT;
	pthread_once(&once, load_main_bundle);
	return mainBundle.path != NULL ? &mainBundle : NULL;
}

const void *CFBundleGetValueForInfoDictionaryKey(CFBundleRef bundle, CFStringRef key)
{
	for (int i = 0; bundle != NULL && key != NULL && i < bundle->count; i++) {
		if (strcmp(bundle->keys[i], key->base.text) == 0) {
			return bundle->values[i];
		}
	}
	return NULL;
}

CFURLRef CFBundleCopyBundleURL(CFBundleRef bundle)
{
	if (bundle == NULL) {
		return NULL;
	}
	CFURLRef url = calloc(1, sizeof(CFURL));
	atomic_init(&url->base.refs, 1);
	url->base.text = strdup(bundle->path);
	return url;
}

Boolean CFURLGetFileSystemRepresentation(CFURLRef url, Boolean resolveAgainstBase, char *buffer, CFIndex maxBufLen)
{
	if (url == NULL || (CFIndex)strlen(url->base.text) >= maxBufLen) {
		return 0;
	}
	strcpy(buffer, url->base.text);
	return 1;
}

/* Run loops */

CFRunLoopRef CFRunLoopGetCurrent(void)
{
	static __thread CFRunLoopRef current;
	if (current == NULL) {
		current = calloc(1, sizeof(struct CFRunLoop));
		pthread_mutex_init(&current->lock, NULL);
		if (pipe2(current->wake, O_CLOEXEC | O_NONBLOCK) != 0) {
			perror("CFRunLoopGetCurrent");
			abort();
		}
	}
	return current;
}

/* May be called from a signal handler. */
void CFRunLoopWakeUp(CFRunLoopRef rl)
{
	int saved = errno;
	if (write(rl->wake[1], "w", 1) < 0) {
		/* the pipe is full: the run loop is woken anyway */
	}
	errno = saved;
}

void CFRunLoopStop(CFRunLoopRef rl)
{
	atomic_store(&rl->stopped, 1);
	CFRunLoopWakeUp(rl);
}

CFRunLoopSourceRef CFRunLoopSourceCreate(void *allocator, CFIndex order, CFRunLoopSourceContext1 *context)
{
	if (context == NULL || context->version != 1) {
		return NULL;
	}
	CFRunLoopSourceRef source = calloc(1, sizeof(struct CFRunLoopSource));
	atomic_init(&source->base.refs, 1);
	source->context = *context;
	atomic_store(&source->valid, 1);
	return source;
}

/* The source stops being performed; run loops drop it on their next turn. */
void CFRunLoopSourceInvalidate(CFRunLoopSourceRef source)
{
	atomic_store(&source->valid, 0);
}

void CFRunLoopAddSource(CFRunLoopRef rl, CFRunLoopSourceRef source, CFStringRef mode)
{
	pthread_mutex_lock(&rl->lock);
	int known = 0;
	for (int i = 0; i < rl->sourceCount; i++) {
		known |= rl->sources[i] == source;
	}
	if (!known && rl->sourceCount < MAX_SOURCES && atomic_load(&source->valid)) {
		atomic_fetch_add(&source->base.refs, 1);
		rl->sources[rl->sourceCount++] = source;
	}
	pthread_mutex_unlock(&rl->lock);
	CFRunLoopWakeUp(rl);
}

int CFRunLoopRunInMode(CFStringRef mode, double seconds, Boolean returnAfterSourceHandled)
{
	CFRunLoopRef rl = CFRunLoopGetCurrent();
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	double deadline = now.tv_sec + now.tv_nsec / 1e9 + seconds;

	for (;;) {
		struct pollfd fds[MAX_SOURCES + 1] = { { .fd = rl->wake[0], .events = POLLIN } };
		CFRunLoopSourceRef polled[MAX_SOURCES];
		int count = 0;

		pthread_mutex_lock(&rl->lock);
		for (int i = 0; i < rl->sourceCount; i++) {
			if (!atomic_load(&rl->sources[i]->valid)) {
				CFRelease(rl->sources[i]);
				rl->sources[i--] = rl->sources[--rl->sourceCount];
				continue;
			}
			polled[count] = rl->sources[i];
			fds[count + 1].fd = polled[count]->context.getPort(polled[count]->context.info);
			fds[count + 1].events = POLLIN;
			count++;
		}
		pthread_mutex_unlock(&rl->lock);

		if (atomic_exchange(&rl->stopped, 0)) {
			return kCFRunLoopRunStopped;
		}
		if (count == 0) {
			return kCFRunLoopRunFinished;
		}

		clock_gettime(CLOCK_MONOTONIC, &now);
		double left = deadline - (now.tv_sec + now.tv_nsec / 1e9);
		if (left <= 0) {
			return kCFRunLoopRunTimedOut;
		}
		int ready = poll(fds, count + 1, left > INT_MAX / 1000 ? INT_MAX : (int)(left * 1000));
		if (ready < 0 && errno != EINTR) {
			perror("CFRunLoopRunInMode");
			return kCFRunLoopRunFinished;
		}

		char drain[64];
		while (read(rl->wake[0], drain, sizeof drain) > 0) {
		}
		int handled = 0;
		for (int i = 0; ready > 0 && i < count; i++) {
			if ((fds[i + 1].revents & POLLIN) && atomic_load(&polled[i]->valid)) {
				polled[i]->context.perform(NULL, 0, NULL, polled[i]->context.info);
				handled = 1;
			}
		}
		if (handled && returnAfterSourceHandled) {
			return kCFRunLoopRunHandledSource;
		}
	}
}

void CFRunLoopRun(void)
{
	int result;
	do {
		result = CFRunLoopRunInMode(NULL, 1.0e10, 0);
	} while (result != kCFRunLoopRunStopped && result != kCFRunLoopRunFinished);
}
