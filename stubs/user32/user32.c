/*
 * Stand-in for the five user32 calls of ActionExecutor.ArrangeDesktopIcons, so the action runs
 * where Windows is missing. It is no window system: it models just the desktop's windows, Progman
 * "Program Manager" holding SHELLDLL_DefView holding the SysListView32 "FolderView", and answers
 * the list view messages from settings in the environment, read at each call:
 *   GUARDIAN_DESKTOP_ICON_COUNT      number of icons (LVM_GETITEMCOUNT), default 0
 *   GUARDIAN_DESKTOP_CLIENT_RECT     "left,top,right,bottom" of the view (GetClientRect)
 *   GUARDIAN_DESKTOP_ITEM_SPACING    "horizontal,vertical" (LVM_GETITEMSPACING), default 0,0
 *   GUARDIAN_DESKTOP_POSITIONS_FILE  file to which every LVM_SETITEMPOSITION appends "index x y"
 * Strings arrive as UTF-8, as the runtime passes them for the DllImports' CharSet.Auto off Windows.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define LVM_GETITEMCOUNT 0x1004
#define LVM_SETITEMPOSITION 0x100F
#define LVM_GETITEMSPACING 0x1033

typedef struct { int left, top, right, bottom; } Rect;

typedef struct { intptr_t handle, parent; const char *class_name, *title; } Window;

static const Window windows[] = {
    { 1, 0, "Progman", "Program Manager" },
    { 2, 1, "SHELLDLL_DefView", "" },
    { 3, 2, "SysListView32", "FolderView" },
};

static const int window_count = sizeof windows / sizeof windows[0];

static int matches(const char *wanted, const char *actual)
{
    return wanted == NULL || strcmp(wanted, actual) == 0;
}

static long setting(const char *name)
{
    const char *value = getenv(name);
    return value == NULL ? 0 : strtol(value, NULL, 10);
}

/* Searches the children of parent (top-level windows for 0) that come after child_after. */
intptr_t FindWindowEx(intptr_t parent, intptr_t child_after, const char *class_name, const char *title)
{
    int after = child_after == 0;
    for (int i = 0; i < window_count; i++) {
        if (!after) {
            after = windows[i].handle == child_after;
            continue;
        }
        if (windows[i].parent == parent && matches(class_name, windows[i].class_name) && matches(title, windows[i].title))
            return windows[i].handle;
    }
    return 0;
}

intptr_t FindWindow(const char *class_name, const char *title)
{
    return FindWindowEx(0, 0, class_name, title);
}

int GetClientRect(intptr_t window, Rect *rect)
{
    const char *value = getenv("GUARDIAN_DESKTOP_CLIENT_RECT");
    if (window != 3 || value == NULL)
        return 0;
    return sscanf(value, "%d,%d,%d,%d", &rect->left, &rect->top, &rect->right, &rect->bottom) == 4;
}

int InvalidateRect(intptr_t window, const Rect *rect, int erase)
{
    (void)rect;
    (void)erase;
    return window == 3;
}

intptr_t SendMessage(intptr_t window, int message, intptr_t w_param, intptr_t l_param)
{
    if (window != 3)
        return 0;

    switch (message) {
    case LVM_GETITEMCOUNT:
        return setting("GUARDIAN_DESKTOP_ICON_COUNT");
    case LVM_GETITEMSPACING: {
        int horizontal = 0, vertical = 0;
        const char *value = getenv("GUARDIAN_DESKTOP_ITEM_SPACING");
        if (value != NULL)
            sscanf(value, "%d,%d", &horizontal, &vertical);
        return ((intptr_t)(vertical & 0xFFFF) << 16) | (horizontal & 0xFFFF);
    }
    case LVM_SETITEMPOSITION: {
        const char *path = getenv("GUARDIAN_DESKTOP_POSITIONS_FILE");
        FILE *file = path == NULL ? NULL : fopen(path, "a");
        if (file == NULL)
            return 0;
        fprintf(file, "%ld %d %d\n", (long)w_param, (int)(int16_t)(l_param & 0xFFFF), (int)(l_param >> 16));
        fclose(file);
        return 1;
    }
    default:
        return 0;
    }
}
