/* STAND-IN for the Audio SDK's server DLL, which exists only on a Windows server. It keeps the
 * registered callbacks and the devices it was told of, prints one line for each call it gets (and
 * appends it to the file named by SERVERVD_SDK_LOG, if set), and answers S_FAIL for what it cannot
 * take. It also plays the SDK's client application: each line on the program's standard input,
 * such as "GetMicSensitivity 1", "SetUserID 1 DOC42" or "SetControlLED 1 0 3", calls the
 * registered callback and prints the code and value it returns. */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_SUCCESS 0
#define S_FAIL 1
#define MAX_DEVICES 256

typedef uint32_t (*get_string_fn)(uint32_t, char *);
typedef uint32_t (*set_string_fn)(uint32_t, const char *);
typedef uint32_t (*get_fn)(uint32_t, uint32_t *);
typedef uint32_t (*set_fn)(uint32_t, uint32_t);
typedef uint32_t (*get_indexed_fn)(uint32_t, uint32_t, uint32_t *);
typedef uint32_t (*set_indexed_fn)(uint32_t, uint32_t, uint32_t);

enum { GET_USER_ID, SET_USER_ID, GET_MIC, SET_MIC, GET_LED_MODE, SET_LED_MODE, GET_LED, SET_LED,
       GET_FN_LED, SET_FN_LED, CALLBACKS };
static const char *callback_names[CALLBACKS] = { "GetUserID", "SetUserID", "GetMicSensitivity",
    "SetMicSensitivity", "GetLEDControlMode", "SetLEDControlMode", "GetControlLED", "SetControlLED",
    "GetControlFnLED", "SetControlFnLED" };
static void *callbacks[CALLBACKS];

static int initialized;
static int known[MAX_DEVICES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t reader;
static int reader_started;

static void say(const char *format, ...)
{
    char line[1024];
    va_list args;
    va_start(args, format);
    vsnprintf(line, sizeof line, format, args);
    va_end(args);
    printf("SDK: %s\n", line);
    fflush(stdout);
    const char *path = getenv("SERVERVD_SDK_LOG");
    FILE *file = path ? fopen(path, "a") : NULL;
    if (file) {
        fprintf(file, "SDK: %s\n", line);
        fclose(file);
    }
}

static const char *code_name(uint32_t code)
{
    switch (code) {
        case S_SUCCESS: return "S_SUCCESS";
        case S_FAIL: return "S_FAIL";
        case 0x800C0014: return "E_OA_UNSUPPORTED_PROPERTY";
        case 0x800C0100: return "E_OA_DEVICE_COMMUNICATION_ERROR";
        default: return "?";
    }
}

/* Runs one request line of the SDK's client application. */
static void request(char *line)
{
    char name[64], text[256] = "";
    uint32_t id = 0, a = 0, b = 0, value = 0, code;
    int fields = sscanf(line, "%63s %u %255s", name, &id, text);
    if (fields < 2) {
        if (fields > 0)
            say("usage: <callback> <device id> [arguments]");
        return;
    }
    sscanf(text, "%u", &a);
    sscanf(line, "%*s %*u %*u %u", &b);
    int i;
    for (i = 0; i < CALLBACKS && strcmp(name, callback_names[i]) != 0; i++)
        ;
    if (i == CALLBACKS) {
        say("unknown callback %s", name);
        return;
    }
    void *fn = callbacks[i];
    if (!fn) {
        say("%s %u: no callback registered", name, id);
        return;
    }
    char user_id[256] = "";
    switch (i) {
        case GET_USER_ID: code = ((get_string_fn) fn)(id, user_id); break;
        case SET_USER_ID: code = ((set_string_fn) fn)(id, text); break;
        case GET_MIC: case GET_LED_MODE: case GET_FN_LED: code = ((get_fn) fn)(id, &value); break;
        case GET_LED: code = ((get_indexed_fn) fn)(id, a, &value); break;
        case SET_LED: code = ((set_indexed_fn) fn)(id, a, b); break;
        default: code = ((set_fn) fn)(id, a); break;
    }
    if (i == GET_USER_ID)
        say("%s %u -> %s (0x%08x) \"%s\"", name, id, code_name(code), code, user_id);
    else if (i == GET_MIC || i == GET_LED_MODE || i == GET_FN_LED || i == GET_LED)
        say("%s %u -> %s (0x%08x) value %u", name, id, code_name(code), code, value);
    else
        say("%s %u -> %s (0x%08x)", name, id, code_name(code), code);
}

static void *read_requests(void *unused)
{
    char line[512];
    while (fgets(line, sizeof line, stdin))
        request(line);
    return NULL;
}

int OlysvdInitialize(void)
{
    pthread_mutex_lock(&lock);
    initialized = 1;
    if (!reader_started) {
        reader_started = pthread_create(&reader, NULL, read_requests, NULL) == 0;
        if (reader_started)
            pthread_detach(reader);
    }
    pthread_mutex_unlock(&lock);
    say("OlysvdInitialize = S_SUCCESS");
    return S_SUCCESS;
}

int OlysvdTerminate(void)
{
    int result = initialized ? S_SUCCESS : S_FAIL;
    initialized = 0;
    say("OlysvdTerminate = %s", code_name(result));
    return result;
}

static int device_known(uint32_t id)
{
    return id < MAX_DEVICES && known[id];
}

int NotifyConnectHidDevice(uint32_t id, uint32_t pid, uint32_t vid, uint32_t type)
{
    int result = initialized && id < MAX_DEVICES ? S_SUCCESS : S_FAIL;
    if (result == S_SUCCESS)
        known[id] = 1;
    say("NotifyConnectHidDevice id %u usb %04x:%04x type %u = %s", id, vid, pid, type, code_name(result));
    return result;
}

int NotifyConnectDvrDevice(uint32_t id, uint32_t pid, uint32_t vid, const char *path)
{
    int result = initialized && device_known(id) ? S_SUCCESS : S_FAIL;
    say("NotifyConnectDvrDevice id %u usb %04x:%04x path %s = %s", id, vid, pid, path, code_name(result));
    return result;
}

int NotifyDisconnectDevice(uint32_t id)
{
    int result = initialized && device_known(id) ? S_SUCCESS : S_FAIL;
    if (result == S_SUCCESS)
        known[id] = 0;
    say("NotifyDisconnectDevice id %u = %s", id, code_name(result));
    return result;
}

int NotifyDisconnectSession(void)
{
    int result = initialized ? S_SUCCESS : S_FAIL;
    memset(known, 0, sizeof known);
    say("NotifyDisconnectSession = %s", code_name(result));
    return result;
}

int NotifyButtonEvent(uint32_t id, uint32_t message, uint32_t state)
{
    int result = initialized && device_known(id) && (state == 1 || state == 2) ? S_SUCCESS : S_FAIL;
    say("NotifyButtonEvent id %u message %u %s (%u) = %s", id, message,
        state == 1 ? "push" : state == 2 ? "release" : "?", state, code_name(result));
    return result;
}

int NotifyMotionEvent(uint32_t id, uint32_t motion)
{
    int result = initialized && device_known(id) && (motion == 1 || motion == 2) ? S_SUCCESS : S_FAIL;
    say("NotifyMotionEvent id %u motion %s (%u) = %s", id,
        motion == 2 ? "pick-up" : motion == 1 ? "drop-down" : "?", motion, code_name(result));
    return result;
}

static int set_callback(int i, void *fn)
{
    callbacks[i] = fn;
    say("SetFP_%s %s", callback_names[i], fn ? "registered" : "cleared");
    return S_SUCCESS;
}

int SetFP_GetUserID(void *fn) { return set_callback(GET_USER_ID, fn); }
int SetFP_SetUserID(void *fn) { return set_callback(SET_USER_ID, fn); }
int SetFP_GetMicSensitivity(void *fn) { return set_callback(GET_MIC, fn); }
int SetFP_SetMicSensitivity(void *fn) { return set_callback(SET_MIC, fn); }
int SetFP_GetLEDControlMode(void *fn) { return set_callback(GET_LED_MODE, fn); }
int SetFP_SetLEDControlMode(void *fn) { return set_callback(SET_LED_MODE, fn); }
int SetFP_GetControlLED(void *fn) { return set_callback(GET_LED, fn); }
int SetFP_SetControlLED(void *fn) { return set_callback(SET_LED, fn); }
int SetFP_GetControlFnLED(void *fn) { return set_callback(GET_FN_LED, fn); }
int SetFP_SetControlFnLED(void *fn) { return set_callback(SET_FN_LED, fn); }
