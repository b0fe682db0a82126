/*
 * Stand-in for X-Plane's XPLM_64 library: X-Plane itself is a host program that is not rebuilt.
 * A folder plays X-Plane's: its Resources/Plugins/DataRefs.txt defines the simulator's datarefs
 * (values start at 0), its Resources/Plugins/Commands.txt the commands. The XPLM functions that
 * the plugin calls work on those with X-Plane's meaning; every write by the plugin to a simulator
 * dataref, every command run, message, spoken string and key press prints one line to standard
 * output, and XPLMDebugString appends to the folder's Log.txt, as X-Plane does.
 * The functions named XPLMHost_* are the host's own part: X-Plane's side of loading the plugin.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_REFS 8192
#define MAX_COMMANDS 8192
#define MAX_HANDLERS 256
#define MAX_LOOPS 64
#define MAX_MENUS 16
#define MAX_ITEMS 32
#define PATH_SIZE 1024

typedef long long ref_t;
enum { T_INT = 1, T_FLOAT = 2, T_DOUBLE = 4, T_FLOATARRAY = 8, T_INTARRAY = 16, T_DATA = 32 };
enum { PHASE_BEGIN = 0, PHASE_END = 2 };

typedef int (*geti_f)(ref_t);
typedef void (*seti_f)(ref_t, int);
typedef float (*getf_f)(ref_t);
typedef void (*setf_f)(ref_t, float);
typedef double (*getd_f)(ref_t);
typedef void (*setd_f)(ref_t, double);
typedef int (*getvi_f)(ref_t, int *, int, int);
typedef void (*setvi_f)(ref_t, int *, int, int);
typedef int (*getvf_f)(ref_t, float *, int, int);
typedef void (*setvf_f)(ref_t, float *, int, int);
typedef int (*getb_f)(ref_t, void *, int, int);
typedef void (*setb_f)(ref_t, void *, int, int);
typedef int (*command_f)(ref_t, int, ref_t);
typedef float (*loop_f)(float, float, int, ref_t);
typedef void (*menu_f)(ref_t, ref_t);

typedef struct {
    char *name;
    int types, writable, size, removed, owned;
    double *values; /* scalars in values[0], arrays and data (as bytes) in values[0..size) */
    geti_f gi; seti_f si; getf_f gf; setf_f sf; getd_f gd; setd_f sd;
    getvi_f gvi; setvi_f svi; getvf_f gvf; setvf_f svf; getb_f gb; setb_f sb;
    ref_t readRefcon, writeRefcon;
} DataRef;

typedef struct { char *name; } Command;
typedef struct { ref_t command; command_f handler; int before; ref_t refcon; int active; } Handler;
typedef struct { loop_f callback; ref_t refcon; int active, byFrames, nextFrame; double nextTime, lastCall; } Loop;
typedef struct {
    char name[128]; menu_f handler; ref_t menuRef; int items;
    char itemNames[MAX_ITEMS][128]; ref_t itemRefs[MAX_ITEMS]; int enabled[MAX_ITEMS];
} Menu;

static DataRef refs[MAX_REFS];
static int refCount;
static Command commands[MAX_COMMANDS];
static int commandCount;
static Handler handlers[MAX_HANDLERS];
static int handlerCount;
static Loop loops[MAX_LOOPS];
static int loopCount;
static Menu menus[MAX_MENUS] = { { "Plugins" } };
static int menuCount = 1;
static char folder[PATH_SIZE];
static char aircraft[PATH_SIZE];
static int xplaneVersion;
static double simTime;
static int frame;
static pthread_mutex_t outputLock = PTHREAD_MUTEX_INITIALIZER;
static char *output;
static size_t outputLength;

/* One line to standard output, kept too for XPLMHost_ReadOutput. */
static void say(const char *format, ...)
{
    char line[1024];
    va_list args;
    va_start(args, format);
    vsnprintf(line, sizeof line - 1, format, args);
    va_end(args);
    strcat(line, "\n");
    pthread_mutex_lock(&outputLock);
    fputs(line, stdout);
    fflush(stdout);
    output = realloc(output, outputLength + strlen(line) + 1);
    strcpy(output + outputLength, line);
    outputLength += strlen(line);
    pthread_mutex_unlock(&outputLock);
}

static DataRef *ref_of(ref_t handle)
{
    return (handle > 0 && handle <= refCount) ? &refs[handle - 1] : NULL;
}

static int find_ref(const char *name)
{
    for (int i = 0; i < refCount; i++)
        if (strcmp(refs[i].name, name) == 0) return i;
    return -1;
}

static DataRef *add_ref(const char *name, int types, int writable, int size)
{
    int i = find_ref(name);
    if (i < 0) {
        if (refCount == MAX_REFS) return NULL;
        i = refCount++;
    }
    DataRef *r = &refs[i];
    free(r->name);
    free(r->values);
    memset(r, 0, sizeof *r);
    r->name = strdup(name);
    r->types = types;
    r->writable = writable;
    r->size = size;
    r->values = calloc(size > 0 ? size : 1, sizeof(double));
    return r;
}

/* "float[4][8]" is a float array of 32; the line's first column is the name. */
static void load_datarefs(const char *path)
{
    FILE *f = fopen(path, "r");
    char line[2048];
    if (!f) return;
    for (int n = 0; fgets(line, sizeof line, f); n++) {
        if (n < 2) continue;
        char *name = strtok(line, "\t\r\n"), *type = strtok(NULL, "\t\r\n"), *write = strtok(NULL, "\t\r\n");
        if (!name || !type) continue;
        int size = 1, types;
        for (char *b = strchr(type, '['); b; b = strchr(b + 1, '[')) size *= atoi(b + 1);
        if (strncmp(type, "int[", 4) == 0) types = T_INTARRAY;
        else if (strncmp(type, "float[", 6) == 0) types = T_FLOATARRAY;
        else if (strncmp(type, "byte[", 5) == 0) types = T_DATA;
        else if (strcmp(type, "int") == 0) types = T_INT;
        else if (strcmp(type, "double") == 0) types = T_DOUBLE;
        else types = T_FLOAT;
        add_ref(name, types, write && (write[0] == 'y' || write[0] == 'Y'), strchr(type, '[') ? size : 0);
    }
    fclose(f);
}

static ref_t add_command(const char *name)
{
    for (int i = 0; i < commandCount; i++)
        if (strcmp(commands[i].name, name) == 0) return i + 1;
    if (commandCount == MAX_COMMANDS) return 0;
    commands[commandCount].name = strdup(name);
    return ++commandCount;
}

static void load_commands(const char *path)
{
    FILE *f = fopen(path, "r");
    char line[2048];
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        char *name = strtok(line, " \t\r\n");
        if (name) add_command(name);
    }
    fclose(f);
}

/* ---- the host's part ---- */

/* Makes the folder X-Plane's (its path ending in a separator) and reads its lists. */
EXPORT void XPLMHost_Init(const char *xplaneFolder, int version)
{
    char path[PATH_SIZE + 64];
    snprintf(folder, sizeof folder - 1, "%s", xplaneFolder);
    if (folder[0] && folder[strlen(folder) - 1] != '/') strcat(folder, "/");
    xplaneVersion = version;
    for (int i = 0; i < refCount; i++) { free(refs[i].name); free(refs[i].values); }
    memset(refs, 0, sizeof refs);
    refCount = commandCount = 0;
    snprintf(path, sizeof path, "%sResources/Plugins/DataRefs.txt", folder);
    load_datarefs(path);
    snprintf(path, sizeof path, "%sResources/Plugins/Commands.txt", folder);
    load_commands(path);
}

/* The user's aircraft, the one that XPLMGetNthAircraftModel(0) names. */
EXPORT void XPLMHost_LoadAircraft(const char *acfPath)
{
    snprintf(aircraft, sizeof aircraft, "%s", acfPath);
}

static void schedule(Loop *l, float interval, int relativeToNow)
{
    l->active = interval != 0;
    l->byFrames = interval < 0;
    if (interval < 0) l->nextFrame = frame + (int)-interval;
    else l->nextTime = (relativeToNow ? simTime : l->lastCall) + interval;
}

/* Runs the flight loops over that much simulated time at 20 frames a second, sleeping the given
 * milliseconds a frame. Returns how many callbacks were made. */
EXPORT int XPLMHost_Run(float seconds, int sleepMsPerFrame)
{
    int calls = 0;
    double end = simTime + seconds - 1e-6;
    while (simTime < end) {
        simTime += 0.05;
        frame++;
        for (int i = 0; i < loopCount; i++) {
            Loop *l = &loops[i];
            if (!l->active || (l->byFrames ? frame < l->nextFrame : simTime < l->nextTime - 1e-6)) continue;
            float elapsed = (float)(simTime - l->lastCall);
            l->lastCall = simTime;
            calls++;
            schedule(l, l->callback(elapsed, elapsed, frame, l->refcon), 1);
        }
        if (sleepMsPerFrame > 0) usleep(sleepMsPerFrame * 1000);
    }
    return calls;
}

/* A click on the enabled menu item of that name: its menu's handler gets the item's ref. */
EXPORT int XPLMHost_ClickMenu(const char *itemName)
{
    for (int m = 0; m < menuCount; m++)
        for (int i = 0; i < menus[m].items; i++)
            if (menus[m].handler && menus[m].enabled[i] && strcmp(menus[m].itemNames[i], itemName) == 0) {
                menus[m].handler(menus[m].menuRef, menus[m].itemRefs[i]);
                return 1;
            }
    return 0;
}

/* Copies the lines printed since the last call (as many as fit) and forgets them. */
EXPORT int XPLMHost_ReadOutput(char *buffer, int size)
{
    pthread_mutex_lock(&outputLock);
    int n = outputLength < (size_t)size - 1 ? (int)outputLength : size - 1;
    memcpy(buffer, output ? output : "", n);
    buffer[n] = 0;
    if (output) memmove(output, output + n, outputLength - n + 1);
    outputLength -= n;
    pthread_mutex_unlock(&outputLock);
    return n;
}

/* ---- XPLM ---- */

EXPORT void XPLMDebugString(const char *message)
{
    char path[PATH_SIZE + 16];
    snprintf(path, sizeof path, "%sLog.txt", folder);
    FILE *f = fopen(path, "a");
    if (!f) return;
    fputs(message, f);
    fclose(f);
}

EXPORT void XPLMSpeakString(const char *text) { say("XPLM speak: %s", text); }

EXPORT void XPLMSimulateKeyPress(int keyType, int key) { say("XPLM key: flags %d key %d", keyType, key); }

EXPORT void XPLMSendMessageToPlugin(int plugin, int message, void *param)
{
    if (message == 0x01000000 || message == 0x01000099)
        say("XPLM message %d to plugin %d: %s", message, plugin, (const char *)param);
    else
        say("XPLM message %d to plugin %d", message, plugin);
}

EXPORT void XPLMGetSystemPath(char *out) { strcpy(out, folder); }

EXPORT void XPLMGetPrefsPath(char *out)
{
    char dir[PATH_SIZE + 32];
    snprintf(dir, sizeof dir, "%sOutput", folder);
    mkdir(dir, 0755);
    strcat(dir, "/preferences");
    mkdir(dir, 0755);
    sprintf(out, "%s/Set X-Plane.prf", dir);
}

EXPORT void XPLMGetVersions(int *xplane, int *xplm, int *host)
{
    *xplane = xplaneVersion;
    *xplm = 400;
    *host = 1;
}

EXPORT void XPLMGetNthAircraftModel(int index, char *fileName, char *path)
{
    const char *slash = strrchr(aircraft, '/');
    strcpy(fileName, index == 0 ? (slash ? slash + 1 : aircraft) : "");
    strcpy(path, index == 0 ? aircraft : "");
}

/* Data access */

EXPORT ref_t XPLMFindDataRef(const char *name)
{
    int i = find_ref(name);
    return (i < 0 || refs[i].removed) ? 0 : i + 1;
}

EXPORT int XPLMCanWriteDataRef(ref_t handle)
{
    DataRef *r = ref_of(handle);
    return r ? r->writable : 0;
}

EXPORT int XPLMGetDataRefTypes(ref_t handle)
{
    DataRef *r = ref_of(handle);
    return r ? r->types : 0;
}

static double get_scalar(DataRef *r)
{
    if (!r) return 0;
    if (r->owned) return r->gf ? r->gf(r->readRefcon) : r->gd ? r->gd(r->readRefcon) : r->gi ? r->gi(r->readRefcon) : 0;
    return (r->types & (T_INT | T_FLOAT | T_DOUBLE)) ? r->values[0] : 0;
}

/* Writes through the owner's accessor, or to the value of a writable simulator dataref. */
static void set_scalar(ref_t handle, double value)
{
    DataRef *r = ref_of(handle);
    if (!r) return;
    if (r->owned) {
        if (r->sf) r->sf(r->writeRefcon, (float)value);
        else if (r->sd) r->sd(r->writeRefcon, value);
        else if (r->si) r->si(r->writeRefcon, (int)value);
        return;
    }
    if (!r->writable || !(r->types & (T_INT | T_FLOAT | T_DOUBLE))) return;
    r->values[0] = (r->types & T_INT) ? (double)(int)value : (r->types & T_FLOAT) ? (double)(float)value : value;
    say("XPLM set %s = %g", r->name, r->values[0]);
}

EXPORT int XPLMGetDatai(ref_t handle) { return (int)get_scalar(ref_of(handle)); }
EXPORT float XPLMGetDataf(ref_t handle) { return (float)get_scalar(ref_of(handle)); }
EXPORT double XPLMGetDatad(ref_t handle) { return get_scalar(ref_of(handle)); }
EXPORT void XPLMSetDatai(ref_t handle, int value) { set_scalar(handle, value); }
EXPORT void XPLMSetDataf(ref_t handle, float value) { set_scalar(handle, value); }
EXPORT void XPLMSetDatad(ref_t handle, double value) { set_scalar(handle, value); }

/* Array reads: a null buffer asks for the size; otherwise up to max values from offset. */
static int get_array(DataRef *r, int type, float *floats, int *ints, unsigned char *bytes, int offset, int max)
{
    if (!r || !(r->types & type)) return 0;
    if (!floats && !ints && !bytes) return r->size;
    int n = r->size - offset < max ? r->size - offset : max;
    for (int i = 0; i < n; i++) {
        if (floats) floats[i] = (float)r->values[offset + i];
        if (ints) ints[i] = (int)r->values[offset + i];
        if (bytes) bytes[i] = (unsigned char)r->values[offset + i];
    }
    return n < 0 ? 0 : n;
}

static void set_array(ref_t handle, int type, float *floats, int *ints, unsigned char *bytes, int offset, int count)
{
    DataRef *r = ref_of(handle);
    if (!r || r->owned || !r->writable || !(r->types & type)) return;
    for (int i = 0; i < count && offset + i < r->size; i++) {
        r->values[offset + i] = floats ? floats[i] : ints ? ints[i] : bytes[i];
        if (!bytes) say("XPLM set %s[%d] = %g", r->name, offset + i, r->values[offset + i]);
    }
    if (bytes) say("XPLM set %s bytes %d..%d", r->name, offset, offset + count - 1);
}

EXPORT int XPLMGetDatavf(ref_t handle, float *values, int offset, int max)
{
    DataRef *r = ref_of(handle);
    if (r && r->owned) return r->gvf ? r->gvf(r->readRefcon, values, offset, max) : 0;
    return get_array(r, T_FLOATARRAY, values, NULL, NULL, offset, max);
}

EXPORT int XPLMGetDatavi(ref_t handle, int *values, int offset, int max)
{
    DataRef *r = ref_of(handle);
    if (r && r->owned) return r->gvi ? r->gvi(r->readRefcon, values, offset, max) : 0;
    return get_array(r, T_INTARRAY, NULL, values, NULL, offset, max);
}

EXPORT int XPLMGetDatab(ref_t handle, void *values, int offset, int max)
{
    DataRef *r = ref_of(handle);
    if (r && r->owned) return r->gb ? r->gb(r->readRefcon, values, offset, max) : 0;
    return get_array(r, T_DATA, NULL, NULL, values, offset, max);
}

EXPORT int XPLMSetDatavf(ref_t handle, float *values, int offset, int count) { set_array(handle, T_FLOATARRAY, values, NULL, NULL, offset, count); return count; }
EXPORT int XPLMSetDatavi(ref_t handle, int *values, int offset, int count) { set_array(handle, T_INTARRAY, NULL, values, NULL, offset, count); return count; }
EXPORT void XPLMSetDatab(ref_t handle, void *values, int offset, int count) { set_array(handle, T_DATA, NULL, NULL, values, offset, count); }

/* The name becomes findable, and reads call the owner's readers with readRefcon. */
EXPORT ref_t XPLMRegisterDataAccessor(const char *name, int type, int writable,
    geti_f gi, seti_f si, getf_f gf, setf_f sf, getd_f gd, setd_f sd, getvi_f gvi, setvi_f svi,
    getvf_f gvf, setvf_f svf, getb_f gb, setb_f sb, ref_t readRefcon, ref_t writeRefcon)
{
    DataRef *r = add_ref(name, type, writable, 0);
    if (!r) return 0;
    r->owned = 1;
    r->gi = gi; r->si = si; r->gf = gf; r->sf = sf; r->gd = gd; r->sd = sd;
    r->gvi = gvi; r->svi = svi; r->gvf = gvf; r->svf = svf; r->gb = gb; r->sb = sb;
    r->readRefcon = readRefcon;
    r->writeRefcon = writeRefcon;
    return r - refs + 1;
}

EXPORT void XPLMUnregisterDataAccessor(ref_t handle)
{
    DataRef *r = ref_of(handle);
    if (r && r->owned) r->removed = 1;
}

/* Commands */

EXPORT ref_t XPLMFindCommand(const char *name)
{
    for (int i = 0; i < commandCount; i++)
        if (strcmp(commands[i].name, name) == 0) return i + 1;
    return 0;
}

EXPORT ref_t XPLMCreateCommand(const char *name, const char *description) { return add_command(name); }

EXPORT ref_t XPLMRegisterCommandHandler(ref_t command, command_f handler, int before, ref_t refcon)
{
    if (handlerCount == MAX_HANDLERS) return 0;
    handlers[handlerCount++] = (Handler){ command, handler, before, refcon, 1 };
    return 0;
}

EXPORT void XPLMUnregisterCommandHandler(ref_t command, command_f handler, int before, ref_t refcon)
{
    for (int i = 0; i < handlerCount; i++)
        if (handlers[i].command == command && handlers[i].handler == handler && handlers[i].before == before && handlers[i].refcon == refcon)
            handlers[i].active = 0;
}

/* The handlers get the phase until one returns 0. */
static void call_handlers(ref_t command, int phase)
{
    for (int i = 0; i < handlerCount; i++)
        if (handlers[i].active && handlers[i].command == command && !handlers[i].handler(command, phase, handlers[i].refcon))
            break;
}

static void run_phase(ref_t command, int phase, const char *what)
{
    if (command < 1 || command > commandCount) return;
    say("XPLM command %s %s", commands[command - 1].name, what);
    call_handlers(command, phase);
}

EXPORT int XPLMCommandOnce(ref_t command)
{
    run_phase(command, PHASE_BEGIN, "once");
    call_handlers(command, PHASE_END);
    return 1;
}

EXPORT void XPLMCommandBegin(ref_t command) { run_phase(command, PHASE_BEGIN, "begin"); }
EXPORT int XPLMCommandEnd(ref_t command) { run_phase(command, PHASE_END, "end"); return 1; }

/* Flight loops: an interval of 0 leaves a loop inactive, a negative one counts frames. */

static Loop *find_loop(loop_f callback, ref_t refcon)
{
    for (int i = 0; i < loopCount; i++)
        if (loops[i].callback == callback && loops[i].refcon == refcon) return &loops[i];
    return NULL;
}

EXPORT void XPLMRegisterFlightLoopCallback(loop_f callback, float interval, ref_t refcon)
{
    Loop *l = find_loop(callback, refcon);
    if (!l && loopCount < MAX_LOOPS) l = &loops[loopCount++];
    if (!l) return;
    *l = (Loop){ callback, refcon, 0, 0, 0, 0, simTime };
    schedule(l, interval, 1);
}

EXPORT void XPLMUnregisterFlightLoopCallback(loop_f callback, ref_t refcon)
{
    Loop *l = find_loop(callback, refcon);
    if (l) l->active = 0, l->callback = NULL;
}

EXPORT void XPLMSetFlightLoopCallbackInterval(loop_f callback, float interval, int relativeToNow, ref_t refcon)
{
    Loop *l = find_loop(callback, refcon);
    if (l) schedule(l, interval, relativeToNow);
}

/* Menus: the plugins menu is menu 1. */

static Menu *menu_of(ref_t id) { return (id > 0 && id <= menuCount) ? &menus[id - 1] : NULL; }

EXPORT ref_t XPLMFindPluginsMenu(void) { return 1; }

EXPORT int XPLMAppendMenuItem(ref_t menu, const char *name, ref_t itemRef, int forceEnglish)
{
    Menu *m = menu_of(menu);
    if (!m || m->items == MAX_ITEMS) return -1;
    snprintf(m->itemNames[m->items], 128, "%s", name);
    m->itemRefs[m->items] = itemRef;
    m->enabled[m->items] = 1;
    return m->items++;
}

EXPORT ref_t XPLMCreateMenu(const char *name, ref_t parent, int parentItem, menu_f handler, ref_t menuRef)
{
    if (menuCount == MAX_MENUS) return 0;
    Menu *m = &menus[menuCount++];
    snprintf(m->name, sizeof m->name, "%s", name);
    m->handler = handler;
    m->menuRef = menuRef;
    return menuCount;
}

EXPORT void XPLMEnableMenuItem(ref_t menu, int index, int enabled)
{
    Menu *m = menu_of(menu);
    if (m && index >= 0 && index < m->items) m->enabled[index] = enabled;
}
