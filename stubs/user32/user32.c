/*
 * user32.c - a stand-in for user32.dll's PeekMessage and MapVirtualKey, so the game can
 * run under Mono on Linux.  Build:  gcc -shared -fPIC -o libuser32.so user32.c
 * (also copied as libUser32.so, since the C# side imports both "user32.dll" and "User32.dll").
 */
#include <stdint.h>
#include <string.h>

/* Same layout as NativeMethods.Message: hWnd, msg, wParam, lParam, time, Point p. */
typedef struct {
    void *hWnd;
    uint32_t msg;
    intptr_t wParam;
    intptr_t lParam;
    uint32_t time;
    int32_t x, y;
} Message;

/* Answers "no message" (0) and "a message is waiting" (1) in turn, so an idle loop
 * `while (IsIdle) draw;` draws one frame and then hands control back. */
int PeekMessage(Message *msg, void *hWnd, uint32_t min, uint32_t max, uint32_t flags)
{
    static int waiting = 1;
    (void)hWnd; (void)min; (void)max; (void)flags;
    if (msg) memset(msg, 0, sizeof *msg);
    waiting = !waiting;
    return waiting;
}

int PeekMessageW(Message *msg, void *hWnd, uint32_t min, uint32_t max, uint32_t flags)
{
    return PeekMessage(msg, hWnd, min, max, flags);
}

int PeekMessageA(Message *msg, void *hWnd, uint32_t min, uint32_t max, uint32_t flags)
{
    return PeekMessage(msg, hWnd, min, max, flags);
}

/* Type 0 (virtual key to scan code) only; set-1 scan codes. Anything else gives 0. */
uint32_t MapVirtualKey(uint32_t code, uint32_t type)
{
    static const uint8_t letters[26] = {
        0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32, /* A-M */
        0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C  /* N-Z */
    };
    static const uint8_t digits[10] = {
        0x0B, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A /* 0-9 */
    };
    static const uint8_t arrows[4] = { 0x4B, 0x48, 0x4D, 0x50 }; /* left, up, right, down */

    if (type != 0) return 0;
    if (code >= 0x41 && code <= 0x5A) return letters[code - 0x41];
    if (code >= 0x30 && code <= 0x39) return digits[code - 0x30];
    if (code >= 0x25 && code <= 0x28) return arrows[code - 0x25];
    switch (code) {
    case 0x0D: return 0x1C; /* Return */
    case 0x1B: return 0x01; /* Escape */
    case 0x09: return 0x0F; /* Tab */
    case 0x08: return 0x0E; /* Backspace */
    case 0x20: return 0x39; /* Space */
    default:   return 0;
    }
}
