using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Welvavel;

internal static class TextShortcuts
{
	/// <summary>
	/// Mixed into the DPAPI protection, so changing this string makes any existing shortcut file
	/// unreadable.
	/// </summary>
	private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Welvavel.kisayollar");

	private static List<Snippet> items;

	/// <summary>
	/// The whole array is swapped at once so the hook thread always reads a complete, consistent
	/// set without locking.
	/// </summary>
	private static volatile Snippet[] active = [];

	/// <summary>
	/// While this returns true, the keyboard hook is not installed.
	/// </summary>
	public static Func<bool> Blocked;

	private static IntPtr hook;
	/// <summary>
	/// Kept in a static field so the delegate stays alive while the native hook still calls it.
	/// </summary>
	private static HookProc proc;
	private static Thread hookThread;
	private static uint hookThreadId;
	private static IntPtr typedIn;
	private static readonly StringBuilder typed = new();
	/// <summary>
	/// While an expansion is being sent, real keystrokes are ignored so they do not feed the buffer
	/// mid-replacement.
	/// </summary>
	private static volatile bool expanding;

	private static string FilePath => Paths.Of("kisayollar.dat");

	public static List<Snippet> Items => items ??= Load();

	public static object Snapshot()
	{
		return Items.Select(s => new { s.Id, s.Trigger, s.Text }).ToList();
	}

	/// <summary>id may be null for a new shortcut; the trigger must be 2-24
	/// characters with no spaces and unique (case-insensitive).</summary>
	public static void Save(string id, string trigger, string text)
	{
		trigger = trigger.Trim();
		if (trigger.Length < 2 || trigger.Length > 24 || trigger.Any(char.IsWhiteSpace))
		{
			throw new InvalidOperationException(L.T("Kısayol 2-24 karakter olmalı ve boşluk içermemeli (ör. /adres).", "A shortcut must be 2-24 characters with no spaces (e.g. /address)."));
		}

		if (text.Length == 0)
		{
			throw new InvalidOperationException(L.T("Kısayolun yerine gelecek metni yaz.", "Write the text the shortcut should become."));
		}

		if (text.Length > 4000)
		{
			// Longer text is cut to 4000 characters without an error.
			text = text[..4000];
		}

		// The entry being edited is excluded, so saving it under its own trigger (or a case change
		// of it) is allowed.
		if (Items.Any(s => s.Id != id && s.Trigger.Equals(trigger, StringComparison.OrdinalIgnoreCase)))
		{
			throw new InvalidOperationException(L.T("\"" + trigger + "\" kısayolu zaten var.", "The shortcut \"" + trigger + "\" already exists."));
		}

		var snippet = id != null ? Items.FirstOrDefault(x => x.Id == id) : null;
		if (snippet == null)
		{
			// The new Id is the first 10 hex characters of a fresh GUID.
			Items.Add(snippet = new Snippet { Id = Guid.NewGuid().ToString("N")[..10] });
		}

		snippet.Trigger = trigger;
		snippet.Text = text;
		Store();
		Refresh();
	}

	public static void Delete(string id)
	{
		if (Items.RemoveAll(s => s.Id == id) == 0)
		{
			return;
		}

		Store();
		Refresh();
	}

	private static List<Snippet> Load()
	{
		try
		{
			if (!File.Exists(FilePath))
			{
				return [];
			}

			var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
			return JsonSerializer.Deserialize<List<Snippet>>(plain, Json.Options) ?? [];
		}
		catch (Exception ex)
		{
			Log.Write("kısayol", "okunamadı: " + ex.Message);
			return [];
		}
	}

	private static void Store()
	{
		try
		{
			var path = FilePath + ".tmp";
			File.WriteAllBytes(path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(Items, Json.Options), Entropy, DataProtectionScope.CurrentUser));
			// Writing to a temp file and then moving it means a failed write never leaves a
			// half-written shortcut file.
			File.Move(path, FilePath, true);
		}
		catch (Exception ex)
		{
			Log.Write("kısayol", "kaydedilemedi: " + ex.Message);
		}

		// Sync is told about the change even if the write failed.
		CloudSync.Touched("kisayollar.dat");
	}

	public static byte[] ReadPlain()
	{
		return File.Exists(FilePath) ? ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser) : null;
	}

	/// <summary>Replaces the stored shortcuts with the given JSON.</summary>
	public static void WritePlain(byte[] json)
	{
		var path = FilePath + ".tmp";
		File.WriteAllBytes(path, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
		File.Move(path, FilePath, true);
		// Dropping the cache makes the next Items access reload from the new file.
		items = null;
	}

	/// <summary>Re-reads the settings flag and starts/stops the keyboard hook.</summary>
	public static void Refresh()
	{
		active = SettingsStore.Current.TextShortcuts ? Items.ToArray() : [];
		// The hook is also needed for Quick Look, even when there are no shortcuts.
		var want = ((SettingsStore.Current.TextShortcuts && Items.Count > 0) || QuickLook.Enabled) && Blocked?.Invoke() != true;
		if (want == (hookThread != null))
		{
			return;
		}

		if (want)
		{
			using ManualResetEventSlim ready = new();
			hookThread = new Thread(() => HookLoop(ready)) { IsBackground = true, Name = "Welvavel metin kısayolları" };
			hookThread.Start();
			// Waits up to 2 s for the hook thread to report whether the hook was installed.
			ready.Wait(2000);
			Log.Write("kısayol", hook == IntPtr.Zero ? "klavye dinlenemedi" : $"açık ({active.Length} kısayol{(QuickLook.Enabled ? ", Quick Look" : "")})");
		}
		else
		{
			Stop();
			Log.Write("kısayol", "kapalı");
		}
	}

	public static void Stop()
	{
		var thread = hookThread;
		if (thread == null)
		{
			return;
		}
		hookThread = null;
		// WM_QUIT makes GetMessage return 0, which ends the loop and unhooks on the hook thread
		// itself.
		PostThreadMessage(hookThreadId, 0x12 /* WM_QUIT */, IntPtr.Zero, IntPtr.Zero);
		thread.Join(1000);
	}

	private static void HookLoop(ManualResetEventSlim ready)
	{
		hookThreadId = GetCurrentThreadId();
		// PostThreadMessage to this thread fails until the thread has a message queue.
		PeekMessage(out _, IntPtr.Zero, 0, 0, 0); // force the thread's message queue into being

		proc = OnHook;
		hook = SetWindowsHookEx(13 /* WH_KEYBOARD_LL */, proc, GetModuleHandle(null), 0);
		ready.Set();
		if (hook == IntPtr.Zero)
		{
			hookThread = null;
			return;
		}

		// A thread timer with no window arrives as WM_TIMER in this loop every 60 s.
		var timer = SetTimer(IntPtr.Zero, IntPtr.Zero, 60000, IntPtr.Zero);

		while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
		{
			if (msg.message == WM_TIMER)
			{
				// Periodically re-seat the hook at the head of the hook chain.
				var again = SetWindowsHookEx(13, proc, GetModuleHandle(null), 0);
				if (again != IntPtr.Zero)
				{
					UnhookWindowsHookEx(hook);
					hook = again;
				}
			}
		}

		KillTimer(IntPtr.Zero, timer);
		UnhookWindowsHookEx(hook);
		hook = IntPtr.Zero;
		typed.Clear();
	}

	private static nint OnHook(int code, nint wParam, IntPtr lParam)
	{
		try
		{
			if (code >= 0)
			{
				if ((wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN) && !expanding)
				{
					var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
					const uint INJECTED = 0x10; // synthetic input from SendInput
					// Skipping injected input keeps this program's own SendInput output out of the
					// buffer.
					if ((k.flags & INJECTED) == 0)
					{
						if (k.vkCode == VK_SPACE)
						{
							QuickLook.OnSpace(true);
						}

						if (OnKey(k))
						{
							return 1;
						}
					}
				}
				else if (code >= 0 && wParam == WM_KEYUP && Marshal.ReadInt32(lParam) == VK_SPACE)
				{
					QuickLook.OnSpace(false);
				}
			}
		}
		catch
		{
			// An exception must not escape a hook callback; the buffer is reset so stale letters
			// do not trigger a later match.
			typed.Clear();
		}

		return CallNextHookEx(hook, code, wParam, lParam);
	}

	private static bool OnKey(KBDLLHOOKSTRUCT k)
	{
		bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

		var fg = GetForegroundWindow();
		// Switching to another window starts a new word.
		if (fg != typedIn)
		{
			typed.Clear();
			typedIn = fg;
		}

		var vk = (int)k.vkCode;
		var ctrl = Down(0x11);
		var alt = Down(0x12);

		// Win held, or Ctrl without Alt, means a command chord; Ctrl+Alt is left through because
		// it can be AltGr.
		if (Down(0x5B) || Down(0x5C) || (ctrl && !alt))
		{
			// Shortcut chords, not text being typed.
			typed.Clear();
			return false;
		}

		switch (vk)
		{
			case 0x08: // backspace
				if (typed.Length > 0)
				{
					typed.Length--;
				}
				return false;

			case >= 0x21 and <= 0x2E: // page, home/end, arrows, insert/delete and the like
				typed.Clear();
				return false;

			case 0x14: // caps lock changes what the letters we derive will be
				return false;

			case 0x1B:
				typed.Clear();
				return false;

			case 0x09 or 0x0D or 0x20: // tab, enter, space can complete the shortcut
			{
				var s = typed.ToString();
				typed.Clear();
				// Shift or Alt with the completing key never expands, so Shift+Enter and the like
				// pass through untouched.
				if (Shift(Down) || alt)
				{
					return false;
				}

				Snippet hit = null;
				// Longest triggers first, so with "/a" and "/ab" the text "x /ab" picks "/ab". The
				// character before the trigger must not be a letter or digit, so "ab" will not
				// fire inside "cab".
				foreach (var c in active.OrderByDescending(x => x.Trigger.Length))
				{
					if (s.EndsWith(c.Trigger, StringComparison.OrdinalIgnoreCase)
						&& (s.Length == c.Trigger.Length || !char.IsLetterOrDigit(s[s.Length - c.Trigger.Length - 1])))
					{
						hit = c;
						break;
					}
				}

				if (hit == null)
				{
					return false;
				}

				// Space is swallowed, so it is typed back after the text; tab and enter are
				// dropped.
				var keep = vk == 0x20 ? " " : "";
				var current = hit;
				// The expansion runs on the UI thread so the hook callback returns at once.
				Ui.Post(() => _ = ExpandAsync(current, keep));
				return true; // swallow the key that completed the shortcut
			}

			case 0x11 or 0x10 or 0x12 or (>= 0xA0 and <= 0xA5): // modifier alone
				return false;
		}

		// Everything else is real text: work out which character the key produces
		// with the current layout.
		byte[] state = new byte[256];
		if (Shift(Down))
		{
			state[0x10] = 0x80;
		}
		if ((GetKeyState(0x14) & 1) != 0)
		{
			state[0x14] = 1;
		}
		if (ctrl && alt)
		{
			// AltGr arrives as Ctrl+Alt; the layout needs both set to produce its characters.
			state[0x11] = 0x80;
			state[0x12] = 0x80;
		}

		var sb = new StringBuilder(8);
		var layout = GetKeyboardLayout(GetWindowThreadProcessId(fg, out _));
		var n = ToUnicodeEx(k.vkCode, k.scanCode, state, sb, sb.Capacity, 0x4 /* don't alter the keyboard state */, layout);
		if (n > 0 && !char.IsControl(sb[0]))
		{
			typed.Append(sb.ToString(0, n));
		}
		else if (n == 0)
		{
			// No character (e.g. a dead key): restart the word rather
			// than expand on the wrong letters.
			typed.Clear();
		}

		// The buffer keeps only the last 32 characters, more than the 24-character maximum
		// trigger.
		if (typed.Length > 32)
		{
			typed.Remove(0, typed.Length - 32);
		}

		return false;
	}

	private static bool Shift(Func<int, bool> down) => down(0x10) || down(0xA0) || down(0xA1);

	private static async Task ExpandAsync(Snippet s, string keep)
	{
		expanding = true;
		try
		{
			var text = Fill(s.Text) + keep;

			var erase = new List<INPUT>();
			// One backspace per trigger character; the completing key was swallowed, so nothing
			// else needs erasing.
			for (var i = 0; i < s.Trigger.Length; i++)
			{
				erase.Add(Key(0x08, false));
				erase.Add(Key(0x08, true));
			}

			Send(erase);

			// Up to 60 characters on a single line are typed; anything longer or multi-line is
			// pasted.
			if (text.Length <= 60 && !text.Contains('\n'))
			{
				var chars = new List<INPUT>();
				foreach (var ch in text)
				{
					chars.Add(Unicode(ch, false));
					chars.Add(Unicode(ch, true));
				}

				Send(chars);
			}
			else
			{
				// Long text: one clipboard hand-off is far more reliable than sending
				// thousands of key events. The clipboard is restored afterwards.
				string oldText = null;
				Image oldImage = null;
				System.Collections.Specialized.StringCollection oldFiles = null;
				try
				{
					if (System.Windows.Forms.Clipboard.ContainsText())
					{
						oldText = System.Windows.Forms.Clipboard.GetText();
					}
					else if (System.Windows.Forms.Clipboard.ContainsImage())
					{
						oldImage = System.Windows.Forms.Clipboard.GetImage();
					}
					else if (System.Windows.Forms.Clipboard.ContainsFileDropList())
					{
						oldFiles = System.Windows.Forms.Clipboard.GetFileDropList();
					}
				}
				catch
				{
				}

				// Clipboard history skips the temporary paste and the restore that follows.
				ClipHistory.IgnoreFor(2500);
				// Line breaks become CRLF whatever the stored form: "a\nb" and "a\r\nb" both paste
				// as "a\r\nb".
				System.Windows.Forms.Clipboard.SetText(text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
				Native.SendCtrl('V');
				// Gives the target time to read the clipboard before the old content is put back.
				await Task.Delay(400);
				ClipHistory.IgnoreFor(1500);

				try
				{
					if (oldText != null)
					{
						System.Windows.Forms.Clipboard.SetText(oldText);
					}
					else if (oldImage != null)
					{
						System.Windows.Forms.Clipboard.SetImage(oldImage);
					}
					else if (oldFiles != null)
					{
						System.Windows.Forms.Clipboard.SetFileDropList(oldFiles);
					}
					else
					{
						// If nothing restorable was on the clipboard, the pasted text is not left
						// behind.
						System.Windows.Forms.Clipboard.Clear();
					}
				}
				catch
				{
				}

				oldImage?.Dispose();
			}

			Log.Write("kısayol", "kullanıldı");
		}
		catch (Exception ex)
		{
			Log.Write("kısayol", "yazılamadı: " + ex.Message);
		}
		finally
		{
			expanding = false;
		}
	}

	private static string Fill(string text)
	{
		// Placeholders match case-insensitively and take the date and time at expansion time,
		// formatted for the app's culture.
		return text.Replace("{tarih}", DateTime.Today.ToString("d", L.Culture), StringComparison.OrdinalIgnoreCase)
			.Replace("{date}", DateTime.Today.ToString("d", L.Culture), StringComparison.OrdinalIgnoreCase)
			.Replace("{saat}", DateTime.Now.ToString("t", L.Culture), StringComparison.OrdinalIgnoreCase)
			.Replace("{time}", DateTime.Now.ToString("t", L.Culture), StringComparison.OrdinalIgnoreCase);
	}

	private static INPUT Key(ushort vk, bool up) => new() { type = 1, ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? 0x2u : 0u } };

	/// <summary>
	/// Flag 0x4 sends wScan as a UTF-16 unit, so characters type correctly regardless of layout.
	/// </summary>
	private static INPUT Unicode(char ch, bool up) => new() { type = 1, ki = new KEYBDINPUT { wScan = ch, dwFlags = 0x4 | (up ? 0x2u : 0u) } };

	/// <summary>Types the text as Unicode key events, without filling in placeholders.</summary>
	public static void TypeText(string text)
	{
		var inputs = new List<INPUT>();
		foreach (var ch in text)
		{
			inputs.Add(Unicode(ch, false));
			inputs.Add(Unicode(ch, true));
		}

		Send(inputs);
	}

	private static void Send(List<INPUT> inputs)
	{
		if (inputs.Count > 0)
		{
			SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<INPUT>());
		}
	}

	#region Native

	private const int WM_KEYDOWN = 0x100;
	private const int WM_KEYUP = 0x101;
	private const int WM_SYSKEYDOWN = 0x104;
	private const uint WM_TIMER = 0x113;
	private const int VK_SPACE = 0x20;

	private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

	private struct KBDLLHOOKSTRUCT
	{
		public uint vkCode;
		public uint scanCode;
		public uint flags;
		public uint time;
		public IntPtr extra;
	}

	private struct MSG
	{
		public IntPtr hwnd;
		public uint message;
		public IntPtr wParam;
		public IntPtr lParam;
		public uint time;
		public int x;
		public int y;
	}

	/// <summary>
	/// Size 40 with the key data at offset 8 matches the 64-bit INPUT union layout that SendInput
	/// checks against the size argument.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 40)]
	private struct INPUT
	{
		[FieldOffset(0)] public uint type;
		[FieldOffset(8)] public KEYBDINPUT ki;
	}

	private struct KEYBDINPUT
	{
		public ushort wVk;
		public ushort wScan;
		public uint dwFlags;
		public uint time;
		public IntPtr extra;
	}

	[DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint thread);
	[DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
	[DllImport("user32.dll")] private static extern bool PeekMessage(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);
	[DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint msg, IntPtr wParam, IntPtr lParam);
	[DllImport("user32.dll")] private static extern IntPtr SetTimer(IntPtr hwnd, IntPtr id, uint ms, IntPtr fn);
	[DllImport("user32.dll")] private static extern bool KillTimer(IntPtr hwnd, IntPtr id);
	[DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
	[DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
	[DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string name);
	[DllImport("user32.dll")] private static extern nint GetForegroundWindow();
	[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
	[DllImport("user32.dll")] private static extern short GetKeyState(int key);
	[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
	[DllImport("user32.dll")] private static extern nint GetKeyboardLayout(uint thread);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, StringBuilder buf, int size, uint flags, nint layout);
	[DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, INPUT[] inputs, int size);

	#endregion
}

/// <summary>Bir kısayol: yazılınca <see cref="Text"/> ile değiştirilen tetikleyici.</summary>
internal sealed class Snippet
{
	public string Id { get; set; } = "";
	public string Trigger { get; set; } = "";
	public string Text { get; set; } = "";
}
