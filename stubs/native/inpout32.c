/* Stand-in for inpout32.dll (the parallel-port I/O driver), which can't be had here. It keeps the
 * 64K I/O port space as plain registers: Out32 stores a value, Inp32 reads it back, so a control
 * line written on the port is read back as a loopback plug would show it. Built as
 * libinpout32.so, which Mono loads for DllImport("inpout32.dll"). */
#include <stdint.h>
#include <pthread.h>

static uint8_t ports[65536];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

short Inp32(short address)
{
    pthread_mutex_lock(&lock);
    short value = ports[(uint16_t)address];
    pthread_mutex_unlock(&lock);
    return value;
}

void Out32(short address, short value)
{
    pthread_mutex_lock(&lock);
    ports[(uint16_t)address] = (uint8_t)value;
    pthread_mutex_unlock(&lock);
}

int IsXP64Bit(void) { return sizeof(void *) == 8; }

int IsInpOutDriverOpen(void) { return 1; }
