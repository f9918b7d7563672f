/*
 * Declares the Win32 constants, struct layouts and P/Invoke entry points for a tray launcher: a
 * window with its message loop, a notification-area icon with popup menu and balloon, message
 * boxes, a file opened for appending, and a child process in its own process group that can
 * receive a console control event. Struct fields follow the C declaration order, since sequential
 * layout maps them one to one. The only code here is the task dialog: ShowTaskDialog writes the
 * button texts into an unmanaged TASKDIALOG_BUTTON array, hands it over through TASKDIALOGCONFIG
 * and frees it in finally, while TaskDialogAsk and TaskDialogInfo call it with two buttons or one.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BrasaZo.CertWatch.Launcher;

/// <summary>
/// The Win32 declarations the launcher uses, with Windows' values and layouts.
/// </summary>
internal static class Native
{
	public const uint WM_NULL = 0x0000;
	public const uint WM_CLOSE = 0x0010;
	public const uint WM_ENDSESSION = 0x0016;
	public const uint WM_CONTEXTMENU = 0x007B;
	public const uint WM_COMMAND = 0x0111;
	public const uint WM_LBUTTONDBLCLK = 0x0203;
	public const uint WM_RBUTTONUP = 0x0205;
	private const uint WM_APP = 0x8000;
	// The launcher's own messages: the tray icon's callback and the end of the watched server.
	public const uint WM_TRAYICON = WM_APP;
	/// <summary>
	/// WM_APP + 1 keeps this apart from WM_TRAYICON; numbers from WM_APP upward are left free by
	/// Windows for a program's private messages.
	/// </summary>
	public const uint WM_SERVER_GONE = WM_APP + 1;

	/// <summary>
	/// The shell names an icon by hWnd plus uID, so NIM_MODIFY and NIM_DELETE must pass the same id
	/// that NIM_ADD used.
	/// </summary>
	public const uint TRAY_ID = 1;
	/// <summary>
	/// Menu command ids; TrackPopupMenuEx without TPM_RETURNCMD delivers the chosen one in the low
	/// word of WM_COMMAND's wParam.
	/// </summary>
	public const int IDM_OPEN = 1;
	public const int IDM_LOG = 2;
	public const int IDM_RESETPASSWORD = 3;
	public const int IDM_STOP = 4;

	public const int NIM_ADD = 0;
	public const int NIM_MODIFY = 1;
	public const int NIM_DELETE = 2;
	/// <summary>
	/// uFlags bits say which NOTIFYICONDATAW fields the shell reads; NIF_INFO makes it show szInfo
	/// and szInfoTitle as a balloon.
	/// </summary>
	public const int NIF_MESSAGE = 0x01;
	public const int NIF_ICON = 0x02;
	public const int NIF_TIP = 0x04;
	public const int NIF_INFO = 0x10;
	public const int NIF_GUID = 0x20;
	public const int NIIF_INFO = 0x01;

	public const uint MF_SEPARATOR = 0x0800;
	public const uint TPM_RIGHTBUTTON = 0x0002;
	/// <summary>
	/// Right and bottom alignment put the menu's lower right corner at the given point, so a menu
	/// opened at the cursor near the taskbar grows up and left.
	/// </summary>
	public const uint TPM_RIGHTALIGN = 0x0008;
	public const uint TPM_BOTTOMALIGN = 0x0020;
	public const uint MB_ICONERROR = 0x0010;
	public const uint MB_SETFOREGROUND = 0x00010000;

	/// <summary>
	/// Without FILE_WRITE_DATA, this right lets writes land only at the end of the file.
	/// </summary>
	public const uint FILE_APPEND_DATA = 0x0004;
	public const uint SYNCHRONIZE = 0x00100000;
	/// <summary>
	/// Together the share flags let other handles read, write, rename or delete the file while this
	/// handle stays open.
	/// </summary>
	public const uint FILE_SHARE_READ = 0x1;
	public const uint FILE_SHARE_WRITE = 0x2;
	public const uint FILE_SHARE_DELETE = 0x4;
	public const uint OPEN_ALWAYS = 4;
	public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
	/// <summary>
	/// Only with this flag does CreateProcessW use the hStd* fields, and the handles reach the
	/// child only when bInheritHandles is true.
	/// </summary>
	public const uint STARTF_USESTDHANDLES = 0x0100;
	/// <summary>
	/// The new group's id equals the child's process id; Windows turns off CTRL+C for such a group,
	/// which leaves CTRL_BREAK_EVENT as the event that can target it by that id.
	/// </summary>
	public const uint CREATE_NEW_PROCESS_GROUP = 0x00000200;
	public const uint CREATE_NO_WINDOW = 0x08000000;
	public const uint CTRL_BREAK_EVENT = 1;
	/// <summary>
	/// CreateFileW reports failure with -1, not with zero.
	/// </summary>
	public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

	/// <summary>
	/// A delegate whose pointer goes into lpfnWndProc must stay referenced as long as the window
	/// exists, or the garbage collector may free it.
	/// </summary>
	public delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct WNDCLASSEXW
	{
		/// <summary>
		/// cbSize must be set to Marshal.SizeOf of the struct before RegisterClassExW.
		/// </summary>
		public int cbSize;
		public uint style;
		public IntPtr lpfnWndProc;
		public int cbClsExtra;
		public int cbWndExtra;
		public IntPtr hInstance;
		public IntPtr hIcon;
		public IntPtr hCursor;
		public IntPtr hbrBackground;
		public string? lpszMenuName;
		public string lpszClassName;
		public IntPtr hIconSm;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct NOTIFYICONDATAW
	{
		public int cbSize;
		public IntPtr hWnd;
		public uint uID;
		public int uFlags;
		public uint uCallbackMessage;
		public IntPtr hIcon;
		/// <summary>
		/// ByValTStr fields are fixed char arrays inside the struct, so longer strings do not fit
		/// and get cut; the sizes match the shell's buffers.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
		public uint dwState;
		public uint dwStateMask;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
		/// <summary>
		/// A union in C: the balloon timeout, or the version for NIM_SETVERSION.
		/// </summary>
		public uint uTimeoutOrVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
		public int dwInfoFlags;
		public Guid guidItem;
		public IntPtr hBalloonIcon;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct POINT
	{
		public int x;
		public int y;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct MSG
	{
		public IntPtr hwnd;
		public uint message;
		public IntPtr wParam;
		public IntPtr lParam;
		public uint time;
		public POINT pt;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SECURITY_ATTRIBUTES
	{
		public int nLength;
		public IntPtr lpSecurityDescriptor;
		/// <summary>
		/// Marshalled as a four-byte BOOL; true makes the handle inheritable, which a child needs
		/// before it can take it as a standard handle.
		/// </summary>
		public bool bInheritHandle;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct STARTUPINFOW
	{
		/// <summary>
		/// cb must hold the struct's size.
		/// </summary>
		public int cb;
		public string? lpReserved;
		public string? lpDesktop;
		public string? lpTitle;
		public uint dwX;
		public uint dwY;
		public uint dwXSize;
		public uint dwYSize;
		public uint dwXCountChars;
		public uint dwYCountChars;
		public uint dwFillAttribute;
		public uint dwFlags;
		public ushort wShowWindow;
		public ushort cbReserved2;
		public IntPtr lpReserved2;
		public IntPtr hStdInput;
		public IntPtr hStdOutput;
		public IntPtr hStdError;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct PROCESS_INFORMATION
	{
		/// <summary>
		/// CreateProcessW opens both handles, and each must be closed with CloseHandle.
		/// </summary>
		public IntPtr hProcess;
		public IntPtr hThread;
		public int dwProcessId;
		public int dwThreadId;
	}

	// commctrl.h declares the task dialog structs with one-byte packing.
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
	private struct TASKDIALOG_BUTTON
	{
		public int nButtonID;
		/// <summary>
		/// StructureToPtr writes an unmanaged copy of the string and stores its pointer here;
		/// DestroyStructure frees that copy.
		/// </summary>
		public string pszButtonText;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
	private struct TASKDIALOGCONFIG
	{
		public int cbSize;
		public IntPtr hwndParent;
		public IntPtr hInstance;
		/// <summary>
		/// Left at zero by ShowTaskDialog, so the dialog has no common buttons and shows only the
		/// custom ones.
		/// </summary>
		public int dwFlags;
		public int dwCommonButtons;
		public string pszWindowTitle;
		public IntPtr hMainIcon;
		public string pszMainInstruction;
		public string pszContent;
		public int cButtons;
		public IntPtr pButtons;
		/// <summary>
		/// Zero or an unknown id makes the first button in pButtons the default.
		/// </summary>
		public int nDefaultButton;
		public int cRadioButtons;
		public IntPtr pRadioButtons;
		public int nDefaultRadioButton;
		public IntPtr pszVerificationText;
		public IntPtr pszExpandedInformation;
		public IntPtr pszExpandedControlText;
		public IntPtr pszCollapsedControlText;
		public IntPtr hFooterIcon;
		public IntPtr pszFooter;
		public IntPtr pfCallback;
		public IntPtr lpCallbackData;
		public uint cxWidth;
	}

	/// <summary>
	/// Every process that registers the same string gets the same number; zero means failure.
	/// </summary>
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern uint RegisterWindowMessageW(string lpString);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern ushort RegisterClassExW(ref WNDCLASSEXW lpwcx);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern IntPtr CreateWindowExW(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
		int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

	[DllImport("user32.dll")]
	public static extern bool DestroyWindow(IntPtr hWnd);

	[DllImport("user32.dll")]
	public static extern IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

	/// <summary>
	/// Returns -1 on error, 0 on WM_QUIT and a positive value otherwise, so a loop should go on
	/// only while the result is greater than zero.
	/// </summary>
	[DllImport("user32.dll", SetLastError = true)]
	public static extern int GetMessageW(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

	[DllImport("user32.dll")]
	public static extern bool TranslateMessage(ref MSG lpMsg);

	[DllImport("user32.dll")]
	public static extern IntPtr DispatchMessageW(ref MSG lpMsg);

	/// <summary>
	/// Queues the message and returns without waiting, which also works from a thread other than
	/// the window's.
	/// </summary>
	[DllImport("user32.dll")]
	public static extern bool PostMessageW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll")]
	public static extern void PostQuitMessage(int nExitCode);

	[DllImport("user32.dll")]
	public static extern IntPtr CreatePopupMenu();

	/// <summary>
	/// lpNewItem is null for MF_SEPARATOR items.
	/// </summary>
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern bool AppendMenuW(IntPtr hMenu, uint uFlags, nuint uIDNewItem, string? lpNewItem);

	[DllImport("user32.dll")]
	public static extern bool SetMenuDefaultItem(IntPtr hMenu, uint uItem, uint fByPos);

	[DllImport("user32.dll")]
	public static extern bool TrackPopupMenuEx(IntPtr hMenu, uint uFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);

	[DllImport("user32.dll")]
	public static extern bool DestroyMenu(IntPtr hMenu);

	/// <summary>
	/// A tray menu closes on a click elsewhere only if its owner window is in the foreground when
	/// TrackPopupMenuEx runs.
	/// </summary>
	[DllImport("user32.dll")]
	public static extern bool SetForegroundWindow(IntPtr hWnd);

	[DllImport("user32.dll")]
	public static extern bool GetCursorPos(out POINT lpPoint);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern int MessageBoxW(IntPtr hWnd, string lpText, string lpCaption, uint uType);

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	public static extern bool Shell_NotifyIconW(int dwMessage, ref NOTIFYICONDATAW lpData);

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	public static extern uint ExtractIconExW(string lpszFile, int nIconIndex, out IntPtr phiconLarge, out IntPtr phiconSmall, uint nIcons);

	/// <summary>
	/// With null, returns the handle of the running executable, as used for hInstance.
	/// </summary>
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	public static extern IntPtr GetModuleHandleW(string? lpModuleName);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
		ref SECURITY_ATTRIBUTES lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

	/// <summary>
	/// A StringBuilder because the Unicode CreateProcessW may write into the command line buffer.
	/// </summary>
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool CreateProcessW(string? lpApplicationName, StringBuilder lpCommandLine,
		IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
		IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFOW lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

	[DllImport("kernel32.dll")]
	public static extern bool CloseHandle(IntPtr hObject);

	[DllImport("kernel32.dll")]
	public static extern bool FreeConsole();

	[DllImport("kernel32.dll")]
	public static extern bool AttachConsole(int dwProcessId);

	[DllImport("kernel32.dll")]
	public static extern bool SetConsoleCtrlHandler(IntPtr handlerRoutine, bool add);

	/// <summary>
	/// The event reaches only processes attached to the caller's current console.
	/// </summary>
	[DllImport("kernel32.dll")]
	public static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, int dwProcessGroupId);

	/// <summary>
	/// Exported only by version 6 of comctl32, which a process gets through its manifest.
	/// </summary>
	[DllImport("comctl32.dll")]
	private static extern int TaskDialogIndirect(ref TASKDIALOGCONFIG pTaskConfig, out int pnButton,
		IntPtr pnRadioButton, IntPtr pfVerificationFlagChecked);

	/// <summary>
	/// Custom buttons get 100, 101 and so on in array order, apart from IDOK (1), IDCANCEL (2) and
	/// the other standard ids.
	/// </summary>
	private const int FirstButtonId = 100;

	/// <summary>Asks with two buttons; true only when the first one was chosen.</summary>
	public static bool TaskDialogAsk(IntPtr hwnd, string title, string text, string yesButton, string noButton)
		=> ShowTaskDialog(hwnd, title, text, yesButton, noButton) == FirstButtonId;

	public static void TaskDialogInfo(IntPtr hwnd, string title, string text, string closeButton)
		=> ShowTaskDialog(hwnd, title, text, closeButton);

	/// <summary>One TaskDialogIndirect call with custom buttons; returns the id of the chosen one.</summary>
	private static int ShowTaskDialog(IntPtr hwnd, string title, string text, params string[] knoepfe)
	{
		// With one-byte packing this is 12 bytes in a 64-bit process (int plus pointer) and 8 in a
		// 32-bit one.
		var groesse = Marshal.SizeOf<TASKDIALOG_BUTTON>();
		var feld = Marshal.AllocHGlobal(groesse * knoepfe.Length);
		try
		{
			for (var i = 0; i < knoepfe.Length; i++)
				Marshal.StructureToPtr(new TASKDIALOG_BUTTON { nButtonID = FirstButtonId + i, pszButtonText = knoepfe[i] },
					feld + i * groesse, false);
			var config = new TASKDIALOGCONFIG
			{
				cbSize = Marshal.SizeOf<TASKDIALOGCONFIG>(),
				hwndParent = hwnd,
				pszWindowTitle = "BrasaZo CertWatch",
				pszMainInstruction = title,
				pszContent = text,
				cButtons = knoepfe.Length,
				pButtons = feld,
			};
			// Blocks until a button is chosen, then gewaehlt holds that button's id.
			TaskDialogIndirect(ref config, out var gewaehlt, IntPtr.Zero, IntPtr.Zero);
			return gewaehlt;
		}
		finally
		{
			// The string copies are freed first, since they are reached through pointers inside
			// the block that FreeHGlobal releases.
			for (var i = 0; i < knoepfe.Length; i++) Marshal.DestroyStructure<TASKDIALOG_BUTTON>(feld + i * groesse);
			Marshal.FreeHGlobal(feld);
		}
	}
}
