/* Stands in for the host program's native runtime (native.dll): the functions that Module1 calls
   (_isnan and the context allocator), and AllocatorCreate, with which tests and the example do the
   host's part of making a context.
   Module1 was built for 32 bits and keeps addresses in 32-bit ints, so every allocator and every
   block it hands out lies below 2 GiB: memory is mapped at low addresses with MAP_FIXED_NOREPLACE. */
#define _GNU_SOURCE
#include <math.h>
#include <stddef.h>
#include <stdint.h>
#include <sys/mman.h>

#define LOW_START 0x10000000UL
#define LOW_END 0x80000000UL
#define CHUNK_SIZE 0x10000UL

typedef struct chunk
{
    struct chunk *previous;
    size_t length;
} chunk;

/* A downward bump allocator: blocks are taken from top down to limit, the free space of the newest chunk. */
typedef struct ImcAllocator
{
    chunk *chunks;
    char reserved[88];
    int32_t top;
    uint32_t limit;
} ImcAllocator;

_Static_assert(offsetof(ImcAllocator, top) == 96 && offsetof(ImcAllocator, limit) == 100, "Module1 reads top at 96 and limit at 100");

static uintptr_t next_hint = LOW_START;

/* Maps length bytes (a multiple of CHUNK_SIZE) below LOW_END; NULL when no room is left there. */
static void *map_low(size_t length)
{
    uintptr_t hint = __atomic_load_n(&next_hint, __ATOMIC_RELAXED);
    uintptr_t scanned = 0;
    while (scanned < LOW_END - LOW_START)
    {
        if (hint + length > LOW_END)
        {
            scanned += LOW_END - hint;
            hint = LOW_START;
            continue;
        }
        void *block = mmap((void *)hint, length, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block == (void *)hint)
        {
            __atomic_store_n(&next_hint, hint + length, __ATOMIC_RELAXED);
            return block;
        }
        if (block != MAP_FAILED)
        {
            munmap(block, length);
        }
        hint += length;
        scanned += length;
    }
    return NULL;
}

static void set_empty(ImcAllocator *allocator)
{
    allocator->top = 0;
    allocator->limit = UINT32_MAX;
}

int _isnan(double value)
{
    return isnan(value) ? 1 : 0;
}

ImcAllocator *AllocatorCreate(void)
{
    ImcAllocator *allocator = map_low(CHUNK_SIZE);
    if (allocator != NULL)
    {
        allocator->chunks = NULL;
        set_empty(allocator);
    }
    return allocator;
}

/* Maps a new chunk that holds at least size bytes and takes the first size bytes from its end. */
static void grow(ImcAllocator *allocator, uint64_t size)
{
    uint64_t length = (sizeof(chunk) + size + CHUNK_SIZE - 1) / CHUNK_SIZE * CHUNK_SIZE;
    chunk *block = length <= LOW_END - LOW_START ? map_low((size_t)length) : NULL;
    if (block == NULL)
    {
        set_empty(allocator);
        return;
    }
    block->previous = allocator->chunks;
    block->length = (size_t)length;
    allocator->chunks = block;
    allocator->limit = (uint32_t)(uintptr_t)(block + 1);
    allocator->top = (int32_t)((uintptr_t)block + length - size);
}

void AllocatorGrow(ImcAllocator *allocator, uint32_t size)
{
    grow(allocator, size);
}

void *AllocatorAlloc(ImcAllocator *allocator, uint32_t size)
{
    uint64_t rounded = ((uint64_t)size + 7) & ~(uint64_t)7;
    int64_t next = (int64_t)(uint32_t)allocator->top - (int64_t)rounded;
    if (next < (int64_t)allocator->limit)
    {
        grow(allocator, rounded);
    }
    else
    {
        allocator->top = (int32_t)next;
    }
    return (void *)(uintptr_t)(uint32_t)allocator->top;
}

void AllocatorRelease(ImcAllocator *allocator)
{
    chunk *block = allocator->chunks;
    while (block != NULL)
    {
        chunk *previous = block->previous;
        munmap(block, block->length);
        block = previous;
    }
    allocator->chunks = NULL;
    set_empty(allocator);
}
