/* Stand-in for Windows' user32.dll under Mono: built as libuser32.so beside
 * openRouterGUI.exe, where DllImport("user32.dll") finds it. Only the entry
 * points the program imports; each succeeds and does nothing. There is no
 * Windows window manager here, so no hotkey ever fires and no window is
 * restored or raised through these calls. */
#include <stdint.h>

typedef void *HWND;

int IsIconic(HWND hwnd) { (void)hwnd; return 0; }
int ShowWindow(HWND hwnd, int cmd) { (void)hwnd; (void)cmd; return 1; }
int SetForegroundWindow(HWND hwnd) { (void)hwnd; return 1; }
int AllowSetForegroundWindow(int process_id) { (void)process_id; return 1; }
int RegisterHotKey(HWND hwnd, int id, uint32_t modifiers, uint32_t vk) { (void)hwnd; (void)id; (void)modifiers; (void)vk; return 1; }
int UnregisterHotKey(HWND hwnd, int id) { (void)hwnd; (void)id; return 1; }
short GetKeyState(int vk) { (void)vk; return 0; }
int DestroyIcon(void *icon) { (void)icon; return 1; }
intptr_t SendMessage(HWND hwnd, int msg, intptr_t wparam, const void *lparam) { (void)hwnd; (void)msg; (void)wparam; (void)lparam; return 0; }
intptr_t SendMessageW(HWND hwnd, int msg, intptr_t wparam, const void *lparam) { return SendMessage(hwnd, msg, wparam, lparam); }
