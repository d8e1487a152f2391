/*
 * Stand-in for kernel32's SetConsoleCtrlHandler (console break). SIGINT arrives as CTRL_C_EVENT (0),
 * SIGTERM as CTRL_CLOSE_EVENT (2). The signal handler only writes the signal to a pipe; a thread of
 * this library reads it and, as Windows does, starts a new thread for the event that calls the
 * registered handlers, last registered first, until one returns true (the thread then ends, so the
 * runtime doesn't wait for it at exit). When all return false it ends the process as Windows' default
 * handler does, with exit code 128 + signal (130 for SIGINT, 143 for SIGTERM).
 */
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2
#define MAX_HANDLERS 64

typedef int (*HandlerRoutine)(unsigned int ctrlType);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static HandlerRoutine handlers[MAX_HANDLERS];
static int count;
static int pipeFds[2] = { -1, -1 };

static void OnSignal(int signo)
{
    int saved = errno;
    unsigned char b = (unsigned char)signo;
    if (write(pipeFds[1], &b, 1) < 0)
    {
        // Nothing to do inside a signal handler.
    }
    errno = saved;
}

static void Install(void)
{
    struct sigaction action;
    memset(&action, 0, sizeof(action));
    action.sa_handler = OnSignal;
    action.sa_flags = SA_RESTART;
    sigemptyset(&action.sa_mask);
    sigaction(SIGINT, &action, NULL);
    sigaction(SIGTERM, &action, NULL);
}

static void *CallHandlers(void *signal)
{
    int signo = (int)(intptr_t)signal;
    HandlerRoutine snapshot[MAX_HANDLERS];
    pthread_mutex_lock(&lock);
    int n = count;
    memcpy(snapshot, handlers, sizeof(snapshot));
    pthread_mutex_unlock(&lock);

    unsigned int type = signo == SIGINT ? CTRL_C_EVENT : CTRL_CLOSE_EVENT;
    int handled = 0;
    for (int i = n - 1; i >= 0 && !handled; i--)
    {
        handled = snapshot[i](type);
    }
    if (!handled)
    {
        // exit, not _exit: Mono's exit hooks put a terminal back as it was.
        exit(128 + signo);
    }
    return NULL;
}

static void *ReadSignals(void *unused)
{
    unsigned char signo;
    pthread_t thread;
    struct pollfd fd = { pipeFds[0], POLLIN, 0 };
    struct sigaction current;
    for (;;)
    {
        // Mono's console driver takes SIGINT when it sets up a terminal: take it back.
        sigaction(SIGINT, NULL, &current);
        if (current.sa_handler != OnSignal)
        {
            Install();
        }
        if (poll(&fd, 1, 100) <= 0 || read(pipeFds[0], &signo, 1) != 1)
        {
            continue;
        }
        if (pthread_create(&thread, NULL, CallHandlers, (void *)(intptr_t)signo) == 0)
        {
            pthread_join(thread, NULL);
        }
    }
}

static void Start(void)
{
    pthread_t thread;
    if (pipe(pipeFds) != 0)
    {
        return;
    }
    Install();
    pthread_create(&thread, NULL, ReadSignals, NULL);
    pthread_detach(thread);
}

int SetConsoleCtrlHandler(HandlerRoutine handler, int add)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (pipeFds[0] < 0)
    {
        Start();
    }
    if (add && count < MAX_HANDLERS)
    {
        handlers[count++] = handler;
        ok = 1;
    }
    for (int i = count - 1; !add && i >= 0; i--)
    {
        if (handlers[i] == handler)
        {
            memmove(&handlers[i], &handlers[i + 1], (count - i - 1) * sizeof(HandlerRoutine));
            count--;
            ok = 1;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
