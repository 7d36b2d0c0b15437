/* Stand-in for Windows' SetConsoleCtrlHandler (Kernel32), for Mono on Linux; not Windows' code. It keeps one
 * handler and calls it, on a thread of its own, with CTRL_C_EVENT on SIGINT and CTRL_CLOSE_EVENT on SIGTERM;
 * when there is none, or it returns false, the signal ends the process as it does by default. */
#include <pthread.h>
#include <signal.h>
#include <unistd.h>

#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2

typedef int (*handler_t)(int);

static handler_t volatile current;
static int pipe_fds[2];
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void on_signal(int sig)
{
    unsigned char c = (unsigned char)sig;
    (void)!write(pipe_fds[1], &c, 1);
}

static void *dispatch(void *arg)
{
    unsigned char sig;
    while (read(pipe_fds[0], &sig, 1) == 1) {
        handler_t handler = current;
        if (handler == NULL || !handler(sig == SIGINT ? CTRL_C_EVENT : CTRL_CLOSE_EVENT)) {
            signal(sig, SIG_DFL);
            raise(sig);
        }
    }
    return arg;
}

static void start(void)
{
    pthread_t thread;
    if (pipe(pipe_fds) == 0 && pthread_create(&thread, NULL, dispatch, NULL) == 0) {
        signal(SIGINT, on_signal);
        signal(SIGTERM, on_signal);
    }
}

int SetConsoleCtrlHandler(handler_t handler, int add)
{
    pthread_once(&once, start);
    if (add) {
        current = handler;
        return 1;
    }
    if (current != handler)
        return 0;
    current = NULL;
    return 1;
}
