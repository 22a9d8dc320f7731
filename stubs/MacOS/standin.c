/* Stand-in for the C functions that the program imports from /System/Library/Frameworks/...
 * (IOKit power sources and assertions, CoreFoundation, CoreGraphics, ApplicationServices).
 * This machine has no battery, and every assertion and permission is granted. */
#include <stdint.h>

static int blob;
static uint32_t naechste = 1;

/* IOKit power sources: a blob exists, but it lists no power source. */
void *IOPSCopyPowerSourcesInfo(void) { return &blob; }
void *IOPSCopyPowerSourcesList(void *b) { (void)b; return 0; }
void *IOPSGetPowerSourceDescription(void *b, void *q) { (void)b; (void)q; return 0; }

/* CoreFoundation: nothing here is reference-counted. */
void CFRelease(void *o) { (void)o; }

/* IOKit power assertions: each gets a new id. */
int IOPMAssertionCreateWithName(void *art, uint32_t stufe, void *name, uint32_t *kennung)
{ (void)art; (void)stufe; (void)name; *kennung = __atomic_fetch_add(&naechste, 1, __ATOMIC_SEQ_CST); return 0; }
int IOPMAssertionDeclareUserActivity(void *name, int art, uint32_t *kennung)
{ (void)name; (void)art; if (*kennung == 0) *kennung = __atomic_fetch_add(&naechste, 1, __ATOMIC_SEQ_CST); return 0; }
int IOPMAssertionRelease(uint32_t kennung) { (void)kennung; return 0; }

/* CoreGraphics: no key is held down on this machine's keyboard. */
unsigned char CGEventSourceKeyState(int state, unsigned short taste) { (void)state; (void)taste; return 0; }

/* ApplicationServices: the accessibility permission is granted. */
unsigned char AXIsProcessTrusted(void) { return 1; }

/* CoreGraphics: screen recording is permitted. */
unsigned char CGPreflightScreenCaptureAccess(void) { return 1; }
