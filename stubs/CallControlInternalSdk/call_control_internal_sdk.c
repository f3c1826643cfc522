/*
 * Stand-in for the native headset SDK "call_control_internal_sdk" (008 CallControlSDK.CallControl imports it), i.e. a
 * simulated headset. Every command the app sends (connect, call state: ring/active/held/idle, mute, internal commands
 * such as exclusive mode) is appended to the log file $CCSDK_HEADSET_TRIGGER.log. Headset buttons are pressed by
 * appending lines to the trigger file $CCSDK_HEADSET_TRIGGER (default /tmp/ccsdk-headset-trigger):
 *   answer | terminate | reject | hold | resume | redial | flash | mute | unmute   -> SdkEvent to every connected softphone
 *   internal <number>                                                                -> InternalEvent of that number
 * New lines are read every 100 ms; the file is kept, and lines already in it when polling starts are skipped. On connect
 * the headset answers ConnectSuccess; exclusive mode commands are answered with ExclusiveEnabled / ExclusiveDisabled, as
 * the app waits for them.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef void (*event_handler)(int sdk_event);
typedef void (*softphone_event_handler)(int sdk_event, unsigned int handle);
typedef void (*internal_event_handler)(int internal_event, unsigned int handle);

enum { ANSWER, TERMINATE, REJECT, HOLD, RESUME, REDIAL, FLASH, MUTE, UNMUTE, DISCONNECT, CONNECT_SUCCESS, CONNECT_FAILED };
enum { EXCLUSIVE_ENABLED = 0, EXCLUSIVE_DISABLED = 1 };
enum { EXCLUSIVE_INC = 0, EXCLUSIVE_DEC = 1 };
static const char *sdk_events[] = { "answer", "terminate", "reject", "hold", "resume", "redial", "flash", "mute", "unmute" };
static const char *call_states[] = { "idle", "ringing", "outgoing", "active", "active-and-ringing", "active-and-held", "held" };

#define MAX_HANDLES 16
typedef struct {
    int used, connected;
    softphone_event_handler on_event;
    internal_event_handler on_internal;
    char device_id[128];
} softphone;

static softphone softphones[MAX_HANDLES + 1];
static event_handler global_handler;
static char global_device_id[128];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t poller;
static int poller_started;
static long trigger_offset; /* bytes of the trigger file already read */

/* events queued by commands and delivered from the poller thread, as the device answers asynchronously */
#define MAX_QUEUE 64
static struct { int internal, event; unsigned int handle; } queue[MAX_QUEUE];
static int queued;

static const char *trigger_path(void) {
    const char *path = getenv("CCSDK_HEADSET_TRIGGER");
    return path ? path : "/tmp/ccsdk-headset-trigger";
}

static void record(const char *format, ...) {
    char path[512];
    snprintf(path, sizeof path, "%s.log", trigger_path());
    FILE *log = fopen(path, "a");
    if (!log) return;
    va_list args;
    va_start(args, format);
    vfprintf(log, format, args);
    va_end(args);
    fputc('\n', log);
    fclose(log);
}

static void enqueue(int internal, int event, unsigned int handle) {
    if (queued < MAX_QUEUE) {
        queue[queued].internal = internal;
        queue[queued].event = event;
        queue[queued].handle = handle;
        queued++;
    }
}

static void deliver(int internal, int event, unsigned int handle) {
    /* handlers read once: destroying the handle may clear them while this poll runs */
    softphone *phone = handle ? &softphones[handle] : NULL;
    softphone_event_handler on_event = phone ? phone->on_event : NULL;
    internal_event_handler on_internal = phone ? phone->on_internal : NULL;
    event_handler on_global = global_handler;
    if (phone && phone->used) {
        if (internal && on_internal) on_internal(event, handle);
        if (!internal && on_event) on_event(event, handle);
    } else if (!handle && !internal && on_global) {
        on_global(event);
    }
}

static void press(int internal, int event) {
    for (unsigned int h = 1; h <= MAX_HANDLES; h++)
        if (softphones[h].used && softphones[h].connected) deliver(internal, event, h);
    if (!internal && global_device_id[0]) deliver(0, event, 0);
}

static void *poll_once(void *unused) {
    (void)unused;
    pthread_mutex_lock(&lock);
    int count = queued;
    typeof(queue[0]) pending[MAX_QUEUE];
    memcpy(pending, queue, sizeof queue[0] * count);
    queued = 0;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++) deliver(pending[i].internal, pending[i].event, pending[i].handle);

    FILE *trigger = fopen(trigger_path(), "r");
    if (!trigger) {
        trigger_offset = 0;
        return NULL;
    }
    fseek(trigger, 0, SEEK_END);
    if (ftell(trigger) < trigger_offset) trigger_offset = 0; /* the file was emptied */
    fseek(trigger, trigger_offset, SEEK_SET);
    char line[128];
    /* a last line not yet ended by its newline is left for the next poll */
    while (fgets(line, sizeof line, trigger) && !feof(trigger)) {
        trigger_offset = ftell(trigger);
        line[strcspn(line, "\r\n")] = 0;
        int number;
        if (sscanf(line, "internal %d", &number) == 1) {
            press(1, number);
            continue;
        }
        for (int e = 0; e < (int)(sizeof sdk_events / sizeof *sdk_events); e++)
            if (strcmp(line, sdk_events[e]) == 0) press(0, e);
    }
    fclose(trigger);
    return NULL;
}

/* Each poll runs on a thread of its own that ends after it: a native thread that has called into the app stays one of
 * Mono's managed threads, which Mono aborts and waits for when Main returns, so a poller that called the app itself
 * would keep the app from ending. */
static void *poll_trigger(void *unused) {
    (void)unused;
    for (;;) {
        usleep(100000);
        pthread_t poll;
        pthread_create(&poll, NULL, poll_once, NULL);
        pthread_join(poll, NULL);
    }
    return NULL;
}

static void start_poller(void) {
    if (!poller_started) {
        poller_started = 1;
        struct stat trigger;
        trigger_offset = stat(trigger_path(), &trigger) == 0 ? trigger.st_size : 0;
        pthread_create(&poller, NULL, poll_trigger, NULL);
    }
}

static const char *state_name(int state) {
    return state >= 0 && state < (int)(sizeof call_states / sizeof *call_states) ? call_states[state] : "unknown";
}

/* one-headset API */
unsigned char register_event_handler(event_handler handler) { global_handler = handler; start_poller(); return 1; }
unsigned char set_mute_state(int mute) { record("mute %d", mute ? 1 : 0); return 1; }
unsigned char connect_headset(const char *serial) {
    pthread_mutex_lock(&lock);
    snprintf(global_device_id, sizeof global_device_id, "%s", serial ? serial : "");
    enqueue(0, CONNECT_SUCCESS, 0);
    pthread_mutex_unlock(&lock);
    record("connect %s", global_device_id);
    start_poller();
    return 1;
}
unsigned char connect_bt_headset(const char *address) { return connect_headset(address); }
unsigned char connect_bt_headset_by_name(const char *name) { return connect_headset(name); }
unsigned char disconnect_headset(void) { record("disconnect %s", global_device_id); global_device_id[0] = 0; return 1; }
const char *get_device_id(void) { return global_device_id; }
unsigned char set_call_state(int state) { record("call-state %s", state_name(state)); return 1; }

/* softphone handles */
unsigned int ccsdk_internal_create_softphone_handle(softphone_event_handler handler) {
    pthread_mutex_lock(&lock);
    unsigned int handle = 0;
    for (unsigned int h = 1; h <= MAX_HANDLES && !handle; h++)
        if (!softphones[h].used) handle = h;
    if (handle) {
        memset(&softphones[handle], 0, sizeof softphones[handle]);
        softphones[handle].used = 1;
        softphones[handle].on_event = handler;
    }
    pthread_mutex_unlock(&lock);
    start_poller();
    return handle;
}

static unsigned char connect_softphone(unsigned int handle, const char *id, internal_event_handler on_internal) {
    if (handle == 0 || handle > MAX_HANDLES || !softphones[handle].used) return 0;
    pthread_mutex_lock(&lock);
    softphone *phone = &softphones[handle];
    snprintf(phone->device_id, sizeof phone->device_id, "%s", id ? id : "");
    phone->on_internal = on_internal;
    phone->connected = 1;
    enqueue(0, CONNECT_SUCCESS, handle);
    pthread_mutex_unlock(&lock);
    record("connect %u %s", handle, phone->device_id);
    return 1;
}

unsigned char ccsdk_internal_connect_softphone(unsigned int handle, const char *serial, internal_event_handler on_internal) {
    return connect_softphone(handle, serial, on_internal);
}
unsigned char ccsdk_internal_connect_ble_softphone(unsigned int handle, const char *address) { return connect_softphone(handle, address, NULL); }
unsigned char ccsdk_internal_connect_ble_softphone_by_name(unsigned int handle, const char *name) { return connect_softphone(handle, name, NULL); }

unsigned char ccsdk_internal_disconnect_softphone(unsigned int handle) {
    if (handle == 0 || handle > MAX_HANDLES || !softphones[handle].used) return 0;
    softphones[handle].connected = 0;
    record("disconnect %u %s", handle, softphones[handle].device_id);
    return 1;
}

unsigned char ccsdk_internal_destroy_softphone_handle(unsigned int handle) {
    if (handle == 0 || handle > MAX_HANDLES) return 0;
    pthread_mutex_lock(&lock);
    memset(&softphones[handle], 0, sizeof softphones[handle]);
    pthread_mutex_unlock(&lock);
    return 1;
}

unsigned char ccsdk_internal_set_call_state(unsigned int handle, int state) {
    if (handle == 0 || handle > MAX_HANDLES || !softphones[handle].used) return 0;
    record("call-state %u %s", handle, state_name(state));
    return 1;
}

unsigned char ccsdk_internal_set_mute_state(unsigned int handle, int mute) {
    if (handle == 0 || handle > MAX_HANDLES || !softphones[handle].used) return 0;
    record("mute %u %d", handle, mute ? 1 : 0);
    return 1;
}

int ccsdk_internal_get_current_protocol(unsigned int handle) { (void)handle; return 0x02; }
int ccsdk_internal_get_supported_protocols(unsigned int handle) { (void)handle; return 0x01 | 0x02; }
const char *ccsdk_internal_get_device_id(unsigned int handle) {
    return handle && handle <= MAX_HANDLES ? softphones[handle].device_id : "";
}

unsigned char ccsdk_internal_send_command(unsigned int handle, int command) {
    if (handle == 0 || handle > MAX_HANDLES || !softphones[handle].used) return 0;
    record("command %u %d", handle, command);
    pthread_mutex_lock(&lock);
    if (command == EXCLUSIVE_INC) enqueue(1, EXCLUSIVE_ENABLED, handle);
    if (command == EXCLUSIVE_DEC) enqueue(1, EXCLUSIVE_DISABLED, handle);
    pthread_mutex_unlock(&lock);
    return 1;
}
