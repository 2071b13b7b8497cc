/*
 * Stand-in for user32.dll: the speech program's window as the plug-in sees it. Built to
 * libuser32.so beside Plugin_Eita.dll, where Mono binds DllImport("user32.dll") to it.
 *
 * A window titled T (詠太, 詠太2 ... 詠太12) is open while a file named T exists in the folder
 * $USER32_STUB_DIR (default /tmp/user32-stub). Its tree: an AfxMDIFrame140 frame holding an Edit and
 * a #32770 dialog (for 詠太5 both sit right under the main window); the dialog's items by id. Pressing
 * play appends "voice speed tone text" as one line to the window's file. The edit is never read-only.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define TITLES 12
#define MAIN 1
#define AFX 2
#define EDIT 3
#define DLG 4
#define PLAY 1009
#define SPEAKER 1000
#define TONE_LOW 1036

#define WM_COMMAND 0x0111
#define WM_LBUTTONDOWN 0x0201
#define WM_LBUTTONUP 0x0202
#define TBM_GETPOS 0x0400
#define TBM_SETPOS 0x0405
#define EM_SETSEL 0x00B1
#define EM_REPLACESEL 0x00C2
#define CB_GETCOUNT 0x0146
#define CB_GETCURSEL 0x0147
#define CB_SETCURSEL 0x014E
#define CBN_SELCHANGE 1

typedef int32_t (*EnumProc)(intptr_t window, intptr_t parameter);

/* combo: the combo's selection; voice: the one the dialog took on CBN_SELCHANGE. */
static struct Window
{
	int open, combo, voice, speed, tone, pressed, selStart, selEnd;
	char text[4096];
} windows[TITLES];

static const int items[] = { 1000, 1001, 1002, 1009, 1010, 1036, 1037, 1038 };
static const char *classes[] = { NULL, NULL, "AfxMDIFrame140", "Edit", "#32770" };
static const char *tones[] = { "low", "mid", "high" };
static const char *voices[3][5] = {
	{ "みさき", "さやか", "翔", "Julie" },
	{ "アキラ", "みさき", "さやか", "Julie" },
	{ "アキラ", "みさき", "理沙", "たける", "Julie" } };

/* Handles are ((title index + 1) << 16) | part, where a part is MAIN ... DLG or a dialog item's id. */
static int TitleOf(intptr_t handle) { return (int)(handle >> 16) - 1; }
static int PartOf(intptr_t handle) { return (int)(handle & 0xFFFF); }
static intptr_t Handle(int title, int part) { return (intptr_t)(title + 1) << 16 | part; }
static int Family(int title) { return title + 1 < 9 ? 0 : title + 1 < 11 ? 1 : 2; }
static int VoiceCount(int title) { return Family(title) == 2 ? 5 : 4; }

static const char *Path(int title)
{
	static char path[1024];
	const char *dir = getenv("USER32_STUB_DIR");
	if (!dir || !*dir)
		dir = "/tmp/user32-stub";
	if (title == 0)
		snprintf(path, sizeof path, "%s/詠太", dir);
	else
		snprintf(path, sizeof path, "%s/詠太%d", dir, title + 1);
	return path;
}

/* The window behind a handle, or NULL when there is none or it is closed. */
static struct Window *Find(intptr_t handle)
{
	int title = TitleOf(handle);
	if (title < 0 || title >= TITLES || access(Path(title), F_OK) != 0)
		return NULL;
	return &windows[title];
}

static void Speak(int title)
{
	struct Window *w = &windows[title];
	int fd = open(Path(title), O_WRONLY | O_APPEND);
	if (fd < 0)
		return;
	const char *voice = w->voice >= 0 && w->voice < VoiceCount(title) ? voices[Family(title)][w->voice] : "-";
	dprintf(fd, "%s %d %s %s\n", voice, w->speed, tones[w->tone], w->text);
	close(fd);
}

/* The window name comes as UTF-16; titles are compared as UTF-8. */
intptr_t FindWindow(const uint16_t *className, const uint16_t *windowName)
{
	char name[256], *o = name;
	for (; windowName && *windowName && o < name + sizeof name - 4; windowName++)
	{
		unsigned c = *windowName;
		if (c < 0x80)
			*o++ = c;
		else if (c < 0x800)
		{
			*o++ = 0xC0 | c >> 6;
			*o++ = 0x80 | (c & 0x3F);
		}
		else
		{
			*o++ = 0xE0 | c >> 12;
			*o++ = 0x80 | (c >> 6 & 0x3F);
			*o++ = 0x80 | (c & 0x3F);
		}
	}
	*o = 0;

	for (int title = 0; title < TITLES; title++)
	{
		const char *path = Path(title);
		if (strcmp(strrchr(path, '/') + 1, name) != 0)
			continue;
		struct Window *w = &windows[title];
		int open = access(path, F_OK) == 0;
		if (open && !w->open)
		{
			memset(w, 0, sizeof *w);
			w->speed = 100;
			w->tone = 1;
		}
		w->open = open;
		return open ? Handle(title, MAIN) : 0;
	}
	return 0;
}

int32_t EnumChildWindows(intptr_t parent, EnumProc proc, intptr_t parameter)
{
	int part = PartOf(parent), title = TitleOf(parent);
	if (!Find(parent))
		return 0;
	if (part == MAIN && title != 4)
		proc(Handle(title, AFX), parameter);
	else if (part == MAIN || part == AFX)
	{
		if (proc(Handle(title, EDIT), parameter))
			proc(Handle(title, DLG), parameter);
	}
	return 1;
}

int32_t GetClassName(intptr_t window, char *name, int32_t size)
{
	int part = PartOf(window);
	if (!Find(window) || part > DLG || !classes[part] || size <= 0)
		return 0;
	snprintf(name, size, "%s", classes[part]);
	return (int32_t)strlen(name);
}

intptr_t GetDlgItem(intptr_t dialog, int32_t id)
{
	if (!Find(dialog) || PartOf(dialog) != DLG)
		return 0;
	for (size_t i = 0; i < sizeof items / sizeof items[0]; i++)
	{
		if (items[i] == id)
			return Handle(TitleOf(dialog), id);
	}
	return 0;
}

intptr_t GetWindowLong(intptr_t window, int32_t index)
{
	return 0;
}

int32_t ShowWindow(intptr_t window, int32_t command)
{
	return Find(window) != NULL;
}

/* Int32 arguments are read as 32 bits; EM_REPLACESEL's lParam is a UTF-8 string. */
intptr_t SendMessage(intptr_t window, uint32_t message, intptr_t wParam, intptr_t lParam)
{
	struct Window *w = Find(window);
	int part = PartOf(window), title = TitleOf(window);
	int32_t wp = (int32_t)wParam, lp = (int32_t)lParam;
	if (!w)
		return 0;

	switch (message)
	{
	case EM_SETSEL:
		w->selStart = wp;
		w->selEnd = lp;
		return 0;
	case EM_REPLACESEL:
	{
		char rest[sizeof w->text];
		int length = (int)strlen(w->text);
		int start = w->selStart < 0 || w->selStart > length ? length : w->selStart;
		int end = w->selEnd < 0 || w->selEnd > length ? length : w->selEnd;
		if (part != EDIT || !lParam)
			return 0;
		if (end < start)
		{
			int swap = start;
			start = end;
			end = swap;
		}
		snprintf(rest, sizeof rest, "%s", w->text + end);
		snprintf(w->text + start, sizeof w->text - start, "%s%s", (const char *)lParam, rest);
		w->selStart = w->selEnd = start + (int)strlen((const char *)lParam);
		return 0;
	}
	case CB_GETCOUNT:
		return part == SPEAKER ? VoiceCount(title) : 0;
	case CB_GETCURSEL:
		return part == SPEAKER ? w->combo : -1;
	case CB_SETCURSEL:
		if (part != SPEAKER || wp < 0 || wp >= VoiceCount(title))
			return -1;
		w->combo = wp;
		return wp;
	case WM_COMMAND:
		if (part == DLG && wp == (CBN_SELCHANGE << 16 | SPEAKER) && lp == (int32_t)Handle(title, SPEAKER))
			w->voice = w->combo;
		return 0;
	case TBM_GETPOS:
		return part == 1001 ? w->speed : 0;
	case TBM_SETPOS:
		if (part == 1001)
			w->speed = lp;
		return 0;
	case WM_LBUTTONDOWN:
		w->pressed = part;
		return 0;
	case WM_LBUTTONUP:
		if (w->pressed == part && part == PLAY)
			Speak(title);
		else if (w->pressed == part && part >= TONE_LOW && part <= TONE_LOW + 2)
			w->tone = part - TONE_LOW;
		w->pressed = 0;
		return 0;
	}
	return 0;
}
