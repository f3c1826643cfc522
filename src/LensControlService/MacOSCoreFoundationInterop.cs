/*
 * Reads Info.plist strings and the install date of the main bundle, and drives the main thread's
 * run loop, through P/Invoke into CoreFoundation. StartMainRunLoop stores the current run loop in
 * a static field and spins CFRunLoopRunInMode until a static reset event is set. StopMainRunLoop
 * sets that event and stops and wakes the stored loop, and it is chained onto the host task so
 * that a failed host ends the loop. Objects from Create or Copy calls are released with CFRelease,
 * while results of Get calls are not owned and are left alone.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService
{
	public interface IMacOSCoreFoundationInterop
	{
		string GetInfoDictionaryValue(string key);
		DateTime GetAppInstallDate();
	}

	/// <summary>
	/// Calls into the macOS CoreFoundation framework: the main bundle's Info.plist and the run loops.
	/// </summary>
	[SupportedOSPlatform("macos")]
	public class MacOSCoreFoundationInterop : IMacOSCoreFoundationInterop
	{
		private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
		private const uint kCFStringEncodingASCII = 0x0600;
		private const uint kCFStringEncodingUTF8 = 0x08000100;
		private const int kCFRunLoopRunFinished = 1;

		/// <summary>
		/// Once set, this event is never reset, so a later StartMainRunLoop call exits its loop
		/// without running it.
		/// </summary>
		private static readonly ManualResetEventSlim mainRunLoopStopRequested = new(initialState: false);
		/// <summary>
		/// Stays zero until StartMainRunLoop runs, and while it is zero StopMainRunLoop only sets
		/// the event and skips the CoreFoundation calls.
		/// </summary>
		private static IntPtr mainRunLoop;

		/// <summary>
		/// Drives the main run loop on the calling (main) thread until <see cref="StopMainRunLoop"/> is called
		/// or the service host fails; the host's failure is then rethrown.
		/// </summary>
		public static void StartMainRunLoop(Task? serviceHostTask)
		{
			mainRunLoop = CFRunLoopGetCurrent();
			// NotOnRanToCompletion means only a faulted or canceled host stops the loop here. A
			// host that finishes normally, or a null task, leaves stopping to an explicit
			// StopMainRunLoop call.
			serviceHostTask?.ContinueWith(_ => StopMainRunLoop(), TaskContinuationOptions.NotOnRanToCompletion);

			var defaultMode = CFStringCreateWithCString(IntPtr.Zero, "kCFRunLoopDefaultMode", kCFStringEncodingASCII);
			// Each pass runs the loop for at most one second, so a Set that misses CFRunLoopStop
			// is still seen at the next check.
			while (!mainRunLoopStopRequested.IsSet)
			{
				// A run loop with no source returns at once: wait for the stop request instead.
				if (CFRunLoopRunInMode(defaultMode, 1, false) == kCFRunLoopRunFinished)
				{
					// Wait returns early when the event is set and otherwise after one second.
					mainRunLoopStopRequested.Wait(TimeSpan.FromSeconds(1));
				}
			}

			CFRelease(defaultMode);

			// For a faulted or canceled host, GetResult rethrows its exception, or a
			// TaskCanceledException, to the caller. A host that is still running or has succeeded
			// returns normally.
			if (serviceHostTask is { IsCompleted: true, IsCompletedSuccessfully: false })
			{
				serviceHostTask.GetAwaiter().GetResult();
			}
		}

		public static void StopMainRunLoop()
		{
			// The event is set before the loop is stopped, so a stop that lands between loop runs
			// is not lost, because the while condition still sees it.
			mainRunLoopStopRequested.Set();

			if (mainRunLoop != IntPtr.Zero)
			{
				CFRunLoopStop(mainRunLoop);
				CFRunLoopWakeUp(mainRunLoop);
			}
		}

		/// <summary>
		/// Reads a string value of the main bundle's Info.plist, or an empty string when it has none.
		/// </summary>
		public string GetInfoDictionaryValue(string key)
		{
			var cfKey = CFStringCreateWithCString(IntPtr.Zero, key, kCFStringEncodingUTF8);
			try
			{
				var value = CFBundleGetValueForInfoDictionaryKey(CFBundleGetMainBundle(), cfKey);
				if (value == IntPtr.Zero)
				{
					return string.Empty;
				}

				// The buffer holds the worst-case UTF-8 size plus a NUL. For example, if
				// CoreFoundation reports 15 bytes for a 5-unit string, the buffer is 16 bytes.
				var buffer = new byte[CFStringGetMaximumSizeForEncoding(CFStringGetLength(value), kCFStringEncodingUTF8) + 1];
				if (!CFStringGetCString(value, buffer, buffer.Length, kCFStringEncodingUTF8))
				{
					return string.Empty;
				}

				// Decodes only up to the NUL that CFStringGetCString writes, so the unused buffer
				// bytes are dropped.
				return Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
			}
			finally
			{
				CFRelease(cfKey);
			}
		}

		/// <summary>
		/// Gets the creation date of the main bundle, which is when the application was installed.
		/// </summary>
		public DateTime GetAppInstallDate()
		{
			var bundleUrl = CFBundleCopyBundleURL(CFBundleGetMainBundle());
			if (bundleUrl == IntPtr.Zero)
			{
				throw new InvalidOperationException("The main bundle has no URL.");
			}

			try
			{
				// A path longer than this fixed 1024-byte buffer makes the conversion fail, and
				// the method then throws.
				var path = new byte[1024];
				if (!CFURLGetFileSystemRepresentation(bundleUrl, true, path, path.Length))
				{
					throw new InvalidOperationException("The main bundle URL has no file system path.");
				}

				return Directory.GetCreationTime(Encoding.UTF8.GetString(path, 0, Array.IndexOf(path, (byte)0)));
			}
			finally
			{
				CFRelease(bundleUrl);
			}
		}

		[DllImport(CoreFoundationLibrary)]
		public static extern IntPtr CFRunLoopGetCurrent();

		[DllImport(CoreFoundationLibrary)]
		public static extern void CFRunLoopRun();

		[DllImport(CoreFoundationLibrary)]
		private static extern int CFRunLoopRunInMode(IntPtr mode, double seconds, [MarshalAs(UnmanagedType.U1)] bool returnAfterSourceHandled);

		[DllImport(CoreFoundationLibrary)]
		public static extern void CFRunLoopStop(IntPtr runLoop);

		[DllImport(CoreFoundationLibrary)]
		public static extern void CFRunLoopWakeUp(IntPtr runLoop);

		[DllImport(CoreFoundationLibrary)]
		public static extern void CFRunLoopAddSource(IntPtr runLoop, IntPtr source, IntPtr mode);

		[DllImport(CoreFoundationLibrary)]
		public static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string cStr, uint encoding);

		[DllImport(CoreFoundationLibrary)]
		private static extern nint CFStringGetLength(IntPtr theString);

		[DllImport(CoreFoundationLibrary)]
		private static extern nint CFStringGetMaximumSizeForEncoding(nint length, uint encoding);

		[DllImport(CoreFoundationLibrary)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool CFStringGetCString(IntPtr theString, byte[] buffer, nint bufferSize, uint encoding);

		[DllImport(CoreFoundationLibrary)]
		private static extern IntPtr CFBundleGetMainBundle();

		[DllImport(CoreFoundationLibrary)]
		private static extern IntPtr CFBundleGetValueForInfoDictionaryKey(IntPtr bundle, IntPtr key);

		[DllImport(CoreFoundationLibrary)]
		private static extern IntPtr CFBundleCopyBundleURL(IntPtr bundle);

		[DllImport(CoreFoundationLibrary)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool CFURLGetFileSystemRepresentation(IntPtr url, [MarshalAs(UnmanagedType.U1)] bool resolveAgainstBase, byte[] buffer, nint maxBufLen);

		[DllImport(CoreFoundationLibrary)]
		private static extern void CFRelease(IntPtr cf);
	}
}
