/* Stand-in for the serial driver library mxsp.dll (a device), for Mono on Linux, reached through the
   dllmap in InitialUART.exe.config. Each port's interface mode is kept in a state file, one
   "port mode" line per port, at the path in MXSP_STATE (mxsp.state in the working folder when unset). */
#include <stdio.h>
#include <stdlib.h>

#define PORTS 64

static const char *statePath(void)
{
    const char *path = getenv("MXSP_STATE");
    return path ? path : "mxsp.state";
}

/* Reads the kept modes; a port with none kept gets -1. */
static void load(int mode[PORTS])
{
    int port, value;
    for (port = 0; port < PORTS; port++) mode[port] = -1;
    FILE *f = fopen(statePath(), "r");
    while (f && fscanf(f, "%d %d", &port, &value) == 2)
        if (port >= 0 && port < PORTS) mode[port] = value;
    if (f) fclose(f);
}

int GetUartMode(int port)
{
    int mode[PORTS];
    load(mode);
    return port >= 0 && port < PORTS ? mode[port] : -1;
}

int SetUartMode(int port, int value)
{
    int mode[PORTS];
    if (port < 0 || port >= PORTS) return -1;
    load(mode);
    mode[port] = value;
    FILE *f = fopen(statePath(), "w");
    if (!f) return -1;
    for (int i = 0; i < PORTS; i++)
        if (mode[i] >= 0) fprintf(f, "%d %d\n", i, mode[i]);
    fclose(f);
    return 0;
}
