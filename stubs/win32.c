/* Stand-in for Windows (user32, kernel32, shell32, comctl32), so that the launcher runs on Linux.
 * One library that exports the functions src/Native.cs declares, with the same layouts, reached
 * under user32.dll.so, kernel32.dll.so, shell32.dll.so and comctl32.dll.so (links to one file, so
 * they share one state). The user's clicks are lines typed on standard input (dblclick, rclick,
 * taskbar, close, endsession; while a menu or a dialog is up, the number of the chosen item);
 * what a user would see is printed on standard output, one line each. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef intptr_t (*WNDPROC)(HANDLE, uint32_t, intptr_t, intptr_t);

typedef struct { HANDLE hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; int32_t x, y; } MSG;
typedef struct {
	uint32_t cbSize, style; WNDPROC lpfnWndProc; int32_t cbClsExtra, cbWndExtra;
	HANDLE hInstance, hIcon, hCursor, hbrBackground; const WCHAR *lpszMenuName, *lpszClassName; HANDLE hIconSm;
} WNDCLASSEXW;
typedef struct {
	uint32_t cbSize; HANDLE hWnd; uint32_t uID, uFlags, uCallbackMessage; HANDLE hIcon; WCHAR szTip[128];
	uint32_t dwState, dwStateMask; WCHAR szInfo[256]; uint32_t uTimeout; WCHAR szInfoTitle[64];
	uint32_t dwInfoFlags; uint8_t guidItem[16]; HANDLE hBalloonIcon;
} NOTIFYICONDATAW;
typedef struct {
	uint32_t cb; WCHAR *lpReserved, *lpDesktop, *lpTitle;
	uint32_t dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
	uint16_t wShowWindow, cbReserved2; void *lpReserved2; HANDLE hStdInput, hStdOutput, hStdError;
} STARTUPINFOW;
typedef struct { HANDLE hProcess, hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;
#pragma pack(push, 1)
typedef struct { int32_t nButtonID; const WCHAR *pszButtonText; } TASKDIALOG_BUTTON;
/* Only the leading fields, the ones read here. */
typedef struct {
	uint32_t cbSize; HANDLE hwndParent, hInstance; int32_t dwFlags, dwCommonButtons;
	const WCHAR *pszWindowTitle; HANDLE hMainIcon; const WCHAR *pszMainInstruction, *pszContent;
	uint32_t cButtons; const TASKDIALOG_BUTTON *pButtons;
} TASKDIALOGCONFIG;
#pragma pack(pop)

enum { WM_QUIT = 0x12, WM_CLOSE = 0x10, WM_ENDSESSION = 0x16, WM_COMMAND = 0x111,
	WM_LBUTTONDBLCLK = 0x203, WM_RBUTTONUP = 0x205, NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2,
	NIF_TIP = 0x04, NIF_INFO = 0x10, NIF_GUID = 0x20, MF_SEPARATOR = 0x800, STARTF_USESTDHANDLES = 0x100,
	CREATE_NEW_PROCESS_GROUP = 0x200, CTRL_BREAK_EVENT = 1, IDCANCEL = 2, MAX = 32 };

static pthread_mutex_t lk = PTHREAD_MUTEX_INITIALIZER, out = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static struct { char name[64]; WNDPROC proc; } classes[MAX];
static WNDPROC windows[MAX];
static char messages[MAX][64];
static MSG queue[256];
static int head, count, quit, reading, asking, answer, input_ended;
static NOTIFYICONDATAW icon;
static int icon_there;
static char opened[1024];
typedef struct { int n; uint32_t ids[MAX]; char text[MAX][128]; } MENU;

/* UTF-16 to UTF-8, at most len units (or up to the terminator). */
static char *utf8(const WCHAR *s, int len, char *buf, size_t size)
{
	size_t o = 0;
	for (int i = 0; s && i < len && s[i] && o + 4 < size; i++) {
		unsigned c = s[i];
		if (c < 0x80) buf[o++] = c;
		else if (c < 0x800) { buf[o++] = 0xC0 | c >> 6; buf[o++] = 0x80 | (c & 63); }
		else { buf[o++] = 0xE0 | c >> 12; buf[o++] = 0x80 | (c >> 6 & 63); buf[o++] = 0x80 | (c & 63); }
	}
	buf[o] = 0;
	return buf;
}
#define U8(s, buf) utf8(s, INT32_MAX, buf, sizeof buf)

static void say(const char *fmt, ...)
{
	va_list args;
	va_start(args, fmt);
	pthread_mutex_lock(&out);
	vprintf(fmt, args);
	putchar('\n');
	fflush(stdout);
	pthread_mutex_unlock(&out);
	va_end(args);
}

int PostMessageW(HANDLE hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
	pthread_mutex_lock(&lk);
	int ok = count < 256;
	if (ok) queue[(head + count++) % 256] = (MSG){ hwnd, msg, wParam, lParam };
	pthread_cond_broadcast(&cv);
	pthread_mutex_unlock(&lk);
	return ok;
}

static void post_to_all(uint32_t msg, intptr_t wParam)
{
	for (int i = 0; i < MAX; i++)
		if (windows[i]) PostMessageW((HANDLE)(intptr_t)(i + 1), msg, wParam, 0);
}

uint32_t RegisterWindowMessageW(const WCHAR *name)
{
	char text[64];
	U8(name, text);
	pthread_mutex_lock(&lk);
	int i = 0;
	while (i < MAX - 1 && messages[i][0] && strcmp(messages[i], text)) i++;
	strcpy(messages[i], text);
	pthread_mutex_unlock(&lk);
	return 0xC000 + i;
}

/* Shows a menu or dialog and waits for the next typed line: the chosen number, 0 for none. */
static int choose(int n, const char *shown)
{
	pthread_mutex_lock(&lk);
	asking = 1;
	pthread_mutex_unlock(&lk);
	say("%s", shown);
	pthread_mutex_lock(&lk);
	while (asking && !input_ended) pthread_cond_wait(&cv, &lk);
	int k = asking ? 0 : answer;
	asking = 0;
	pthread_mutex_unlock(&lk);
	return k >= 1 && k <= n ? k : 0;
}

static void *read_input(void *unused)
{
	char line[256];
	while (fgets(line, sizeof line, stdin)) {
		line[strcspn(line, "\r\n")] = 0;
		pthread_mutex_lock(&lk);
		int took = asking;
		if (took) { answer = atoi(line); asking = 0; pthread_cond_broadcast(&cv); }
		pthread_mutex_unlock(&lk);
		if (took) continue;
		int click = !strcmp(line, "dblclick") ? WM_LBUTTONDBLCLK : !strcmp(line, "rclick") ? WM_RBUTTONUP : 0;
		if (click && icon_there) PostMessageW(icon.hWnd, icon.uCallbackMessage, icon.uID, click);
		else if (click) say("no tray icon to click");
		else if (!strcmp(line, "taskbar")) {
			/* Explorer restarted: its icons are gone until their programs add them again. */
			if (icon_there) say("tray: icon gone (Explorer restarted)");
			icon_there = 0;
			const WCHAR name[] = u"TaskbarCreated";
			post_to_all(RegisterWindowMessageW(name), 0);
		}
		else if (!strcmp(line, "close")) post_to_all(WM_CLOSE, 0);
		else if (!strcmp(line, "endsession")) post_to_all(WM_ENDSESSION, 1);
		else if (line[0]) say("unknown command: %s (dblclick, rclick, taskbar, close, endsession)", line);
	}
	pthread_mutex_lock(&lk);
	input_ended = 1;
	pthread_cond_broadcast(&cv);
	pthread_mutex_unlock(&lk);
	return NULL;
}

uint16_t RegisterClassExW(const WNDCLASSEXW *c)
{
	char name[64];
	U8(c->lpszClassName, name);
	for (int i = 0; i < MAX; i++)
		if (!classes[i].proc) {
			strcpy(classes[i].name, name);
			classes[i].proc = c->lpfnWndProc;
			return i + 1;
		} else if (!strcmp(classes[i].name, name)) break;
	return 0;
}

HANDLE CreateWindowExW(uint32_t exStyle, const WCHAR *className, const WCHAR *title, uint32_t style,
	int x, int y, int w, int h, HANDLE parent, HANDLE menu, HANDLE instance, void *param)
{
	char name[64];
	U8(className, name);
	for (int i = 0; i < MAX; i++)
		if (classes[i].proc && !strcmp(classes[i].name, name))
			for (int k = 0; k < MAX; k++)
				if (!windows[k]) {
					windows[k] = classes[i].proc;
					pthread_t reader;
					if (!reading++ && !pthread_create(&reader, NULL, read_input, NULL)) pthread_detach(reader);
					return (HANDLE)(intptr_t)(k + 1);
				}
	errno = 1407; /* ERROR_CANNOT_FIND_WND_CLASS */
	return NULL;
}

static WNDPROC window(HANDLE hwnd)
{
	intptr_t k = (intptr_t)hwnd - 1;
	return k >= 0 && k < MAX ? windows[k] : NULL;
}

int DestroyWindow(HANDLE hwnd)
{
	if (!window(hwnd)) return 0;
	windows[(intptr_t)hwnd - 1] = NULL;
	return 1;
}

intptr_t DefWindowProcW(HANDLE hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam) { return 0; }

int GetMessageW(MSG *msg, HANDLE hwnd, uint32_t min, uint32_t max)
{
	pthread_mutex_lock(&lk);
	while (!count && !quit) pthread_cond_wait(&cv, &lk);
	int got = count > 0;
	if (got) { *msg = queue[head]; head = (head + 1) % 256; count--; }
	else { quit = 0; *msg = (MSG){ NULL, WM_QUIT }; }
	pthread_mutex_unlock(&lk);
	return got;
}

int TranslateMessage(const MSG *msg) { return 0; }

intptr_t DispatchMessageW(const MSG *msg)
{
	WNDPROC proc = window(msg->hwnd);
	return proc ? proc(msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0;
}

void PostQuitMessage(int code)
{
	pthread_mutex_lock(&lk);
	quit = 1;
	pthread_cond_broadcast(&cv);
	pthread_mutex_unlock(&lk);
}

HANDLE CreatePopupMenu(void) { return calloc(1, sizeof(MENU)); }

int AppendMenuW(MENU *menu, uint32_t flags, uintptr_t id, const WCHAR *text)
{
	if (flags & MF_SEPARATOR) return 1;
	if (menu->n == MAX) return 0;
	menu->ids[menu->n] = id;
	U8(text, menu->text[menu->n]);
	menu->n++;
	return 1;
}

int SetMenuDefaultItem(MENU *menu, uint32_t item, uint32_t byPosition) { return 1; }
int SetForegroundWindow(HANDLE hwnd) { return window(hwnd) != NULL; }
int GetCursorPos(int32_t *point) { point[0] = point[1] = 0; return 1; }
int DestroyMenu(MENU *menu) { free(menu); return 1; }

/* The chosen item reaches the owner window as WM_COMMAND, as without TPM_RETURNCMD. */
int TrackPopupMenuEx(MENU *menu, uint32_t flags, int x, int y, HANDLE hwnd, void *params)
{
	char line[MAX * 132] = "menu:";
	for (int i = 0; i < menu->n; i++)
		sprintf(line + strlen(line), "%s %d %s", i ? " |" : "", i + 1, menu->text[i]);
	int k = choose(menu->n, line);
	if (k) PostMessageW(hwnd, WM_COMMAND, menu->ids[k - 1], 0);
	return 1;
}

int MessageBoxW(HANDLE hwnd, const WCHAR *text, const WCHAR *caption, uint32_t type)
{
	char a[256], b[4096];
	say("message box \"%s\": %s [1 OK]", U8(caption, a), U8(text, b));
	return 1; /* IDOK */
}

int TaskDialogIndirect(const TASKDIALOGCONFIG *c, int *button, int *radio, int *checked)
{
	char a[256], b[512], d[4096], line[8192];
	snprintf(line, sizeof line, "dialog \"%s\": %s — %s", U8(c->pszWindowTitle, a),
		U8(c->pszMainInstruction, b), U8(c->pszContent, d));
	for (uint32_t i = 0; i < c->cButtons; i++)
		snprintf(line + strlen(line), sizeof line - strlen(line), " [%u %s]", i + 1, U8(c->pButtons[i].pszButtonText, a));
	int k = c->cButtons >= 2 ? choose(c->cButtons, line) : (say("%s", line), c->cButtons);
	if (button) *button = k ? c->pButtons[k - 1].nButtonID : IDCANCEL;
	return 0; /* S_OK */
}

/* One tray icon, identified by its GUID or by window and id, as the flags say. */
int Shell_NotifyIconW(int message, const NOTIFYICONDATAW *d)
{
	char tip[512], info[1024], title[256];
	pthread_mutex_lock(&lk);
	int same = icon_there && (d->uFlags & NIF_GUID ? !memcmp(d->guidItem, icon.guidItem, 16)
		: d->hWnd == icon.hWnd && d->uID == icon.uID);
	int ok = message == NIM_ADD ? !icon_there : same;
	if (ok && message == NIM_ADD) { icon = *d; icon_there = 1; }
	if (ok && message == NIM_DELETE) icon_there = 0;
	pthread_mutex_unlock(&lk);
	utf8(d->szTip, 128, tip, sizeof tip);
	if (ok && message == NIM_ADD) say("tray: icon added, tooltip: %s", tip);
	if (ok && message == NIM_DELETE) say("tray: icon removed");
	if (ok && message == NIM_MODIFY && d->uFlags & NIF_TIP) say("tray: tooltip: %s", tip);
	if (ok && message == NIM_MODIFY && d->uFlags & NIF_INFO)
		say("tray: balloon \"%s\": %s", utf8(d->szInfoTitle, 64, title, sizeof title), utf8(d->szInfo, 256, info, sizeof info));
	return ok;
}

/* No icons are drawn here: one placeholder handle for each size. */
uint32_t ExtractIconExW(const WCHAR *file, int index, HANDLE *large, HANDLE *small, uint32_t n)
{
	*large = *small = (HANDLE)1;
	return 1;
}

HANDLE GetModuleHandleW(const WCHAR *name) { return name ? NULL : (HANDLE)&icon; }

HANDLE CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
	uint32_t flags, HANDLE templ)
{
	char path[4096];
	int fd = open(U8(name, path), O_WRONLY | O_APPEND | O_CREAT | O_CLOEXEC, 0644);
	if (fd >= (int)sizeof opened) { close(fd); fd = -1; errno = EMFILE; }
	if (fd >= 0) opened[fd] = 1;
	return (HANDLE)(intptr_t)fd;
}

int CloseHandle(HANDLE h)
{
	intptr_t fd = (intptr_t)h;
	if (fd < 0 || fd >= (intptr_t)sizeof opened || !opened[fd]) return 0;
	opened[fd] = 0;
	return close(fd) == 0;
}

static void *reap(void *pid)
{
	waitpid((pid_t)(intptr_t)pid, NULL, 0);
	return NULL;
}

/* The command line is split at blanks outside quotes; argv[0] is the program less ".exe". */
int CreateProcessW(const WCHAR *app, WCHAR *commandLine, void *pa, void *ta, int inherit, uint32_t flags,
	void *environment, const WCHAR *directory, const STARTUPINFOW *si, PROCESS_INFORMATION *pi)
{
	char line[8192], dir[4096], *argv[64], *o = line;
	int argc = 0;
	U8(commandLine, line);
	for (char *p = line; *p && argc < 63;) {
		if (*p == ' ') { p++; continue; }
		argv[argc++] = o;
		for (int quoted = 0; *p && (quoted || *p != ' '); p++)
			if (*p == '"') quoted = !quoted; else *o++ = *p;
		if (*p) p++;
		*o++ = 0;
	}
	argv[argc] = NULL;
	if (!argc) { errno = ENOENT; return 0; }
	char *program = strdup(argv[0]), *dot = strrchr(argv[0], '.');
	if (dot && !strcmp(dot, ".exe")) *dot = 0;
	posix_spawn_file_actions_t actions;
	posix_spawnattr_t attr;
	sigset_t none;
	sigemptyset(&none);
	posix_spawn_file_actions_init(&actions);
	posix_spawnattr_init(&attr);
	posix_spawnattr_setsigmask(&attr, &none);
	posix_spawnattr_setflags(&attr, POSIX_SPAWN_SETSIGMASK | (flags & CREATE_NEW_PROCESS_GROUP ? POSIX_SPAWN_SETPGROUP : 0));
	posix_spawn_file_actions_addopen(&actions, 0, "/dev/null", O_RDONLY, 0);
	if (si->dwFlags & STARTF_USESTDHANDLES) {
		posix_spawn_file_actions_adddup2(&actions, (int)(intptr_t)si->hStdOutput, 1);
		posix_spawn_file_actions_adddup2(&actions, (int)(intptr_t)si->hStdError, 2);
	}
	if (directory) posix_spawn_file_actions_addchdir_np(&actions, U8(directory, dir));
	extern char **environ;
	pid_t pid;
	int error = posix_spawn(&pid, program, &actions, &attr, argv, environ);
	posix_spawn_file_actions_destroy(&actions);
	posix_spawnattr_destroy(&attr);
	free(program);
	if (error) { errno = error; return 0; }
	*pi = (PROCESS_INFORMATION){ NULL, NULL, pid, pid };
	pthread_t reaper;
	if (!pthread_create(&reaper, NULL, reap, (void *)(intptr_t)pid)) pthread_detach(reaper);
	return 1;
}

int FreeConsole(void) { return 1; }
int AttachConsole(int pid) { return kill(pid, 0) == 0; }
int SetConsoleCtrlHandler(void *handler, int add) { return 1; }
int GenerateConsoleCtrlEvent(uint32_t event, int group) { return event == CTRL_BREAK_EVENT && kill(-group, SIGINT) == 0; }
