/*
 * Stand-in for ZoomClientSdk.dll, the part of the Zoom client that the Zoom plugin (006 ZoomSdkDll) talks to: it offers
 * the audio feature, registers, and reports Zoom's audio call events to the callback the plugin sets. Events are given
 * by appending lines to the trigger file $ZOOM_SDK_TRIGGER (default /tmp/zoom-sdk-trigger), whose new lines are read every
 * 100 ms (the file is kept, and lines already in it when polling starts are skipped):
 *   hook_on | hook_off | mute | unmute | ring_on | ring_off | hold | unhold | hook_on_failed | flash
 * The plugin's request for the selected audio device (ZoomAudio_GETDEVNAME) is answered with $ZOOM_SDK_DEVICE (default
 * "Simulated USB Headset"), the device selected in the Zoom client.
 * Every command the plugin sends (SetAudioCmd, SetAudioDevice) is appended to $ZOOM_SDK_TRIGGER.log.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
    int32_t result;            /* bool bResult */
    int32_t error_code;
    int32_t audio_status;      /* ZoomAudioCmdData */
    uint16_t device_name[100];
    uint16_t device_guid[100];
    uint16_t error_info[200];
    uint16_t usb_vid[100];
    uint16_t usb_pid[100];
} audio_response_data;

typedef struct { uint32_t major, minor, patch, build; } zoom_client_version;
typedef void (*audio_callback)(audio_response_data *data);

static const char *commands[] = { "unknown", "hook_on", "hook_off", "mute", "unmute", "ring_on", "ring_off", "hold",
                                  "unhold", "hook_on_failed", "flash" };
#define AUDIO_FEATURE (1 << 1)
#define GET_DEVICE_NAME 100

static audio_callback callback;
static pthread_t poller;
static int poller_started;
static volatile int device_requested;
static long trigger_offset; /* bytes of the trigger file already read */

static const char *trigger_path(void) {
    const char *path = getenv("ZOOM_SDK_TRIGGER");
    return path ? path : "/tmp/zoom-sdk-trigger";
}

static void record(const char *line, const uint16_t *text) {
    char path[512];
    snprintf(path, sizeof path, "%s.log", trigger_path());
    FILE *log = fopen(path, "a");
    if (!log) return;
    fputs(line, log);
    for (; text && *text; text++) fputc(*text < 128 ? *text : '?', log);
    fputc('\n', log);
    fclose(log);
}

static void *poll_once(void *unused) {
    (void)unused;
    audio_callback call = callback; /* read once: DestroySdkChannel may clear it while this poll runs */
    if (device_requested && call) {
        const char *device = getenv("ZOOM_SDK_DEVICE") ? getenv("ZOOM_SDK_DEVICE") : "Simulated USB Headset";
        audio_response_data data;
        memset(&data, 0, sizeof data);
        data.result = 1;
        data.audio_status = GET_DEVICE_NAME;
        for (int i = 0; device[i] && i < 99; i++) data.device_name[i] = (unsigned char)device[i];
        device_requested = 0;
        call(&data);
    }
    FILE *trigger = fopen(trigger_path(), "r");
    if (!trigger) {
        trigger_offset = 0;
        return NULL;
    }
    fseek(trigger, 0, SEEK_END);
    if (ftell(trigger) < trigger_offset) trigger_offset = 0; /* the file was emptied */
    fseek(trigger, trigger_offset, SEEK_SET);
    char line[64];
    /* a last line not yet ended by its newline is left for the next poll */
    while (fgets(line, sizeof line, trigger) && !feof(trigger)) {
        trigger_offset = ftell(trigger);
        line[strcspn(line, "\r\n")] = 0;
        for (int status = 1; status < (int)(sizeof commands / sizeof *commands); status++) {
            if (strcmp(line, commands[status]) != 0 || !call) continue;
            audio_response_data data;
            memset(&data, 0, sizeof data);
            data.result = 1;
            data.audio_status = status;
            call(&data);
        }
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

int64_t GetSDKAvailableFeatures(void) { return AUDIO_FEATURE; }

int GetZoomClientVersion(zoom_client_version *version) {
    version->major = 6;
    version->minor = 0;
    version->patch = 0;
    version->build = 1;
    return 0;
}

int RegisterMsg(int64_t features) { return (features & AUDIO_FEATURE) != 0; }

int SetAudioCallBack(audio_callback audio_function) {
    callback = audio_function;
    if (!poller_started) {
        poller_started = 1;
        struct stat trigger;
        trigger_offset = stat(trigger_path(), &trigger) == 0 ? trigger.st_size : 0;
        pthread_create(&poller, NULL, poll_trigger, NULL);
    }
    return 0;
}

int SetAudioCmd(int command) {
    char line[64];
    device_requested |= command == GET_DEVICE_NAME;
    snprintf(line, sizeof line, "command %s", command == GET_DEVICE_NAME ? "get_device_name" : command >= 0 && command < (int)(sizeof commands / sizeof *commands) ? commands[command] : "other");
    record(line, NULL);
    return 0;
}

int SetAudioDevice(const uint16_t *name, const uint16_t *vid, const uint16_t *pid) {
    (void)vid; (void)pid;
    record("device ", name);
    return 1;
}

int SetAudioDeviceV2(const uint16_t *name, const uint16_t *guid, const uint16_t *vid, const uint16_t *pid) {
    (void)guid;
    return SetAudioDevice(name, vid, pid);
}

int DestroySdkChannel(void) {
    callback = NULL;
    record("destroyed", NULL);
    return 0;
}
