/* Stand-in for the anti-cheat vendor's updater library (updater.x64.equ8.dll), which can't be had
 * here. It exports the eight equ8_updater_* functions that src/equ8/updater.cs resolves, with
 * the same signatures. The anti-cheat itself is not rebuilt: an update only walks the progress
 * callback through the updater's states and installs nothing, and no game is launched. */
#include <stdint.h>
#include <string.h>

typedef void (*log_callback)(const char *msg);
typedef void (*progress_callback)(int state, const char *target,
                                  uint64_t target_curr_bytes, uint64_t target_total_bytes,
                                  uint64_t overall_curr_bytes, uint64_t overall_total_bytes,
                                  void *user);

enum { ERR_SUCCESS = 0, ERR_NOT_INITIALIZED = 1, ERR_USER_ABORTED = 5, ERR_GAME_NOT_LAUNCHED = 22 };
enum { STATE_CONNECTING = 1, STATE_CHECKING_UPDATES, STATE_DOWNLOADING, STATE_VALIDATING, STATE_INSTALLING };

#define CHUNK_BYTES 262144ULL
#define CHUNKS 4ULL

static int initialized;
static volatile int aborted;
static const char *last_error = "";

uint32_t equ8_updater_init(const char *config_override, log_callback cb, uint32_t flags)
{
    (void)flags;
    initialized = 1;
    last_error = "";
    /* The caller does not keep the log delegate alive, so it is only called here. */
    if (cb)
        cb(config_override ? config_override : "default configuration");
    return ERR_SUCCESS;
}

uint32_t equ8_updater_update(progress_callback cb, void *user)
{
    const char *target = "equ8";
    const uint64_t total = CHUNK_BYTES * CHUNKS;
    if (!initialized) {
        last_error = "not initialized";
        return ERR_NOT_INITIALIZED;
    }
    aborted = 0;
    cb(STATE_CONNECTING, target, 0, total, 0, total, user);
    cb(STATE_CHECKING_UPDATES, target, 0, total, 0, total, user);
    for (uint64_t done = CHUNK_BYTES; done <= total; done += CHUNK_BYTES) {
        if (aborted) {
            last_error = "update aborted";
            return ERR_USER_ABORTED;
        }
        cb(STATE_DOWNLOADING, target, done, total, done, total, user);
    }
    cb(STATE_VALIDATING, target, total, total, total, total, user);
    cb(STATE_INSTALLING, target, total, total, total, total, user);
    return ERR_SUCCESS;
}

void equ8_updater_abort_update(void)
{
    aborted = 1;
}

uint32_t equ8_updater_launch_game(int num_args, const char **arguments)
{
    (void)num_args;
    (void)arguments;
    last_error = "the stand-in launches no game";
    return ERR_GAME_NOT_LAUNCHED;
}

uint32_t equ8_updater_uninstall(void)
{
    return initialized ? ERR_SUCCESS : ERR_NOT_INITIALIZED;
}

uint32_t equ8_updater_crashdump_status(void)
{
    return ERR_SUCCESS;
}

uint32_t equ8_updater_crashdump_allow_upload(void)
{
    return ERR_SUCCESS;
}

const char *equ8_updater_get_last_error_string(void)
{
    return last_error;
}
