/* Stand-in for the Win32 DLLs that Welvavel and DalriFen call through DllImport (user32, kernel32,
 * advapi32, gdi32, comctl32, dwmapi, ...): they can't run here. It exports every entry point
 * that the two programs' DllImports name, each returning 0, so a call reads as "failed /
 * nothing" instead of Mono throwing DllNotFoundException. The event-tracing (ETW) calls, for which
 * 0 is success, answer an error instead, as on a machine where tracing can't start. test.sh builds it:
 *     gcc -shared -fPIC -o stubs/native/libwin32.so stubs/native/win32.c
 * and the <dllmap> entries of DalriFen.exe.config and Welvavel.exe.config (their App.config)
 * point the Windows DLL names at it. kernel32's RtlMoveMemory is left to Mono, which has it. */
#include <errno.h>
#include <stdint.h>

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
/* comctl32 */
Z(TaskDialogIndirect)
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
Z(RemoveClipboardFormatListener) Z(SendInput) Z(SendMessageW) Z(SetForegroundWindow) Z(SetTimer)
Z(SetWindowDisplayAffinity) Z(SetWindowPos) Z(SetWindowRgn) Z(SetWindowsHookEx) Z(ShowWindow)
Z(ShowWindowAsync) Z(ToUnicodeEx) Z(UnhookWindowsHookEx) Z(UnregisterHotKey) Z(WindowFromPoint)
Z(keybd_event)
/* user32: AltMenu (window actions of the Alt + right-click menu) */
Z(GetLayeredWindowAttributes) Z(PostMessage) Z(SetLayeredWindowAttributes) Z(SetWindowLong)
/* kernel32: not 0 (ERROR_SUCCESS would mean "packaged"); an unpackaged process gets
 * APPMODEL_ERROR_NO_PACKAGE, as AppPackage.IsPackaged expects. */
int GetCurrentPackageFullName(void) { return 15700; }
