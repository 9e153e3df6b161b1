/*
 * Stand-in for Windows' Explorer, built to a native executable named explorer.exe. While it runs
 * it writes the local time as HH:MM to the stand-in taskbar clock (the file named by
 * TASKBAR_CLOCK, as in user32.c) every two seconds; a stopped one is a hung taskbar.
 */
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

int main(void)
{
    const char *path = getenv("TASKBAR_CLOCK");
    char tmp[4096];
    if (!path || !*path) { path = "/tmp/taskbar-clock.txt"; }
    snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
    for (;;)
    {
        time_t now = time(NULL);
        FILE *f = fopen(tmp, "w");
        if (f)
        {
            fprintf(f, "%02d:%02d\n", localtime(&now)->tm_hour, localtime(&now)->tm_min);
            fclose(f);
            rename(tmp, path);
        }
        sleep(2);
    }
}
