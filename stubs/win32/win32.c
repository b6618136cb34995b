/* Stand-in for the few kernel32.dll and shell32.dll calls the owner's job object and the
   installer's icon refresh make. One source, built under both names:
     gcc -shared -fPIC -O2 -o <dir>/kernel32.dll stubs/win32/win32.c
     gcc -shared -fPIC -O2 -o <dir>/shell32.dll stubs/win32/win32.c
   There is no job object here: each call just reports success. */
#include <stdint.h>

/* Any non-null value will do as the job handle; nothing reads through it. */
static char job;

void *CreateJobObject(void *attributes, const char *name)
{
    (void)attributes; (void)name;
    return &job;
}

int SetInformationJobObject(void *handle, int info, void *value, uint32_t length)
{
    (void)handle; (void)info; (void)value; (void)length;
    return 1;
}

int AssignProcessToJobObject(void *handle, void *process)
{
    (void)handle; (void)process;
    return 1;
}

int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

/* The shell has no icon cache to refresh here. */
void SHChangeNotify(uint32_t eventId, uint32_t flags, void *item1, void *item2)
{
    (void)eventId; (void)flags; (void)item1; (void)item2;
}
