/* Stand-in for the Windows hotkey service of user32.dll: RegisterHotKey and UnregisterHotKey only.
   Mono resolves user32.dll to libuser32.so beside the exe. Registrations are kept per window and id;
   a combination that another registration holds is refused, as Windows does. */
#include <stdint.h>

#define MOD_NOREPEAT 0x4000
#define MAX_HOTKEYS 256

static struct { void *hwnd; int id; int modifiers; int vk; int used; } hotkeys[MAX_HOTKEYS];

int UnregisterHotKey(void *hwnd, int id)
{
    for (int i = 0; i < MAX_HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i].used = 0;
            return 1;
        }
    return 0;
}

int RegisterHotKey(void *hwnd, int id, int modifiers, int vk)
{
    modifiers &= ~MOD_NOREPEAT;
    for (int i = 0; i < MAX_HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].modifiers == modifiers && hotkeys[i].vk == vk
            && !(hotkeys[i].hwnd == hwnd && hotkeys[i].id == id))
            return 0;
    UnregisterHotKey(hwnd, id);
    for (int i = 0; i < MAX_HOTKEYS; i++)
        if (!hotkeys[i].used) {
            hotkeys[i].hwnd = hwnd; hotkeys[i].id = id; hotkeys[i].modifiers = modifiers; hotkeys[i].vk = vk; hotkeys[i].used = 1;
            return 1;
        }
    return 0;
}
