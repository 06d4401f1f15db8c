/* Stand-in for the vendor's LabDevice library, which is not to be had here: a loopback device in
   which each open handle keeps a FIFO of bytes. Build: gcc -shared -fPIC -o LabDevice.dll LabDevice.c */
#include <stdlib.h>
#include <string.h>

#define MAX_HANDLES 64
#define CAPACITY 65536

typedef struct { int length; unsigned char data[CAPACITY]; } Fifo;
static Fifo *fifos[MAX_HANDLES + 1];

static Fifo *find(int handle) { return handle >= 1 && handle <= MAX_HANDLES ? fifos[handle] : NULL; }

/* The loopback device has no channels of its own, so any channel from 0 up opens a new FIFO. */
int LabOpen(int channel)
{
    if (channel < 0) return -2;
    for (int h = 1; h <= MAX_HANDLES; h++)
        if (!fifos[h]) return (fifos[h] = calloc(1, sizeof(Fifo))) ? h : -3;
    return -3;
}

int LabClose(int handle)
{
    Fifo *f = find(handle);
    if (!f) return -1;
    free(f);
    fifos[handle] = NULL;
    return 0;
}

/* Appends what fits and answers how many bytes were taken. */
int LabWrite(int handle, const unsigned char *data, int count)
{
    Fifo *f = find(handle);
    if (!f || count < 0) return -1;
    int n = count < CAPACITY - f->length ? count : CAPACITY - f->length;
    memcpy(f->data + f->length, data, n);
    f->length += n;
    return n;
}

/* Takes up to count bytes from the front and answers how many. */
int LabRead(int handle, unsigned char *buffer, int count)
{
    Fifo *f = find(handle);
    if (!f || count < 0) return -1;
    int n = count < f->length ? count : f->length;
    memcpy(buffer, f->data, n);
    memmove(f->data, f->data + n, f->length - n);
    f->length -= n;
    return n;
}

/* The number of bytes waiting to be read. */
int LabStatus(int handle)
{
    Fifo *f = find(handle);
    return f ? f->length : -1;
}
