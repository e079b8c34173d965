/* Stand-in for NS_Library.dll, the bridge between Med-PC (and Python) and this program, which
 * can't be had here. It holds what Med-PC would send, per station: the queue of task codes, the
 * queue of box texts, the queues of events and video-tracking events, and each station's subject,
 * program name and event names. The program drains the queues with the Get... calls; the Med-PC
 * side fills them with the MedPC_... calls (tests call these). Med-PC names stations by box ID;
 * the queues give the program box indexes, counted from the ID set by SetFirstBoxID.
 * Built as libNS_Library.so, which Mono loads for DllImport("NS_Library.dll"). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

#define MAX_BOXES 64
#define NAME_SLOT 32
#define MAX_EVENT_NAMES 512

typedef struct Item {
    struct Item *next;
    int box, code, a, b;
    int64_t timestamp;
    char *text;
} Item;

typedef struct { Item *head, *tail; } Queue;

static Queue tasks, texts, events, videoEvents;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int firstBoxId = 1;
static int subjects[MAX_BOXES];
static char programs[MAX_BOXES][256];
static char eventNames[MAX_BOXES][MAX_EVENT_NAMES * NAME_SLOT];
static int eventNameCounts[MAX_BOXES];
static char *lastText;

static void push(Queue *q, int boxId, int code, int a, int b, int64_t ts, const char *text)
{
    Item *it = calloc(1, sizeof(Item));
    it->box = boxId - firstBoxId;
    it->code = code; it->a = a; it->b = b; it->timestamp = ts;
    it->text = text ? strdup(text) : NULL;
    if (q->tail) q->tail->next = it; else q->head = it;
    q->tail = it;
}

static Item *pop(Queue *q)
{
    Item *it = q->head;
    if (it) { q->head = it->next; if (!q->head) q->tail = NULL; }
    return it;
}

static int boxOk(int box) { return box >= 0 && box < MAX_BOXES; }

/* ---- called by the program ---- */

void SetFirstBoxID(int id) { pthread_mutex_lock(&lock); firstBoxId = id; pthread_mutex_unlock(&lock); }

/* Returns the next task code (or -1 when none is queued), its station index and two parameters. */
int GetBehTask(int *box, int *param1, int *param2)
{
    pthread_mutex_lock(&lock);
    Item *it = pop(&tasks);
    int code = -1;
    if (it) { *box = it->box; *param1 = it->a; *param2 = it->b; code = it->code; free(it); }
    pthread_mutex_unlock(&lock);
    return code;
}

/* Returns the next text line (valid until the next call) or NULL. */
const char *GetMPCText(int *box)
{
    pthread_mutex_lock(&lock);
    free(lastText); lastText = NULL;
    Item *it = pop(&texts);
    if (it) { *box = it->box; lastText = it->text; free(it); }
    pthread_mutex_unlock(&lock);
    return lastText;
}

unsigned char GetEvent(int *box, short *type, int64_t *timestamp)
{
    pthread_mutex_lock(&lock);
    Item *it = pop(&events);
    if (it) { *box = it->box; *type = (short)it->code; *timestamp = it->timestamp; free(it); }
    pthread_mutex_unlock(&lock);
    return it != NULL;
}

unsigned char GetVideoEvent(int *box, int *type, int *value1, int *value2, int64_t *timestamp)
{
    pthread_mutex_lock(&lock);
    Item *it = pop(&videoEvents);
    if (it) { *box = it->box; *type = it->code; *value1 = it->a; *value2 = it->b; *timestamp = it->timestamp; free(it); }
    pthread_mutex_unlock(&lock);
    return it != NULL;
}

int GetSubjectNumber(int box) { return boxOk(box) ? subjects[box] : 0; }

const char *GetProgramName(int box) { return boxOk(box) ? programs[box] : ""; }

/* Event names in fixed 32-byte slots; count receives the number of slots. */
const char *GetEventNameList(int box, int *count)
{
    if (!boxOk(box)) { *count = 0; return NULL; }
    *count = eventNameCounts[box];
    return eventNames[box];
}

void ResetBoxNames(int box)
{
    if (!boxOk(box)) return;
    pthread_mutex_lock(&lock);
    programs[box][0] = 0;
    memset(eventNames[box], 0, sizeof(eventNames[box]));
    eventNameCounts[box] = 0;
    pthread_mutex_unlock(&lock);
}

/* ---- called by the Med-PC side ---- */

void MedPC_SetSession(int boxId, int subject, const char *program)
{
    int box = boxId - firstBoxId;
    if (!boxOk(box)) return;
    pthread_mutex_lock(&lock);
    subjects[box] = subject;
    strncpy(programs[box], program ? program : "", sizeof(programs[box]) - 1);
    pthread_mutex_unlock(&lock);
}

void MedPC_SetEventName(int boxId, int eventNumber, const char *name)
{
    int box = boxId - firstBoxId;
    if (!boxOk(box) || eventNumber < 0 || eventNumber >= MAX_EVENT_NAMES) return;
    pthread_mutex_lock(&lock);
    strncpy(eventNames[box] + eventNumber * NAME_SLOT, name, NAME_SLOT - 1);
    if (eventNumber >= eventNameCounts[box]) eventNameCounts[box] = eventNumber + 1;
    pthread_mutex_unlock(&lock);
}

void MedPC_SendTask(int boxId, int code, int param1, int param2)
{
    pthread_mutex_lock(&lock); push(&tasks, boxId, code, param1, param2, 0, NULL); pthread_mutex_unlock(&lock);
}

void MedPC_SendText(int boxId, const char *text)
{
    pthread_mutex_lock(&lock); push(&texts, boxId, 0, 0, 0, 0, text); pthread_mutex_unlock(&lock);
}

void MedPC_SendEvent(int boxId, short type, int64_t timestamp)
{
    pthread_mutex_lock(&lock); push(&events, boxId, type, 0, 0, timestamp, NULL); pthread_mutex_unlock(&lock);
}

void MedPC_SendVideoEvent(int boxId, int type, int value1, int value2, int64_t timestamp)
{
    pthread_mutex_lock(&lock); push(&videoEvents, boxId, type, value1, value2, timestamp, NULL); pthread_mutex_unlock(&lock);
}
