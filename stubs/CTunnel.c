/*
 * Stand-in for CTunnel.dll, the robot controller's native tunnel, which is a Windows DLL tied to
 * the controller's hardware. It keeps the module's entry points, gives out memory below 2 GiB
 * (Module keeps pointers in 4-byte fields), and plays the controller as a loopback: Kernel hands
 * each command straight back to the module's receive entry. Built with gcc into CTunnel.dll.so.
 */
#define _GNU_SOURCE
#include <stddef.h>
#include <stdint.h>
#include <sys/mman.h>

#define AREA_SIZE (64u << 20)
#define ptr(field) ((void*)(uintptr_t)(field))

typedef unsigned char (*ReceiveEntry)(void* command, unsigned char bClear);
typedef void (*WriteToFileEntry)(uint16_t* word);
typedef void (*TranslateEntry)(const char* key, uint16_t* word);

/* A block: its header, then the caller's bytes */
typedef struct Block { size_t size; struct Block* next; } Block;

static unsigned char* g_area;
static size_t g_used;
static Block* g_free;
static void* g_entries[3];

static unsigned char* map_area(void)
{
    for (uintptr_t hint = 0x10000000u; hint < 0x80000000u - AREA_SIZE; hint += 0x08000000u) {
        void* area = mmap(ptr(hint), AREA_SIZE, PROT_READ | PROT_WRITE,
                          MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (area == ptr(hint))
            return area;
        if (area != MAP_FAILED)
            munmap(area, AREA_SIZE);
    }
    return NULL;
}

void* AllocateMemory(uint32_t size)
{
    size_t wanted = (size + 15u) & ~(size_t)15u;
    for (Block** link = &g_free; *link; link = &(*link)->next) {
        Block* block = *link;
        if (block->size >= wanted) {
            *link = block->next;
            return block + 1;
        }
    }
    if (!g_area && !(g_area = map_area()))
        return NULL;
    if (g_used + sizeof(Block) + wanted > AREA_SIZE)
        return NULL;
    Block* block = (Block*)(g_area + g_used);
    block->size = wanted;
    g_used += sizeof(Block) + wanted;
    return block + 1;
}

void FreeMemory(void* memory)
{
    if (!memory)
        return;
    Block* block = (Block*)memory - 1;
    block->next = g_free;
    g_free = block;
}

void* new(uint32_t size) { return AllocateMemory(size); }
void delete(void* memory) { FreeMemory(memory); }

uint32_t strlen(const char* s)
{
    uint32_t n = 0;
    while (s[n])
        n++;
    return n;
}

/* 16-bit chars, as C#'s char; Linux's wchar_t is 32-bit */
uint32_t wcslen(const uint16_t* s)
{
    uint32_t n = 0;
    while (s[n])
        n++;
    return n;
}

uint16_t* wcscpy(uint16_t* target, const uint16_t* source)
{
    uint32_t i = 0;
    do
        target[i] = source[i];
    while (source[i++]);
    return target;
}

int ExchangePointer(void* pointer, unsigned slot, void** previous)
{
    if (slot >= 3)
        return 0;
    if (previous)
        *previous = g_entries[slot];
    g_entries[slot] = pointer;
    return 1;
}

int VerifyConnection(void) { return g_entries[0] != NULL; }

/* The controller's side: translates and logs the command's name, then hands the command back */
int Kernel(void* command)
{
    const unsigned char* name = command;
    uint16_t word[500];
    uint32_t i;
    for (i = 0; i < 63 && name[i]; i++)
        word[i] = name[i];
    word[i] = 0;
    if (g_entries[2])
        ((TranslateEntry)g_entries[2])((const char*)name, word);
    if (g_entries[1])
        ((WriteToFileEntry)g_entries[1])(word);
    if (!g_entries[0])
        return 0;
    return ((ReceiveEntry)g_entries[0])(command, 1);
}

void ClearCommandOutArgs(void* command)
{
    unsigned char* self = command;
    uint32_t* vector = (uint32_t*)(self + 72);
    for (uint32_t* item = ptr(vector[3]); item != ptr(vector[4]); item++) {
        uint32_t* arg = ptr(*item);
        FreeMemory(ptr(arg[0]));
        delete(arg);
    }
    FreeMemory(ptr(vector[3]));
    vector[2] = vector[3] = vector[4] = 0;
}
