/* Stand-in for LibertyHandAura.dll, the optional Direct3D outline/glow renderer that Liberty Hand's
 * AuraRendererBridge loads from its scripts folder. Not a renderer: it keeps the configuration, reads
 * the selection published to the trace stand-in in the same folder (LH_AuraTrace_Selection, via
 * dlopen/dlsym of the already loaded LibertyHandAuraTrace.dll beside it) and reports that selection composited
 * (status 3) with the 128-byte snapshot layout the bridge checks. Times use the same monotonic
 * milliseconds as the Win32 stand-in's GetTickCount64.
 * Built with gcc -shared -fPIC into a file named LibertyHandAura.dll. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

typedef struct {
    uint32_t size, version, enabled, through_walls;
    float red, green, blue, outline_opacity, glow_opacity, outline_pixels, glow_radius_pixels;
} Config;

typedef int (*SelectionFn)(uint32_t *handle, uint32_t *kind);

static int running;
static Config config;
static uint32_t snapshots, composited, no_selection;

static uint64_t now_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000u + (uint64_t)(now.tv_nsec / 1000000);
}

int LH_Aura_Start(void)
{
    running = 1;
    memset(&config, 0, sizeof config);
    snapshots = composited = no_selection = 0;
    return 1;
}

int LH_Aura_Configure(const Config *value, uint32_t bytes)
{
    if (value == NULL || bytes != sizeof(Config) || value->version != 1) return 0;
    config = *value;
    return 1;
}

/* The trace stand-in beside this file: a process that loads several game folders (the tests) has one of each per folder. */
static SelectionFn trace_selection(void)
{
    Dl_info self;
    char path[4096];
    char *slash;
    void *trace;
    SelectionFn selection;
    if (!dladdr((void *)trace_selection, &self) || self.dli_fname == NULL || strlen(self.dli_fname) + 32 > sizeof path) return NULL;
    strcpy(path, self.dli_fname);
    slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, "LibertyHandAuraTrace.dll");
    trace = dlopen(path, RTLD_NOW | RTLD_NOLOAD);
    if (trace == NULL) return NULL;
    selection = (SelectionFn)dlsym(trace, "LH_AuraTrace_Selection");
    dlclose(trace); /* only the reference RTLD_NOLOAD added */
    return selection;
}

int LH_Aura_Snapshot(void *out, uint32_t bytes)
{
    uint8_t s[128];
    uint32_t handle = 0, kind = 0, status;
    uint64_t last = 0;
    SelectionFn selection = trace_selection();
    int selected = selection != NULL && selection(&handle, &kind);
    if (out == NULL || bytes < sizeof s) return 0;
    snapshots++;
    if (running && config.enabled && selected) { status = 3; composited++; last = now_ms(); }
    else { status = running ? 2 : 0; if (!selected) { no_selection++; handle = kind = 0; } }
    memset(s, 0, sizeof s);
    uint32_t words[] = { sizeof s, 1, status, 0 };                  /* size, version, status, error */
    memcpy(s, words, sizeof words);
    memcpy(s + 40, &handle, 4);                                     /* selected handle */
    memcpy(s + 44, &kind, 4);                                       /* selected kind */
    memcpy(s + 64, &snapshots, 4);                                  /* frames observed */
    memcpy(s + 68, &composited, 4);                                 /* selected draws */
    memcpy(s + 80, &composited, 4);                                 /* fresh frames */
    memcpy(s + 112, &last, 8);                                      /* last composite time */
    memcpy(out, s, sizeof s);
    return 1;
}

int LH_Aura_Diagnostics(void *out, uint32_t bytes)
{
    uint32_t d[16];
    if (out == NULL || bytes < sizeof d) return 0;
    memset(d, 0, sizeof d);
    d[0] = sizeof d;         /* size 64 */
    d[1] = 1;                /* version */
    d[2] = composited;       /* selected frames */
    d[5] = no_selection;     /* provider misses */
    memcpy(out, d, sizeof d);
    return 1;
}

void LH_Aura_Stop(void) { running = 0; }
