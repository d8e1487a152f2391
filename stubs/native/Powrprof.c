/*
 * Stand-in for Powrprof's suspend/resume notifications. Registering keeps the callback and context of
 * the DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS and starts a thread that reads the lines added to the
 * machine's input file ($STUB_MACHINE/input) after registration: `power suspend` calls the callback
 * with PBT_APMSUSPEND, `power resume` with PBT_APMRESUMEAUTOMATIC. Unregistering takes the handle by
 * value, as Windows does: for a handle of a registration it stops the thread and appends
 * `power unregistered` to host.log; any other value is refused with ERROR_INVALID_HANDLE.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define PBT_APMSUSPEND 0x4
#define PBT_APMRESUMEAUTOMATIC 0x12
#define ERROR_INVALID_HANDLE 6

typedef unsigned int (*DeviceNotifyCallbackRoutine)(void *context, unsigned int type, void *setting);

typedef struct
{
    DeviceNotifyCallbackRoutine callback;
    void *context;
} DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS;

typedef struct Registration
{
    DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient;
    char path[4096];
    long offset;
    volatile int stop;
    pthread_t thread;
    struct Registration *next;
} Registration;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Registration *registrations;

static void OnLine(Registration *r, const char *line)
{
    char word[32], value[32];
    if (sscanf(line, "%31s %31s", word, value) != 2 || strcmp(word, "power") != 0)
    {
        return;
    }
    if (strcmp(value, "suspend") == 0)
    {
        r->recipient.callback(r->recipient.context, PBT_APMSUSPEND, NULL);
    }
    else if (strcmp(value, "resume") == 0)
    {
        r->recipient.callback(r->recipient.context, PBT_APMRESUMEAUTOMATIC, NULL);
    }
}

static void *TailInput(void *arg)
{
    Registration *r = arg;
    char *line = NULL;
    size_t size = 0;
    while (!r->stop)
    {
        usleep(100000);
        FILE *input = fopen(r->path, "r");
        if (input == NULL)
        {
            continue;
        }
        fseek(input, r->offset, SEEK_SET);
        while (!r->stop && getline(&line, &size, input) > 0 && strchr(line, '\n') != NULL)
        {
            r->offset = ftell(input);
            OnLine(r, line);
        }
        fclose(input);
    }
    free(line);
    return NULL;
}

unsigned int PowerRegisterSuspendResumeNotification(unsigned int flags, DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS *recipient, void **handle)
{
    const char *machine = getenv("STUB_MACHINE");
    struct stat st;
    Registration *r = calloc(1, sizeof(Registration));
    r->recipient = *recipient;
    if (machine != NULL && *machine)
    {
        snprintf(r->path, sizeof(r->path), "%s/input", machine);
    }
    r->offset = stat(r->path, &st) == 0 ? st.st_size : 0;
    pthread_create(&r->thread, NULL, TailInput, r);
    pthread_mutex_lock(&lock);
    r->next = registrations;
    registrations = r;
    pthread_mutex_unlock(&lock);
    *handle = r;
    return 0;
}

unsigned int PowerUnregisterSuspendResumeNotification(void *handle)
{
    Registration **at = &registrations;
    pthread_mutex_lock(&lock);
    while (*at != NULL && *at != handle)
    {
        at = &(*at)->next;
    }
    Registration *r = *at;
    if (r != NULL)
    {
        *at = r->next;
    }
    pthread_mutex_unlock(&lock);
    if (r == NULL)
    {
        return ERROR_INVALID_HANDLE;
    }
    r->stop = 1;
    pthread_join(r->thread, NULL);
    free(r);
    const char *machine = getenv("STUB_MACHINE");
    if (machine != NULL && *machine)
    {
        char path[4096];
        snprintf(path, sizeof(path), "%s/host.log", machine);
        FILE *log = fopen(path, "a");
        if (log != NULL)
        {
            fputs("power unregistered\n", log);
            fclose(log);
        }
    }
    return 0;
}
