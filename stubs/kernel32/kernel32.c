/* Stand-in for SetSystemTime of Windows' kernel32.dll, which TlvLib's ReceiveHandler calls
 * through [DllImport("kernel32.dll")]; .NET on Linux loads it as kernel32.dll.so.
 * It does not touch the clock: it prints the requested time (UTC) and writes it as the one
 * line of systemtime.log in the working directory, and returns true. */
#include <stdio.h>

typedef struct {
    short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

int SetSystemTime(const SYSTEMTIME *st)
{
    char line[64];
    FILE *log;

    snprintf(line, sizeof line, "%04d-%02d-%02d %02d:%02d:%02d.%03d", st->wYear, st->wMonth,
             st->wDay, st->wHour, st->wMinute, st->wSecond, st->wMilliseconds);
    printf("SetSystemTime %s UTC\n", line);
    fflush(stdout);
    log = fopen("systemtime.log", "w");
    if (log != NULL) {
        fprintf(log, "%s\n", line);
        fclose(log);
    }
    return 1;
}
