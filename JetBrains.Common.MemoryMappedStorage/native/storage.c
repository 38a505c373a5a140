/* Native core of JetBrains.Common.MemoryMappedStorage: a tree of sections stored in a file from
   startPos on, each with an optional header and one stream of fixed-size elements.

   Layout, relative to startPos: a superblock at 0; the data regions, each starting at a multiple of
   its section's segment alignment (never below the page size); after the last region the
   directory, which holds every section's record, header bytes and region list. The directory is
   read when a storage opens and written again when it is released; regions are mapped straight
   from the file. Slot 0 of the sections is the top-level list, addressed as NullSectionId. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define NULL_ID 0xFFFFFFFFu
#define DEFAULT_REGION_SIZE 65536u

/* Matches MemoryMappedStorage.ErrorInfo: 4-byte packing. */
#pragma pack(push, 4)
typedef struct
{
  int code;
  char *message;
} ErrorInfo;
#pragma pack(pop)

enum { ERR_HANDLE = 1, ERR_SECTION, ERR_FORMAT, ERR_READONLY, ERR_RANGE, ERR_ARGUMENT, ERR_IO };
enum { HAS_STREAM = 1, FIXED_SIZE = 2, HAS_HEADER = 4 };

/* A contiguous run in the file holding elements [first, first + count) of its stream. */
typedef struct
{
  uint64_t pos;
  uint32_t first, cap, count;
} Region;

/* A section's record as the directory stores it. */
typedef struct
{
  uint32_t first, last, next, count; /* children, and the next sibling */
  uint32_t type, ver, flags, headerSize;
  uint32_t regionSize, size, readySize, regionCount;
  uint16_t elementSize, segmentAlignmentBit, alignmentBit, reserved;
} SectionRecord;

typedef struct
{
  SectionRecord r;
  char *header;
  Region *regions;
} Section;

typedef struct
{
  char magic[8];
  uint64_t end; /* where the regions end and the directory starts */
  uint32_t sectionCount, reserved;
} Superblock;

typedef struct Data Data;

typedef struct Storage
{
  struct Storage *next;
  int fd, readOnly;
  int64_t start;
  uint64_t end;
  uint32_t sectionCount;
  Section *sections;
  Data *data;
} Storage;

/* A section data handle: its own mappings, one per region, over the section's shared stream. */
struct Data
{
  Data *next;
  Storage *storage;
  uint32_t section, mapCount;
  int readOnly;
  char **maps;
};

static const char Magic[8] = "JBMMS01";
static Storage *ourStorages;

static void *Fail(void **err, int code, const char *message)
{
  ErrorInfo *info = malloc(sizeof *info);
  info->code = code;
  info->message = strdup(message);
  *err = info;
  return NULL;
}

static void *FailIO(void **err)
{
  return Fail(err, ERR_IO, strerror(errno));
}

static uint64_t PageSize(void)
{
  return (uint64_t) sysconf(_SC_PAGESIZE);
}

static int Put(Storage *s, uint64_t *pos, const void *p, size_t n)
{
  int ok = n == 0 || pwrite(s->fd, p, n, s->start + *pos) == (ssize_t) n;
  *pos += n;
  return ok;
}

static int Get(Storage *s, uint64_t *pos, void *p, size_t n)
{
  int ok = n == 0 || pread(s->fd, p, n, s->start + *pos) == (ssize_t) n;
  *pos += n;
  return ok;
}

/* Writes the directory after the regions, then the superblock that points at it. */
static int Flush(Storage *s, void **err)
{
  Superblock super = {{0}, s->end, s->sectionCount, 0};
  uint64_t pos = s->end;
  memcpy(super.magic, Magic, sizeof Magic);
  for (uint32_t i = 0; i < s->sectionCount; i++)
  {
    Section *c = s->sections + i;
    if (!Put(s, &pos, &c->r, sizeof c->r) || !Put(s, &pos, c->header, c->r.headerSize)
        || !Put(s, &pos, c->regions, c->r.regionCount * sizeof(Region)))
      return FailIO(err), 0;
  }
  pos = 0;
  return Put(s, &pos, &super, sizeof super) || FailIO(err);
}

static void Drop(Storage *s)
{
  for (uint32_t i = 0; i < s->sectionCount; i++)
  {
    free(s->sections[i].header);
    free(s->sections[i].regions);
  }
  free(s->sections);
  free(s);
}

static Storage *NewStorage(intptr_t fileHandle, int64_t startPos, int readOnly)
{
  Storage *s = calloc(1, sizeof *s);
  s->fd = (int) fileHandle;
  s->start = startPos;
  s->readOnly = readOnly;
  return s;
}

static Storage *Register(Storage *s)
{
  s->next = ourStorages;
  return ourStorages = s;
}

static Storage *FindStorage(void *handle, void **err)
{
  Storage *s = ourStorages;
  while (s && s != handle)
    s = s->next;
  return s ? s : Fail(err, ERR_HANDLE, "Unknown storage handle");
}

/* The section by id; NullSectionId gives the top-level list where root allows it, and write
   refuses a read-only storage. */
static Section *FindSection(void *handle, uint32_t id, int root, int write, Storage **storage, void **err)
{
  Storage *s = *storage = FindStorage(handle, err);
  if (!s)
    return NULL;
  if (write && s->readOnly)
    return Fail(err, ERR_READONLY, "The storage is read-only");
  if (id == NULL_ID ? !root : id == 0 || id >= s->sectionCount)
    return Fail(err, ERR_SECTION, "Unknown section id");
  return s->sections + (id == NULL_ID ? 0 : id);
}

static uint32_t Describe(Storage *s, uint32_t id, uint32_t *type, uint32_t *ver)
{
  if (id != NULL_ID)
  {
    *type = s->sections[id].r.type;
    *ver = s->sections[id].r.ver;
  }
  return id;
}

static Section *SectionOf(Data *d)
{
  return d->storage->sections + d->section;
}

static Data *FindData(void *handle, void **err)
{
  for (Storage *s = ourStorages; s; s = s->next)
    for (Data *d = s->data; d; d = d->next)
      if (d == handle)
        return d;
  return Fail(err, ERR_HANDLE, "Unknown section data handle");
}

/* The handle, where it may change the stream (and allocate, where alloc is set). */
static Data *FindWritableData(void *handle, int alloc, void **err)
{
  Data *d = FindData(handle, err);
  if (d && d->readOnly)
    return Fail(err, ERR_READONLY, "The section data is read-only");
  if (d && alloc && SectionOf(d)->r.flags & FIXED_SIZE)
    return Fail(err, ERR_RANGE, "The section data has a fixed size");
  return d;
}

static void Unmap(Data *d, uint32_t i)
{
  Section *c = SectionOf(d);
  uint64_t delta = (d->storage->start + c->regions[i].pos) % PageSize();
  munmap(d->maps[i] - delta, delta + (uint64_t) c->regions[i].cap * c->r.elementSize);
  d->maps[i] = NULL;
}

static void ReleaseData(Data *d)
{
  Data **p = &d->storage->data;
  for (uint32_t i = 0; i < d->mapCount; i++)
    if (d->maps[i])
      Unmap(d, i);
  while (*p != d)
    p = &(*p)->next;
  *p = d->next;
  free(d->maps);
  free(d);
}

/* The pointer to element offset of region r, mapping the whole region on first use. */
static void *At(Data *d, Region *r, uint32_t offset, void **err)
{
  Section *c = SectionOf(d);
  uint32_t i = (uint32_t) (r - c->regions);
  if (i >= d->mapCount)
  {
    d->maps = realloc(d->maps, (i + 1) * sizeof(char *));
    memset(d->maps + d->mapCount, 0, (i + 1 - d->mapCount) * sizeof(char *));
    d->mapCount = i + 1;
  }
  if (!d->maps[i])
  {
    uint64_t pos = d->storage->start + r->pos, delta = pos % PageSize();
    char *base = mmap(NULL, delta + (uint64_t) r->cap * c->r.elementSize,
                      d->readOnly ? PROT_READ : PROT_READ | PROT_WRITE, MAP_SHARED, d->storage->fd, pos - delta);
    if (base == MAP_FAILED)
      return FailIO(err);
    d->maps[i] = base + delta;
  }
  return d->maps[i] + (uint64_t) (offset - r->first) * c->r.elementSize;
}

/* The region holding the allocated element at offset. */
static Region *Holding(Data *d, uint32_t offset, void **err)
{
  Section *c = SectionOf(d);
  for (uint32_t i = 0; i < c->r.regionCount; i++)
    if (offset >= c->regions[i].first && offset - c->regions[i].first < c->regions[i].count)
      return c->regions + i;
  return Fail(err, ERR_RANGE, "The offset lies outside what is allocated");
}

/* Appends a region of the preferred size, or of count elements where that is more. */
static Region *Grow(Data *d, uint32_t count, void **err)
{
  Storage *s = d->storage;
  Section *c = SectionOf(d);
  uint64_t align = (uint64_t) 1 << c->r.segmentAlignmentBit, pos, bytes;
  uint32_t cap = c->r.regionSize / c->r.elementSize;
  struct stat st;
  if (align < PageSize())
    align = PageSize();
  if (cap < count)
    cap = count;
  if (cap == 0)
    cap = 1;
  pos = (s->end + align - 1) / align * align;
  bytes = (uint64_t) cap * c->r.elementSize;
  if (fstat(s->fd, &st) || (st.st_size < (off_t) (s->start + pos + bytes) && ftruncate(s->fd, s->start + pos + bytes)))
    return FailIO(err);
  c->regions = realloc(c->regions, ++c->r.regionCount * sizeof(Region));
  s->end = pos + bytes;
  c->regions[c->r.regionCount - 1] = (Region) {pos, c->r.size, cap, 0};
  return c->regions + c->r.regionCount - 1;
}

/* Allocates count elements at the end in one region; max takes what the last region still holds. */
static void *Alloc(void *handle, uint32_t *count, int max, uint32_t *offset, void **err)
{
  Data *d = FindWritableData(handle, 1, err);
  Section *c = d ? SectionOf(d) : NULL;
  Region *r = c && c->r.regionCount ? c->regions + c->r.regionCount - 1 : NULL;
  if (!d)
    return NULL;
  if (!r || r->count == r->cap || (!max && r->cap - r->count < *count))
    r = Grow(d, max ? 1 : *count, err);
  if (!r)
    return NULL;
  if (*count > r->cap - r->count)
    *count = r->cap - r->count;
  *offset = c->r.size;
  r->count += *count;
  c->r.size += *count;
  return At(d, r, *offset, err);
}

void MMSReleaseErrorInfo(ErrorInfo *err)
{
  if (err)
    free(err->message);
  free(err);
}

void *MMSCreateStorage(intptr_t fileHandle, int64_t startPos, void **err)
{
  Storage *s = NewStorage(fileHandle, startPos, 0);
  s->end = PageSize();
  s->sectionCount = 1;
  s->sections = calloc(1, sizeof(Section));
  s->sections[0].r.first = s->sections[0].r.last = s->sections[0].r.next = NULL_ID;
  if (Flush(s, err))
    return Register(s);
  Drop(s);
  return NULL;
}

void *MMSOpenStorage(intptr_t fileHandle, int64_t startPos, int readOnly, void **err)
{
  Storage *s = NewStorage(fileHandle, startPos, readOnly);
  Superblock super;
  uint64_t pos = 0;
  int ok = Get(s, &pos, &super, sizeof super) && memcmp(super.magic, Magic, sizeof Magic) == 0;
  if (ok)
  {
    s->end = pos = super.end;
    s->sections = calloc(super.sectionCount, sizeof(Section));
    for (; ok && s->sectionCount < super.sectionCount; s->sectionCount++)
    {
      Section *c = s->sections + s->sectionCount;
      ok = Get(s, &pos, &c->r, sizeof c->r);
      if (ok && c->r.flags & HAS_HEADER)
        c->header = calloc(1, c->r.headerSize + 1);
      c->regions = ok ? malloc(c->r.regionCount * sizeof(Region) + 1) : NULL;
      ok = ok && Get(s, &pos, c->header, c->r.headerSize) && Get(s, &pos, c->regions, c->r.regionCount * sizeof(Region));
    }
  }
  if (ok)
    return Register(s);
  Drop(s);
  return Fail(err, ERR_FORMAT, "The file holds no storage at this position");
}

void MMSReleaseStorage(void *storage, void **err)
{
  Storage *s = FindStorage(storage, err), **p = &ourStorages;
  if (!s)
    return;
  while (s->data)
    ReleaseData(s->data);
  if (!s->readOnly)
    Flush(s, err);
  while (*p != s)
    p = &(*p)->next;
  *p = s->next;
  Drop(s);
}

int MMSIsStorageReadOnly(void *storage, void **err)
{
  Storage *s = FindStorage(storage, err);
  return s && s->readOnly;
}

void MMSSectionInfo(void *stor, uint32_t sect, uint32_t *type, uint32_t *ver, void **err)
{
  Storage *s;
  if (FindSection(stor, sect, 0, 0, &s, err))
    Describe(s, sect, type, ver);
}

uint32_t MMSSectionFirstChild(void *stor, uint32_t parentSect, uint32_t *listSize, uint32_t *type, uint32_t *ver, void **err)
{
  Storage *s;
  Section *p = FindSection(stor, parentSect, 1, 0, &s, err);
  if (!p)
    return NULL_ID;
  *listSize = p->r.count;
  return Describe(s, p->r.first, type, ver);
}

uint32_t MMSSectionChildAt(void *stor, uint32_t parentSect, uint32_t index, uint32_t *type, uint32_t *ver, void **err)
{
  Storage *s;
  Section *p = FindSection(stor, parentSect, 1, 0, &s, err);
  uint32_t id = p ? p->r.first : NULL_ID;
  for (; id != NULL_ID && index; index--)
    id = s->sections[id].r.next;
  return id == NULL_ID ? id : Describe(s, id, type, ver);
}

uint32_t MMSSectionNext(void *stor, uint32_t sect, uint32_t *type, uint32_t *ver, void **err)
{
  Storage *s;
  Section *c = FindSection(stor, sect, 0, 0, &s, err);
  return c ? Describe(s, c->r.next, type, ver) : NULL_ID;
}

uint32_t MMSCreateSection(void *stor, uint32_t parentSect, uint32_t type, uint32_t ver, void **err)
{
  Storage *s;
  Section *p = FindSection(stor, parentSect, 1, 1, &s, err), *c;
  uint32_t id, parent;
  if (!p)
    return NULL_ID;
  parent = (uint32_t) (p - s->sections);
  id = s->sectionCount++;
  s->sections = realloc(s->sections, s->sectionCount * sizeof(Section));
  c = s->sections + id;
  p = s->sections + parent;
  memset(c, 0, sizeof *c);
  c->r.first = c->r.last = c->r.next = NULL_ID;
  c->r.type = type;
  c->r.ver = ver;
  if (p->r.count++)
    s->sections[p->r.last].r.next = id;
  else
    p->r.first = id;
  p->r.last = id;
  return id;
}

void *MMSSectionCreateHeader(void *stor, uint32_t sect, uint32_t size, void **err)
{
  Storage *s;
  Section *c = FindSection(stor, sect, 0, 1, &s, err);
  if (!c)
    return NULL;
  if (c->r.flags & HAS_HEADER)
    return Fail(err, ERR_ARGUMENT, "The section already has a header");
  c->r.flags |= HAS_HEADER;
  c->r.headerSize = size;
  return c->header = calloc(1, size + 1);
}

void *MMSSectionGetHeader(void *stor, uint32_t sect, uint32_t *size, void **err)
{
  Storage *s;
  Section *c = FindSection(stor, sect, 0, 0, &s, err);
  *size = c ? c->r.headerSize : 0;
  return c ? c->header : NULL;
}

void *MMSSectionDataEx(void *stor, uint32_t sect, uint16_t elementSize, uint16_t segmentAlignmentBit, uint16_t alignmentBit,
                       uint32_t preferredRegionSize, int readOnly, void **err)
{
  Storage *s;
  Section *c = FindSection(stor, sect, 0, 0, &s, err);
  Data *d;
  if (!c)
    return NULL;
  if (!(c->r.flags & HAS_STREAM))
  {
    c->r.flags |= HAS_STREAM;
    c->r.elementSize = elementSize ? elementSize : 1;
    c->r.segmentAlignmentBit = segmentAlignmentBit;
    c->r.alignmentBit = alignmentBit;
    c->r.regionSize = preferredRegionSize ? preferredRegionSize : DEFAULT_REGION_SIZE;
  }
  else if (elementSize && elementSize != c->r.elementSize)
    return Fail(err, ERR_ARGUMENT, "The section data has another element size");
  d = calloc(1, sizeof *d);
  d->storage = s;
  d->section = (uint32_t) (c - s->sections);
  d->readOnly = readOnly || s->readOnly;
  d->next = s->data;
  return s->data = d;
}

void *MMSSectionData(void *stor, uint32_t sect, int readOnly, void **err)
{
  return MMSSectionDataEx(stor, sect, 0, 0, 0, 0, readOnly, err);
}

void MMSReleaseSectionData(void *stor, void *data, void **err)
{
  Data *d = FindData(data, err);
  if (d && d->storage != stor)
    Fail(err, ERR_HANDLE, "The section data belongs to another storage");
  else if (d)
    ReleaseData(d);
}

int MMSSectionDataIsFixedSized(void *data, void **err)
{
  Data *d = FindData(data, err);
  return d && SectionOf(d)->r.flags & FIXED_SIZE;
}

void MMSSectionDataFixSize(void *data, void **err)
{
  Data *d = FindWritableData(data, 0, err);
  if (d)
    SectionOf(d)->r.flags |= FIXED_SIZE;
}

void *MMSSectionDataAlloc(void *data, uint32_t count, uint32_t *offset, void **err)
{
  return Alloc(data, &count, 0, offset, err);
}

void *MMSSectionDataAllocMax(void *data, uint32_t *count, uint32_t *offset, void **err)
{
  return Alloc(data, count, 1, offset, err);
}

void *MMSSectionDataTake(void *data, uint32_t *offset, uint32_t count, void **err)
{
  Data *d = FindData(data, err);
  Region *r = d ? Holding(d, *offset, err) : NULL;
  if (r && *offset - r->first + (uint64_t) count > r->count)
    return Fail(err, ERR_RANGE, "The elements lie outside one allocated region");
  return r ? At(d, r, *offset, err) : NULL;
}

void *MMSSectionDataTakeMax(void *data, uint32_t *offset, uint32_t *count, void **err)
{
  Data *d = FindData(data, err);
  Region *r = d ? Holding(d, *offset, err) : NULL;
  if (r && *count > r->first + r->count - *offset)
    *count = r->first + r->count - *offset;
  return r ? At(d, r, *offset, err) : NULL;
}

void *MMSSectionDataTakeAllocMax(void *data, uint32_t *offset, uint32_t *count, void **err)
{
  Data *d = FindData(data, err);
  if (!d)
    return NULL;
  if (*offset == SectionOf(d)->r.size)
    return Alloc(data, count, 1, offset, err);
  return MMSSectionDataTakeMax(data, offset, count, err);
}

void *MMSSectionDataTakeBackMax(void *data, uint32_t *offset, uint32_t *count, void **err)
{
  Data *d = FindData(data, err);
  Region *r = d ? Holding(d, *offset - 1, err) : NULL;
  if (!r)
    return NULL;
  *count = *offset - r->first > *count ? *count : *offset - r->first;
  *offset -= *count;
  return At(d, r, *offset, err);
}

void *MMSSectionDataTakePage(void *data, uint32_t *offset, uint32_t *count, void **err)
{
  Data *d = FindData(data, err);
  Region *r = d ? Holding(d, *offset, err) : NULL;
  if (!r)
    return NULL;
  *offset = r->first;
  *count = r->count;
  return At(d, r, *offset, err);
}

uint32_t MMSSectionDataSize(void *data, void **err)
{
  Data *d = FindData(data, err);
  return d ? SectionOf(d)->r.size : 0;
}

uint32_t MMSSectionDataReadySize(void *data, void **err)
{
  Data *d = FindData(data, err);
  return d ? SectionOf(d)->r.readySize : 0;
}

int MMSSectionDataSetReady(void *data, uint32_t offset, void **err)
{
  Data *d = FindWritableData(data, 0, err);
  Section *c = d ? SectionOf(d) : NULL;
  if (!c || offset <= c->r.readySize || offset > c->r.size)
    return 0;
  c->r.readySize = offset;
  return 1;
}

int MMSSectionDataUnmapRange(void *data, uint32_t start, uint32_t end, void **err)
{
  Data *d = FindData(data, err);
  int any = 0;
  for (uint32_t i = 0; d && i < d->mapCount; i++)
  {
    Region *r = SectionOf(d)->regions + i;
    if (d->maps[i] && r->first >= start && (uint64_t) r->first + r->count <= end)
    {
      Unmap(d, i);
      any = 1;
    }
  }
  return any;
}

int MMSSectionDataUnmapTo(void *data, uint32_t offset, void **err)
{
  return MMSSectionDataUnmapRange(data, 0, offset, err);
}

uint16_t MMSSectionDataElementSize(void *data, void **err)
{
  Data *d = FindData(data, err);
  return d ? SectionOf(d)->r.elementSize : 0;
}
