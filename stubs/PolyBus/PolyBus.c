/*
 * Stand-in for the device library clockwork/PolyBus.dll, the native bus through which the service reaches the
 * USB and Bluetooth headsets and cameras attached to the machine (a device, which can't be had here).
 *
 * It exports the poly_* entry points that PolyBusDll (041) imports and simulates the devices kept in a state file
 * (JSON): the path is taken from the environment variable POLYBUS_STATE_FILE, else PolyBus.state.json beside this
 * library. The file is read when the bus is initialized and again whenever it changes while running:
 *   { "primary_device": { "DeviceId": ..., ... },       the call-control primary device
 *     "devices": [ { "device_id": "...",               the bus path of the device
 *                    "data": { ... },                  its bus data, as in a DEVICE_ATTACHED notification
 *                    "generic": { "name": value },     its generic properties (LIST /device/generic)
 *                    "settings": [ { "name", "meta": { "type": int|bool|string|enum|compound, ... },
 *                                    "value" | "value_compound": [ { "name", "type", "value" } ] } ] } ] }
 * LIST, GET, SET and POST requests are answered from that state; SET writes the new value back to the file and
 * raises DEVICE_SETTING_CHANGED; POST restart (and reset, which first restores the default values) detaches the
 * device and attaches it again a second later; prepareForDfu makes the device enter its bootloader a second later and
 * releaseFromDfu takes it back out, both setting the device's state (DEVICE_UPDATED); leaving its bootloader, the
 * device leaves the bus and enumerates again, as on restart;
 * the call-control GetPrimaryDevice and SetPrimaryDevice answer with a CALL_CONTROL_EVENT of the primary device. A
 * device added to or removed from the file raises DEVICE_ATTACHED or DEVICE_DETACHED, changed bus data DEVICE_UPDATED,
 * and a changed setting value DEVICE_SETTING_CHANGED. Setting a device's "System Log" to a path makes the device write
 * its log (here: its state) to that file. At a logging level above 0 with a log output path set (its folders are
 * created), the requests, responses and notifications are written to that file. Firmware updates and device system
 * events are not simulated.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <json-c/json.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* PolyBusDllResult */
enum { Success = 0, Failure = 1, BufferTooSmall = 2, JsonSyntaxError = 38 };

typedef void (*notification_callback)(const char *message);

#define MAX_DEVICES 64
#define MAX_CALLBACKS 8
#define MAX_PENDING 256
#define FILE_FLAGS (JSON_C_TO_STRING_PRETTY | JSON_C_TO_STRING_SPACED | JSON_C_TO_STRING_NOSLASHESCAPE)
#define WIRE_FLAGS (JSON_C_TO_STRING_PLAIN | JSON_C_TO_STRING_NOSLASHESCAPE)

/* what the bus knows of a device beside the state file: its handle and whether it is attached */
struct device { char id[256]; int handle; int attached; double reattach_at, dfu_mode_at; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER, delivery = PTHREAD_MUTEX_INITIALIZER;
static json_object *state;
static char state_path[4096];
static struct timespec state_mtime;
static off_t state_size = -1;
static struct device devices[MAX_DEVICES];
static int device_count, next_handle = 1, contexts;
static char excluded[1024];
static notification_callback callbacks[MAX_CALLBACKS];
static char *pending[MAX_PENDING];
static int pending_count;
static pthread_t watcher;
static volatile int watching;
static int log_level;
static char log_path[512];

static double now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec + t.tv_nsec / 1e9;
}

static void log_line(const char *format, ...)
{
	if (log_level <= 0 || !log_path[0])
		return;
	FILE *file = fopen(log_path, "a");
	if (!file)
		return;
	va_list args;
	va_start(args, format);
	vfprintf(file, format, args);
	va_end(args);
	fputc('\n', file);
	fclose(file);
}

static json_object *get(json_object *object, const char *key)
{
	json_object *value = NULL;
	return json_object_object_get_ex(object, key, &value) ? value : NULL;
}

static const char *get_string(json_object *object, const char *key)
{
	json_object *value = get(object, key);
	return value ? json_object_get_string(value) : "";
}

static json_object *state_devices(json_object *root)
{
	json_object *list = get(root, "devices");
	return json_object_is_type(list, json_type_array) ? list : NULL;
}

static json_object *find_device(json_object *root, const char *id)
{
	json_object *list = state_devices(root);
	for (size_t i = 0; list && i < json_object_array_length(list); i++)
	{
		json_object *device = json_object_array_get_idx(list, i);
		if (!strcmp(get_string(device, "device_id"), id))
			return device;
	}
	return NULL;
}

static json_object *find_named(json_object *list, const char *name)
{
	for (size_t i = 0; json_object_is_type(list, json_type_array) && i < json_object_array_length(list); i++)
	{
		json_object *item = json_object_array_get_idx(list, i);
		if (!strcmp(get_string(item, "name"), name))
			return item;
	}
	return NULL;
}

static struct device *runtime(const char *id, int create)
{
	for (int i = 0; i < device_count; i++)
		if (!strcmp(devices[i].id, id))
			return &devices[i];
	if (!create || device_count == MAX_DEVICES)
		return NULL;
	struct device *device = &devices[device_count++];
	snprintf(device->id, sizeof device->id, "%s", id);
	device->handle = next_handle++;
	device->attached = 1;
	device->reattach_at = 0;
	device->dfu_mode_at = 0;
	return device;
}

/* a device whose library is in the filter given at initialization ("lib1|lib2") is left off the bus */
static int is_excluded(json_object *device)
{
	const char *library = get_string(get(device, "data"), "device_lib");
	size_t length = strlen(library);
	for (const char *found = excluded; length && (found = strstr(found, library)); found += length)
		if ((found == excluded || found[-1] == '|') && (found[length] == '|' || !found[length]))
			return 1;
	return 0;
}

/* a device entry as the bus lists it and sends it in device notifications */
static json_object *device_entry(json_object *device, const char *event)
{
	struct device *known = runtime(get_string(device, "device_id"), 1);
	json_object *entry = json_object_new_object();
	json_object *data = get(device, "data");
	json_object_object_add(entry, "flags", json_object_new_string("F_NOTIFICATION | F_DEVICE | F_BROADCAST"));
	json_object_object_add(entry, "device_handle", json_object_new_int(known ? known->handle : 0));
	json_object_object_add(entry, "device_id", json_object_new_string(get_string(device, "device_id")));
	json_object_object_add(entry, "parentDevice_id", json_object_new_string(get_string(device, "parentDevice_id")));
	json_object_object_add(entry, "handled_by", json_object_new_string(get_string(data, "device_lib")));
	if (event)
		json_object_object_add(entry, "event", json_object_new_string(event));
	json_object_object_add(entry, "data", data ? json_object_get(data) : json_object_new_object());
	return entry;
}

/* queues a notification; notify() hands the queue to the callbacks once the lock is released */
static void queue(json_object *notification)
{
	if (pending_count < MAX_PENDING)
		pending[pending_count++] = strdup(json_object_to_json_string_ext(notification, WIRE_FLAGS));
	json_object_put(notification);
}

static void notify(void)
{
	/* one delivery at a time, so that the callbacks see the notifications in the order they were queued */
	pthread_mutex_lock(&delivery);
	pthread_mutex_lock(&lock);
	int count = pending_count;
	char *messages[MAX_PENDING];
	notification_callback targets[MAX_CALLBACKS];
	memcpy(messages, pending, sizeof(char *) * count);
	memcpy(targets, callbacks, sizeof callbacks);
	pending_count = 0;
	pthread_mutex_unlock(&lock);
	for (int i = 0; i < count; i++)
	{
		log_line("notification: %s", messages[i]);
		for (int j = 0; j < MAX_CALLBACKS; j++)
			if (targets[j])
				targets[j](messages[i]);
		free(messages[i]);
	}
	pthread_mutex_unlock(&delivery);
}

static void queue_device_event(json_object *device, const char *event)
{
	if (!is_excluded(device))
		queue(device_entry(device, event));
}

/* the typed value fields (value_int, value_bool, value_string, value_enum) that go with "value" of the given type */
static void add_typed_value(json_object *item, const char *type)
{
	json_object *value = get(item, "value");
	if (!value || !type)
		return;
	if (!strcmp(type, "int"))
		json_object_object_add(item, "value_int", json_object_new_int64(json_object_get_int64(value)));
	else if (!strcmp(type, "bool"))
		json_object_object_add(item, "value_bool", json_object_new_boolean(json_object_get_boolean(value)));
	else if (!strcmp(type, "string"))
		json_object_object_add(item, "value_string", json_object_new_string(json_object_get_string(value)));
	else if (!strcmp(type, "enum"))
		json_object_object_add(item, "value_enum", json_object_new_string(json_object_get_string(value)));
}

static json_object *setting_reply(json_object *setting, int with_value)
{
	json_object *reply = NULL;
	json_object_deep_copy(setting, &reply, NULL);
	if (!with_value)
	{
		json_object_object_del(reply, "value");
		json_object_object_del(reply, "value_compound");
		return reply;
	}
	json_object *compound = get(reply, "value_compound");
	for (size_t i = 0; compound && i < json_object_array_length(compound); i++)
	{
		json_object *item = json_object_array_get_idx(compound, i);
		add_typed_value(item, get_string(item, "type"));
	}
	add_typed_value(reply, get_string(get(reply, "meta"), "type"));
	return reply;
}

static void queue_setting_changed(json_object *device, json_object *setting)
{
	json_object *notification = json_object_new_object();
	json_object *body = json_object_new_object();
	struct device *known = runtime(get_string(device, "device_id"), 1);
	json_object_object_add(notification, "flags", json_object_new_string("F_NOTIFICATION | F_DEVICE"));
	json_object_object_add(notification, "device_handle", json_object_new_int(known ? known->handle : 0));
	json_object_object_add(notification, "device_id", json_object_new_string(get_string(device, "device_id")));
	json_object_object_add(notification, "handled_by", json_object_new_string(get_string(get(device, "data"), "device_lib")));
	json_object_object_add(notification, "event", json_object_new_string("DEVICE_SETTING_CHANGED"));
	json_object_object_add(body, "setting", setting_reply(setting, 1));
	json_object_object_add(body, "type", json_object_new_string("device"));
	json_object_object_add(notification, "notification", body);
	queue(notification);
}

static void remember_file(void)
{
	struct stat info;
	if (stat(state_path, &info) == 0)
	{
		state_mtime = info.st_mtim;
		state_size = info.st_size;
	}
}

/* writes a copy beside the state file and renames it over, so a reader never sees a half-written file */
static void save_state(void)
{
	char part[sizeof state_path + 8];
	snprintf(part, sizeof part, "%s.part", state_path);
	if (json_object_to_file_ext(part, state, FILE_FLAGS) == 0 && rename(part, state_path) == 0)
		remember_file();
}

/* compares the state file read anew with the one before and raises what changed */
static void apply_state(json_object *fresh)
{
	json_object *list = state_devices(state);
	for (size_t i = 0; list && i < json_object_array_length(list); i++)
	{
		json_object *old = json_object_array_get_idx(list, i);
		struct device *known = runtime(get_string(old, "device_id"), 0);
		if (!find_device(fresh, get_string(old, "device_id")) && known && known->attached)
		{
			known->attached = 0;
			queue_device_event(old, "DEVICE_DETACHED");
		}
	}
	list = state_devices(fresh);
	for (size_t i = 0; list && i < json_object_array_length(list); i++)
	{
		json_object *device = json_object_array_get_idx(list, i);
		json_object *old = find_device(state, get_string(device, "device_id"));
		struct device *known = runtime(get_string(device, "device_id"), 1);
		if (!known || (known->reattach_at && old))
			continue;
		if (!old || !known->attached)
		{
			known->attached = 1;
			queue_device_event(device, "DEVICE_ATTACHED");
			continue;
		}
		if (!json_object_equal(get(old, "data"), get(device, "data")))
			queue_device_event(device, "DEVICE_UPDATED");
		json_object *settings = get(device, "settings");
		for (size_t j = 0; settings && j < json_object_array_length(settings); j++)
		{
			json_object *setting = json_object_array_get_idx(settings, j);
			json_object *before = find_named(get(old, "settings"), get_string(setting, "name"));
			if (before && (!json_object_equal(get(before, "value"), get(setting, "value")) ||
				!json_object_equal(get(before, "value_compound"), get(setting, "value_compound"))))
				queue_setting_changed(device, setting);
		}
	}
	json_object_put(state);
	state = fresh;
}

static void load_state(void)
{
	json_object *fresh = json_object_from_file(state_path);
	if (!json_object_is_type(fresh, json_type_object))
	{
		log_line("state file %s not read: %s", state_path, fresh ? "not a JSON object" : json_util_get_last_err());
		json_object_put(fresh);
		return;
	}
	remember_file();
	apply_state(fresh);
}

/* reads the state file again if it was changed since it was last read or written */
static void reload_if_changed(void)
{
	struct stat info;
	if (stat(state_path, &info) == 0 && (info.st_size != state_size ||
		info.st_mtim.tv_sec != state_mtime.tv_sec || info.st_mtim.tv_nsec != state_mtime.tv_nsec))
		load_state();
}

static void set_device_state(json_object *device, const char *device_state)
{
	if (!json_object_is_type(get(device, "data"), json_type_object))
		json_object_object_add(device, "data", json_object_new_object());
	json_object_object_add(get(device, "data"), "device_state", json_object_new_string(device_state));
	save_state();
	queue_device_event(device, "DEVICE_UPDATED");
}

static void *watch(void *unused)
{
	(void)unused;
	while (watching)
	{
		usleep(200000);
		pthread_mutex_lock(&lock);
		for (int i = 0; i < device_count; i++)
		{
			json_object *device = find_device(state, devices[i].id);
			if (devices[i].reattach_at && now() >= devices[i].reattach_at)
			{
				devices[i].reattach_at = 0;
				if (device)
				{
					devices[i].attached = 1;
					queue_device_event(device, "DEVICE_ATTACHED");
				}
			}
			if (devices[i].dfu_mode_at && now() >= devices[i].dfu_mode_at)
			{
				devices[i].dfu_mode_at = 0;
				if (device)
					set_device_state(device, "DfuMode");
			}
		}
		reload_if_changed();
		pthread_mutex_unlock(&lock);
		notify();
	}
	return NULL;
}

/* converts a value sent with SET to the type of the setting (or compound member) it is for, or says why not */
static json_object *convert(json_object *value, json_object *meta, const char **error)
{
	const char *type = get_string(meta, "type");
	const char *text = json_object_get_string(value);
	if (!value)
		*error = "no value";
	else if (!strcmp(type, "int"))
	{
		char *end;
		long long number = json_object_is_type(value, json_type_int) ? json_object_get_int64(value) : strtoll(text, &end, 10);
		if (!json_object_is_type(value, json_type_int) && (!*text || *end))
			*error = "value is not an integer";
		else if ((get(meta, "range_min") && number < json_object_get_int64(get(meta, "range_min"))) ||
			(get(meta, "range_max") && number > json_object_get_int64(get(meta, "range_max"))))
			*error = "value out of range";
		else
			return json_object_new_int64(number);
	}
	else if (!strcmp(type, "bool"))
	{
		if (json_object_is_type(value, json_type_boolean))
			return json_object_new_boolean(json_object_get_boolean(value));
		if (!strcasecmp(text, "true") || !strcasecmp(text, "false"))
			return json_object_new_boolean(!strcasecmp(text, "true"));
		*error = "value is not a boolean";
	}
	else if (!strcmp(type, "enum"))
	{
		json_object *possible = get(meta, "possible_values");
		for (size_t i = 0; possible && i < json_object_array_length(possible); i++)
			if (!strcasecmp(json_object_get_string(json_object_array_get_idx(possible, i)), text))
				return json_object_new_string(json_object_get_string(json_object_array_get_idx(possible, i)));
		if (possible && json_object_array_length(possible))
			*error = "value is not one of the possible values";
		else
			return json_object_new_string(text);
	}
	else
		return json_object_new_string(text);
	return NULL;
}

/* the value sent for a compound member: "value", else whichever typed value field it carries */
static json_object *member_value(json_object *item)
{
	const char *keys[] = { "value", "value_int", "value_bool", "value_string", "value_enum" };
	for (size_t i = 0; i < sizeof keys / sizeof *keys; i++)
		if (get(item, keys[i]))
			return get(item, keys[i]);
	return NULL;
}

static const char *set_setting(json_object *device, json_object *params)
{
	json_object *setting = find_named(get(device, "settings"), get_string(params, "name"));
	json_object *meta = setting ? get(setting, "meta") : NULL;
	json_object *members = get(params, "settings");
	json_object *auto_mode = get(params, "auto_mode");
	const char *error = NULL;
	if (!setting)
		return "[NOT_SUPPORTED] Device cannot support this interface";
	if (json_object_get_boolean(get(meta, "read_only")))
		return "setting is read only";
	if (json_object_get_boolean(auto_mode) && !json_object_get_boolean(get(meta, "auto_supported")))
		return "setting has no auto mode";
	if (json_object_is_type(members, json_type_array))
	{
		json_object *compound = get(setting, "value_compound");
		json_object *converted[json_object_array_length(members) + 1];
		json_object *targets[json_object_array_length(members) + 1];
		size_t count = json_object_array_length(members);
		for (size_t i = 0; i < count; i++)
		{
			json_object *item = json_object_array_get_idx(members, i);
			json_object *member_meta = find_named(get(meta, "compound"), get_string(item, "name"));
			targets[i] = find_named(compound, get_string(item, "name"));
			if (!targets[i] || (member_meta && get(member_meta, "is_writable") && !json_object_get_boolean(get(member_meta, "is_writable"))))
				error = "compound member cannot be set";
			converted[i] = error ? NULL : convert(member_value(item), member_meta ? member_meta : targets[i], &error);
			if (error)
			{
				while (i--)
					json_object_put(converted[i]);
				return error;
			}
		}
		for (size_t i = 0; i < count; i++)
			json_object_object_add(targets[i], "value", converted[i]);
	}
	else if (get(params, "value") || !json_object_get_boolean(auto_mode))
	{
		json_object *value = convert(get(params, "value"), meta, &error);
		if (error)
			return error;
		json_object_object_add(setting, "value", value);
	}
	json_object_object_add(setting, "auto_mode", json_object_new_boolean(json_object_get_boolean(auto_mode)));
	if (!strcmp(get_string(setting, "name"), "System Log") && json_object_is_type(get(setting, "value"), json_type_string))
	{
		/* the device writes its system log (here: its state) to the path it is given; complete once it has the name */
		char part[1024];
		snprintf(part, sizeof part, "%s.part", json_object_get_string(get(setting, "value")));
		FILE *file = fopen(part, "w");
		if (file)
		{
			fputs(json_object_to_json_string_ext(device, JSON_C_TO_STRING_PRETTY), file);
			fclose(file);
			rename(part, json_object_get_string(get(setting, "value")));
		}
	}
	save_state();
	queue_setting_changed(device, setting);
	return NULL;
}

static void restore_defaults(json_object *device)
{
	json_object *settings = get(device, "settings");
	for (size_t i = 0; settings && i < json_object_array_length(settings); i++)
	{
		json_object *setting = json_object_array_get_idx(settings, i);
		json_object *fallback = get(get(setting, "meta"), "default_value");
		if (fallback && !json_object_get_boolean(get(get(setting, "meta"), "read_only")))
			json_object_object_add(setting, "value", json_object_get(fallback));
	}
	save_state();
}

static void restart(json_object *device)
{
	struct device *known = runtime(get_string(device, "device_id"), 1);
	known->attached = 0;
	known->reattach_at = now() + 1.0;
	queue_device_event(device, "DEVICE_DETACHED");
}

static void queue_primary_device(void)
{
	json_object *notification = json_object_new_object();
	json_object *primary = get(state, "primary_device");
	json_object_object_add(notification, "event", json_object_new_string("CALL_CONTROL_EVENT"));
	json_object_object_add(notification, "method", json_object_new_string("PrimaryDevice"));
	json_object_object_add(notification, "request_id", json_object_new_int(-1));
	json_object_object_add(notification, "notification",
		json_object_new_string(primary ? json_object_to_json_string_ext(primary, WIRE_FLAGS) : "{}"));
	queue(notification);
}

/* answers one request: fills reply and returns NULL, or returns the error */
static const char *handle(json_object *request, json_object **reply)
{
	const char *method = get_string(request, "method");
	const char *resource = get_string(request, "resource_id");
	json_object *params = get(request, "params");
	const char *callcontrol = "/extension/legacyhost/callcontrol/";

	if (!strcmp(method, "LIST") && !strcmp(resource, "driver"))
	{
		Dl_info info = { 0 };
		dladdr((void *)handle, &info);
		json_object *library = json_object_new_object();
		json_object_object_add(library, "lib_name", json_object_new_string("ValnenexBus"));
		json_object_object_add(library, "lib_path", json_object_new_string(info.dli_fname ? info.dli_fname : ""));
		json_object_object_add(library, "lib_version", json_object_new_string("1.0.0-standin"));
		*reply = json_object_new_array();
		json_object_array_add(*reply, library);
		return NULL;
	}
	if (!strcmp(method, "POST") && !strncmp(resource, callcontrol, strlen(callcontrol)))
	{
		const char *command = resource + strlen(callcontrol);
		if (!strcmp(command, "SetPrimaryDevice"))
		{
			if (!json_object_is_type(get(state, "primary_device"), json_type_object))
				json_object_object_add(state, "primary_device", json_object_new_object());
			json_object_object_add(get(state, "primary_device"), "DeviceId",
				json_object_new_string(get_string(get(request, "payload"), "deviceId")));
			save_state();
		}
		else if (strcmp(command, "GetPrimaryDevice") && strcmp(command, "SetAERSSettings"))
			return "[NOT_SUPPORTED] unknown call control command";
		if (strcmp(command, "SetAERSSettings"))
			queue_primary_device();
		return NULL;
	}

	json_object *device = find_device(state, get_string(request, "device_id"));
	struct device *known = device ? runtime(get_string(device, "device_id"), 1) : NULL;
	if (!known || !known->attached || is_excluded(device))
		return "device not connected";

	if (!strcmp(method, "LIST") && !strcmp(resource, "/device/generic"))
	{
		json_object *list = json_object_new_array();
		json_object *generic = get(device, "generic");
		if (json_object_is_type(generic, json_type_object))
		{
			json_object_object_foreach(generic, name, value)
			{
				json_object *item = json_object_new_object();
				json_object_object_add(item, "name", json_object_new_string(name));
				json_object_object_add(item, "value", json_object_get(value));
				json_object_array_add(list, item);
			}
		}
		*reply = json_object_new_object();
		json_object_object_add(*reply, "list", list);
		return NULL;
	}
	if (!strcmp(method, "LIST") && !strcmp(resource, "/device/settings"))
	{
		json_object *settings = get(device, "settings");
		json_object *list = json_object_new_array();
		for (size_t i = 0; settings && i < json_object_array_length(settings); i++)
			json_object_array_add(list, setting_reply(json_object_array_get_idx(settings, i),
				json_object_get_boolean(get(params, "get_values"))));
		*reply = json_object_new_object();
		json_object_object_add(*reply, "settings", list);
		return NULL;
	}
	if (!strcmp(method, "GET") && !strcmp(resource, "/device/settings"))
	{
		json_object *setting = find_named(get(device, "settings"), get_string(params, "name"));
		if (!setting)
			return "[NOT_SUPPORTED] Device cannot support this interface";
		*reply = setting_reply(setting, 1);
		return NULL;
	}
	if (!strcmp(method, "SET") && !strcmp(resource, "/device/settings"))
		return set_setting(device, params);
	if (!strcmp(method, "POST") && !strcmp(resource, "/device/control/restart"))
		restart(device);
	else if (!strcmp(method, "POST") && !strcmp(resource, "/device/control/reset"))
	{
		restore_defaults(device);
		restart(device);
	}
	else if (!strcmp(method, "POST") && !strcmp(resource, "/device/control/prepareForDfu"))
		runtime(get_string(device, "device_id"), 1)->dfu_mode_at = now() + 1.0;
	else if (!strcmp(method, "POST") && !strcmp(resource, "/device/control/releaseFromDfu"))
	{
		runtime(get_string(device, "device_id"), 1)->dfu_mode_at = 0;
		set_device_state(device, "Online");
		restart(device);
	}
	else
		return "[NOT_SUPPORTED] Device cannot support this interface";
	return NULL;
}

int poly_bus_request(const char *request, char **response)
{
	json_object *parsed = json_tokener_parse(request);
	if (!parsed)
		return JsonSyntaxError;
	log_line("request: %s", request);

	pthread_mutex_lock(&lock);
	/* a change made to the file is taken in before a request writes the state back */
	if (state)
		reload_if_changed();
	json_object *reply = NULL;
	const char *error = state ? handle(parsed, &reply) : "bus not initialized";
	json_object *answer = json_object_new_object();
	json_object_object_add(answer, "successful", json_object_new_boolean(error == NULL));
	json_object_object_add(answer, "error_desc", json_object_new_string(error ? error : ""));
	json_object_object_add(answer, "request_id", json_object_new_int(json_object_get_int(get(parsed, "request_id"))));
	json_object_object_add(answer, "method", json_object_new_string(get_string(parsed, "method")));
	json_object_object_add(answer, "resource_id", json_object_new_string(get_string(parsed, "resource_id")));
	json_object_object_add(answer, "device_id", json_object_new_string(get_string(parsed, "device_id")));
	if (reply)
		json_object_object_add(answer, "reply", reply);
	*response = strdup(json_object_to_json_string_ext(answer, WIRE_FLAGS));
	json_object_put(answer);
	json_object_put(parsed);
	pthread_mutex_unlock(&lock);

	log_line("response: %s", *response);
	notify();
	return Success;
}

const char *poly_bus_get_utf8(const char *response)
{
	return response ? response : "";
}

int poly_bus_free(char *response)
{
	free(response);
	return Success;
}

int poly_bus_get_devices(char *json, uint32_t size, uint32_t *returned, int flags)
{
	(void)flags;
	pthread_mutex_lock(&lock);
	json_object *answer = json_object_new_object();
	json_object *list = json_object_new_array();
	json_object *known = state_devices(state);
	for (size_t i = 0; known && i < json_object_array_length(known); i++)
	{
		json_object *device = json_object_array_get_idx(known, i);
		struct device *bus = runtime(get_string(device, "device_id"), 1);
		if (bus && bus->attached && !is_excluded(device))
			json_object_array_add(list, device_entry(device, NULL));
	}
	json_object_object_add(answer, "list", list);
	const char *text = json_object_to_json_string_ext(answer, WIRE_FLAGS);
	uint32_t length = strlen(text) + 1;
	int result = length > size ? BufferTooSmall : Success;
	if (result == Success)
		memcpy(json, text, length);
	*returned = length;
	json_object_put(answer);
	pthread_mutex_unlock(&lock);
	return result;
}

int poly_bus_register_notification_callback(notification_callback callback)
{
	int result = Failure;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_CALLBACKS && result != Success; i++)
		if (!callbacks[i])
		{
			callbacks[i] = callback;
			result = Success;
		}
	pthread_mutex_unlock(&lock);
	return result;
}

int poly_bus_unregister_notification_callback(notification_callback callback)
{
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_CALLBACKS; i++)
		if (callbacks[i] == callback)
			callbacks[i] = NULL;
	pthread_mutex_unlock(&lock);
	return Success;
}

int poly_initialize_context_ex2(void **context, uint32_t flags, const char *filter)
{
	(void)flags;
	pthread_mutex_lock(&lock);
	if (contexts++ == 0)
	{
		const char *path = getenv("POLYBUS_STATE_FILE");
		Dl_info info = { 0 };
		dladdr((void *)poly_initialize_context_ex2, &info);
		if (path && *path)
			snprintf(state_path, sizeof state_path, "%s", path);
		else
		{
			snprintf(state_path, sizeof state_path, "%s", info.dli_fname ? info.dli_fname : "./PolyBus.dll");
			char *slash = strrchr(state_path, '/');
			snprintf(slash ? slash + 1 : state_path, sizeof state_path - (slash ? slash + 1 - state_path : 0), "PolyBus.state.json");
		}
		snprintf(excluded, sizeof excluded, "%s", filter ? filter : "");
		device_count = 0;
		state_size = -1;
		state = json_object_new_object();
		load_state();
		/* the devices found now are enumerated, not attached */
		for (; pending_count > 0; pending_count--)
			free(pending[pending_count - 1]);
		watching = 1;
		pthread_create(&watcher, NULL, watch, NULL);
	}
	pthread_mutex_unlock(&lock);
	*context = (void *)state_path;
	return Success;
}

int poly_cleanup_context(void *context)
{
	(void)context;
	pthread_mutex_lock(&lock);
	int last = contexts > 0 && --contexts == 0;
	if (last)
		watching = 0;
	pthread_mutex_unlock(&lock);
	if (!last)
		return Success;
	pthread_join(watcher, NULL);
	pthread_mutex_lock(&lock);
	memset(callbacks, 0, sizeof callbacks);
	for (int i = 0; i < pending_count; i++)
		free(pending[i]);
	pending_count = 0;
	json_object_put(state);
	state = NULL;
	pthread_mutex_unlock(&lock);
	return Success;
}

int get_logging_level(int *level)
{
	*level = log_level;
	return Success;
}

int set_logging_level(int *level)
{
	log_level = *level;
	return Success;
}

int get_log_output_path(char *path)
{
	snprintf(path, sizeof log_path, "%s", log_path);
	return Success;
}

int set_log_output_path(const char *path)
{
	snprintf(log_path, sizeof log_path, "%s", path ? path : "");
	/* the folders of the path are created if they do not exist */
	char folder[sizeof log_path];
	snprintf(folder, sizeof folder, "%s", log_path);
	for (char *slash = folder[0] ? strchr(folder + 1, '/') : NULL; slash; slash = strchr(slash + 1, '/'))
	{
		*slash = 0;
		mkdir(folder, 0755);
		*slash = '/';
	}
	return Success;
}
