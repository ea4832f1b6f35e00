/* Stand-in for AutoCAD's native entry points (acad.exe, acdb18.dll) that the Telrarex plug-in P/Invokes.
   Mono's dllmap (Telrarex.dll.config) sends those names here; each function forwards to the managed
   stand-in (stubs/AutoCAD/NativeHost.cs), which registers its callbacks when the host starts. */
#include <stdint.h>
#include <stddef.h>

static void *cb[8];

void acadstub_register(int slot, void *fn) { if (slot >= 0 && slot < 8) cb[slot] = fn; }

/* acad.exe */
int acedGetCurrentColors(uint32_t *settings) { return cb[0] ? ((int (*)(uint32_t *))cb[0])(settings) : 0; }
int acedEditMTextInteractive(void *mtext, int useNewUI, int allowTabs) { return cb[1] ? ((int (*)(void *, int, int))cb[1])(mtext, useNewUI, allowTabs) : -1; }

/* acdb18.dll: AcDmUtil arrow blocks */
int isBuiltInArrow(const uint16_t *name) { return cb[2] ? ((int (*)(const uint16_t *))cb[2])(name) : 0; }
uint16_t *arrowName(const uint16_t *name) { return cb[3] ? ((uint16_t *(*)(const uint16_t *))cb[3])(name) : NULL; }
uint16_t *globalArrowName(const uint16_t *name) { return cb[4] ? ((uint16_t *(*)(const uint16_t *))cb[4])(name) : NULL; }
uint16_t *globalArrowNameById(void *id) { return cb[5] ? ((uint16_t *(*)(void *))cb[5])(id) : NULL; }
int getArrowId(const uint16_t *name, void **id, void *db) { return cb[6] ? ((int (*)(const uint16_t *, void **, void *))cb[6])(name, id, db) : 5; }
int findArrowId(const uint16_t *name, void **id, void *db) { return cb[7] ? ((int (*)(const uint16_t *, void **, void *))cb[7])(name, id, db) : 5; }
