/* Stand-in for the Win32 DLLs that Welvavel and DalriFen call through DllImport (user32, kernel32,
 * advapi32, gdi32, comctl32, dwmapi, ...): they can't run here. It exports every entry point
 * that the two programs' DllImports name, each returning 0, so a call reads as "failed /
 * nothing" instead of Mono throwing DllNotFoundException. The event-tracing (ETW) calls, for which
 * 0 is success, answer an error instead, as on a machine where tracing can't start. comctl32's
 * TaskDialogIndirect shows its dialog on the console and takes the button typed (see below), and
 * user32's SendMessageW hands a task dialog's TDM_CLICK_BUTTON to it. test.sh builds it:
 *     gcc -shared -fPIC -o stubs/native/libwin32.so stubs/native/win32.c
 * and the <dllmap> entries of DalriFen.exe.config and Welvavel.exe.config (their App.config)
 * point the Windows DLL names at it. kernel32's RtlMoveMemory is left to Mono, which has it. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define Z(name) intptr_t name(void) { return 0; }

/* advapi32 */
Z(GetSidSubAuthority) Z(GetSidSubAuthorityCount) Z(GetTokenInformation) Z(OpenProcessToken)
/* advapi32 event tracing: ERROR_NOT_SUPPORTED (50); OpenTraceW gives INVALID_PROCESSTRACE_HANDLE
 * (all ones, 64-bit) with 50 as the last error (Mono reads errno for SetLastError). */
#define ERROR_NOT_SUPPORTED 50
#define E(name) uint32_t name(void) { return ERROR_NOT_SUPPORTED; }
E(CloseTrace) E(ControlTraceW) E(EnableTraceEx2) E(ProcessTrace) E(StartTraceW)
uint64_t OpenTraceW(void) { errno = ERROR_NOT_SUPPORTED; return UINT64_MAX; }
/* combase */
Z(RoGetActivationFactory) Z(WindowsCreateString) Z(WindowsDeleteString)
/* d3d11 */
Z(CreateDirect3D11DeviceFromDXGIDevice)
/* dnsapi */
Z(DnsQuery_W) Z(DnsRecordListFree)
/* dwmapi */
Z(DwmFlush) Z(DwmGetWindowAttribute) Z(DwmSetWindowAttribute)
/* gdi32 */
Z(CombineRgn) Z(CreateRectRgn) Z(CreateRoundRectRgn) Z(D3DKMTCloseAdapter) Z(D3DKMTEnumAdapters2)
Z(D3DKMTQueryAdapterInfo) Z(D3DKMTSetProcessSchedulingPriorityClass) Z(DeleteObject) Z(GetDIBits)
Z(GetObject)
/* kernel32 */
Z(CloseHandle) Z(ClosePseudoConsole) Z(CreatePipe) Z(CreateProcess) Z(CreatePseudoConsole)
Z(CreateWaitableTimerExW) Z(DeleteProcThreadAttributeList)
Z(GetCurrentThreadId) Z(GetModuleHandle) Z(GlobalMemoryStatusEx)
Z(InitializeProcThreadAttributeList) Z(OpenProcess) Z(QueryDosDevice) Z(RegisterApplicationRestart)
Z(SetWaitableTimer) Z(UnregisterApplicationRestart) Z(UpdateProcThreadAttribute)
Z(WaitForSingleObject)
/* netapi32 */
Z(NetApiBufferFree) Z(NetUserGetLocalGroups)
/* ntdll */
Z(NtQuerySystemInformation)
/* pdh */
Z(PdhAddEnglishCounter) Z(PdhCollectQueryData) Z(PdhGetFormattedCounterArray)
Z(PdhGetFormattedCounterValue) Z(PdhOpenQuery)
/* shcore */
Z(GetDpiForMonitor)
/* shell32 */
Z(SHCreateItemFromParsingName) Z(SHGetKnownFolderPath) Z(SHQueryUserNotificationState)
/* user32 */
Z(AddClipboardFormatListener) Z(AttachThreadInput) Z(CallNextHookEx) Z(DisplayConfigGetDeviceInfo)
Z(EnumWindows) Z(GetAncestor) Z(GetAsyncKeyState) Z(GetClassName) Z(GetClientRect)
Z(GetClipboardSequenceNumber) Z(GetDC) Z(GetDesktopWindow) Z(GetDisplayConfigBufferSizes)
Z(GetForegroundWindow) Z(GetGUIThreadInfo) Z(GetKeyState) Z(GetKeyboardLayout) Z(GetLastInputInfo)
Z(GetMessage) Z(GetMonitorInfo) Z(GetShellWindow) Z(GetWindow) Z(GetWindowDisplayAffinity)
Z(GetWindowLong) Z(GetWindowPlacement) Z(GetWindowRect) Z(GetWindowText) Z(GetWindowTextLength)
Z(GetWindowThreadProcessId) Z(IsChild) Z(IsIconic) Z(IsWindow) Z(IsWindowVisible) Z(IsZoomed)
Z(KillTimer) Z(LockSetForegroundWindow) Z(MonitorFromPoint) Z(MonitorFromWindow) Z(PeekMessage)
Z(PostThreadMessage) Z(PrintWindow) Z(QueryDisplayConfig) Z(RegisterHotKey) Z(ReleaseCapture) Z(ReleaseDC)
Z(RemoveClipboardFormatListener) Z(SendInput) Z(SetForegroundWindow) Z(SetTimer)
Z(SetWindowDisplayAffinity) Z(SetWindowPos) Z(SetWindowRgn) Z(SetWindowsHookEx) Z(ShowWindow)
Z(ShowWindowAsync) Z(ToUnicodeEx) Z(UnhookWindowsHookEx) Z(UnregisterHotKey) Z(WindowFromPoint)
Z(keybd_event)
/* user32: AltMenu (window actions of the Alt + right-click menu) */
Z(GetLayeredWindowAttributes) Z(PostMessage) Z(SetLayeredWindowAttributes) Z(SetWindowLong)
/* kernel32: not 0 (ERROR_SUCCESS would mean "packaged"); an unpackaged process gets
 * APPMODEL_ERROR_NO_PACKAGE, as AppPackage.IsPackaged expects. */
int GetCurrentPackageFullName(void) { return 15700; }
/* comctl32: TaskDialogIndirect. The dialog is written to standard output (title, main
 * instruction, content, footer, then its buttons with their ids: the custom ones of pButtons, then
 * the common ones of dwCommonButtons). The callback gets TDN_CREATED. A dialog with
 * TDF_CALLBACK_TIMER gets TDN_TIMER about every 200 ms until the callback clicks a button
 * (SendMessageW TDM_CLICK_BUTTON); any other reads one line from standard input: a button's label
 * or id, an empty line the default button, the end of input Cancel. The button reaches the callback
 * as TDN_BUTTON_CLICKED; an answer of 1 (S_FALSE) keeps the dialog open, as on Windows. The button
 * that closes the dialog is written after it.
 * The layout is TASKDIALOGCONFIG's (packed; strings UTF-16), as Program.Installer.cs declares it. */
typedef uint16_t wchar;
typedef int32_t (*TaskCallback)(intptr_t hwnd, uint32_t msg, intptr_t w, intptr_t l, intptr_t data);
#pragma pack(push, 1)
typedef struct { int32_t id; const wchar *text; } TaskButton;
typedef struct {
    uint32_t cbSize; intptr_t hwndParent, hInstance; int32_t dwFlags, dwCommonButtons;
    const wchar *pszWindowTitle; intptr_t pszMainIcon; const wchar *pszMainInstruction, *pszContent;
    uint32_t cButtons; const TaskButton *pButtons; int32_t nDefaultButton;
    uint32_t cRadioButtons; intptr_t pRadioButtons; int32_t nDefaultRadioButton;
    intptr_t pszVerificationText, pszExpandedInformation, pszExpandedControlText, pszCollapsedControlText, pszFooterIcon;
    const wchar *pszFooter; TaskCallback pfCallback; intptr_t lpCallbackData; uint32_t cxWidth;
} TaskConfig;
#pragma pack(pop)
enum { TDF_CALLBACK_TIMER = 0x800, TDN_CREATED = 0, TDN_BUTTON_CLICKED = 2, TDN_TIMER = 4,
       TDM_CLICK_BUTTON = 0x400 + 102, IDCANCEL = 2 };
static const struct { int flag, id; const char *label; } common[] = {
    { 0x01, 1, "OK" }, { 0x02, 6, "Yes" }, { 0x04, 7, "No" }, { 0x08, 2, "Cancel" }, { 0x10, 4, "Retry" }, { 0x20, 8, "Close" } };

static intptr_t dialog;   /* the open dialog's handle */
static int clicked;       /* a button clicked through TDM_CLICK_BUTTON, not yet handed on */
static struct { int id; char *label; } shown[64 + 6];   /* the custom buttons, then the common ones */
static int count;

/* UTF-16 → UTF-8 (freed by the caller); NULL for no string or a resource id */
static char *utf8(const wchar *s)
{
    if ((uintptr_t)s < 0x10000) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

static void line(const char *format, const wchar *s)
{
    char *text = utf8(s);
    if (text) printf(format, text);
    free(text);
}

static int32_t notify(const TaskConfig *c, uint32_t msg, intptr_t w)
{
    return c->pfCallback ? c->pfCallback(dialog, msg, w, 0, c->lpCallbackData) : 0;
}

/* hands the clicked buttons to the callback; the one that closes the dialog, or 0 */
static int take(const TaskConfig *c)
{
    while (clicked) {
        int button = clicked;
        clicked = 0;
        if (notify(c, TDN_BUTTON_CLICKED, button) != 1) return button;
    }
    return 0;
}

/* the button typed on standard input; 0 when the line names none */
static int choose(const TaskConfig *c)
{
    char typed[256], *end;
    if (!fgets(typed, sizeof typed, stdin)) return IDCANCEL;
    typed[strcspn(typed, "\r\n")] = 0;
    if (!*typed) return c->nDefaultButton ? c->nDefaultButton : shown[0].id;
    long id = strtol(typed, &end, 10);
    for (int i = 0; i < count; i++)
        if (!strcasecmp(shown[i].label, typed) || (!*end && id == shown[i].id)) return shown[i].id;
    return 0;
}

int32_t TaskDialogIndirect(const TaskConfig *c, int32_t *button, int32_t *radio, int32_t *verify)
{
    dialog = (intptr_t)c;
    clicked = count = 0;
    line("[%s]\n", c->pszWindowTitle);
    line("%s\n", c->pszMainInstruction);
    line("%s\n", c->pszContent);
    line("%s\n", c->pszFooter);
    for (uint32_t i = 0; i < c->cButtons && count < 64; i++, count++) {
        shown[count].id = c->pButtons[i].id;
        shown[count].label = utf8(c->pButtons[i].text);
    }
    for (int i = 0; i < 6; i++)
        if (c->dwCommonButtons & common[i].flag) { shown[count].id = common[i].id; shown[count++].label = strdup(common[i].label); }
    for (int i = 0; i < count; i++) printf("%s[%d] %s", i ? "  " : "", shown[i].id, shown[i].label);
    printf("\n");
    fflush(stdout);
    notify(c, TDN_CREATED, 0);
    int pressed;
    for (intptr_t ms = 0; !(pressed = take(c)); )
        if (c->dwFlags & TDF_CALLBACK_TIMER) { usleep(200000); notify(c, TDN_TIMER, ms += 200); }
        else clicked = choose(c);
    for (int i = 0; i < count; i++) {
        if (shown[i].id == pressed) printf("-> %s\n", shown[i].label);
        free(shown[i].label);
    }
    fflush(stdout);
    dialog = 0;
    if (button) *button = pressed;
    return 0;
}

/* user32: a task dialog's TDM_CLICK_BUTTON is recorded for it; every message answers 0 */
intptr_t SendMessageW(intptr_t hwnd, uint32_t msg, intptr_t w, intptr_t l)
{
    if (hwnd && hwnd == dialog && msg == TDM_CLICK_BUTTON) clicked = (int)w;
    return 0;
}
