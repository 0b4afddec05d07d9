/* Stand-in for LibertyHandAuraTrace.dll, the optional Direct3D selected-mesh observer that Liberty
 * Hand's AuraTraceBridge loads from its scripts folder. Not a renderer hook: it keeps the published
 * selection, reports itself observing (status 2) with the 112-byte stats layout the bridge checks,
 * and hands the selection to the renderer stand-in (LH_AuraTrace_Selection, found with dlsym).
 * Built with gcc -shared -fPIC into a file named LibertyHandAuraTrace.dll. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

static int running;
static uint32_t owner, handle, kind, publishes;
static uint64_t epoch;
static char log_path[4096];

static void log_line(const char *text)
{
    FILE *file = log_path[0] ? fopen(log_path, "a") : NULL;
    if (file) { fprintf(file, "%s\n", text); fclose(file); }
}

int LH_AuraTrace_Start(const uint16_t *path)
{
    size_t n = 0;
    for (; path && *path && n + 1 < sizeof log_path; path++) log_path[n++] = *path < 0x80 ? (char)*path : '_';
    log_path[n] = 0;
    running = 1;
    owner = handle = kind = 0;
    log_line("Aura trace stand-in started: no Direct3D hooks; the published selection is kept.");
    return 1;
}

void LH_AuraTrace_Publish(uint32_t new_owner, uint32_t new_handle, uint32_t new_kind, uint64_t new_epoch)
{
    owner = new_owner; handle = new_handle; kind = new_kind; epoch = new_epoch;
    publishes++;
}

int LH_AuraTrace_SnapshotStats(void *out, uint32_t bytes)
{
    uint32_t stats[28];
    if (out == NULL || bytes < sizeof stats) return 0;
    memset(stats, 0, sizeof stats);
    stats[0] = sizeof stats;      /* size 112 */
    stats[1] = 1;                 /* abi */
    stats[2] = running ? 2 : 0;   /* status: observing */
    stats[3] = 0;                 /* error */
    stats[4] = 0;                 /* capabilities: none */
    memcpy(out, stats, sizeof stats);
    return 1;
}

void LH_AuraTrace_Stop(void)
{
    if (running) log_line("Aura trace stand-in stopped.");
    running = 0;
    owner = handle = kind = 0;
}

/* For the renderer stand-in: the selection last published while running (0 when none). */
int LH_AuraTrace_Selection(uint32_t *out_handle, uint32_t *out_kind)
{
    if (!running || owner == 0 || handle == 0 || kind == 0) return 0;
    if (out_handle) *out_handle = handle;
    if (out_kind) *out_kind = kind;
    return 1;
}
