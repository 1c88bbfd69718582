/*
 * Treats the process as trusted only when no debugger is found and the assembly file carries a
 * valid Authenticode signature from the expected certificate. IsTrusted runs the debugger probes
 * first, so a detected debugger returns false before any signature work. Exceptions caught inside
 * either check make it give the untrusted answer.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Tortabex.Security;

internal static class IntegrityGuard  {
	[DllImport("kernel32.dll")]
	private static extern bool IsDebuggerPresent();

	[DllImport("kernel32.dll")]
	private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, out bool pbDebuggerPresent);

	[DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
	private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

	/// <summary>
	/// Win32 WTD_CACHE_ONLY_URL_RETRIEVAL: WinVerifyTrust uses only cached URL data, so
	/// verification makes no network fetch.
	/// </summary>
	private const uint WtdCacheOnlyUrlRetrieval = 4096u;

	private static readonly Guid WintrustActionGenericVerifyV2 = new Guid(bva.epy.vl());

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct WintrustFileInfo {
		public uint cbStruct;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pcwszFilePath;
		public IntPtr hFile;
		public IntPtr pgKnownSubject;
	}

	private struct WintrustData {
		public uint cbStruct;
		public IntPtr pPolicyCallbackData;
		public IntPtr pSIPClientData;
		public uint dwUIChoice;
		public uint fdwRevocationChecks;
		public uint dwUnionChoice;
		public IntPtr pFile;
		public uint dwStateAction;
		public IntPtr hWVTStateData;
		public IntPtr pwszURLReference;
		public uint dwProvFlags;
		public uint dwUIContext;
		public IntPtr pSignatureSettings;
	}

	[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
	public static bool IsDebuggerAttached() {
		try {
			if (IsDebuggerPresent()) {
				return true;
			}

			// The single & evaluates both sides; this passes only when the call succeeds and also
			// reports a debugger on the current process.
			if (CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, out var isDebuggerPresent) & isDebuggerPresent) {
				return true;
			}

			if (Debugger.IsAttached) {
				return true;
			}

			// Timing probe: 10,000 XOR steps normally finish far below 500 ms, so a longer run is
			// taken as the code being stepped or paused.
			Stopwatch stopwatch = Stopwatch.StartNew();
			int num = 0;
			for (int i = 0; i < 10000; i++) {
				num ^= i;
			}

			stopwatch.Stop();
			if (stopwatch.ElapsedMilliseconds > 500 && num != int.MinValue) {
				return true;
			}

			return false;
		} catch {
			// A probe that throws counts as a debugger being present.
			return true;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
	public static bool HasValidSignature() {
		// With no expected thumbprint from bva.epy.cD(), the check returns true without calling
		// WinVerifyTrust.
		if (string.IsNullOrEmpty(bva.epy.cD()))
			return true;

		string text;
		try {
			text = typeof(IntegrityGuard).Assembly.Location;
		} catch {
			return false;
		}

		if (string.IsNullOrEmpty(text))
			return false;

		WintrustFileInfo fileInfo = new WintrustFileInfo {
			cbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo)),
			pcwszFilePath = text,
			hFile = IntPtr.Zero,
			pgKnownSubject = IntPtr.Zero
		};

		// Win32 values: UI choice 2 shows no UI, revocation checks 0 are off, union choice 1 makes
		// pFile a file-info pointer, and state action 1 verifies and keeps state open for the
		// close call below.
		WintrustData trustData = new WintrustData {
			cbStruct = (uint)Marshal.SizeOf(typeof(WintrustData)),
			dwUIChoice = 2u,
			fdwRevocationChecks = 0u,
			dwUnionChoice = 1u,
			dwStateAction = 1u,
			dwProvFlags = WtdCacheOnlyUrlRetrieval
		};

		IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
		IntPtr intPtr2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustData)));

		bool flag;
		try {
			// The file-info struct goes to unmanaged memory first so its address can be stored in
			// pFile before trustData is copied.
			Marshal.StructureToPtr(fileInfo, intPtr, fDeleteOld: false);
			trustData.pFile = intPtr;
			Marshal.StructureToPtr(trustData, intPtr2, fDeleteOld: false);
			uint num = WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, intPtr2);
			// Only a return of 0 counts as verified; an unsigned or altered file gives a nonzero
			// code.
			flag = num == 0;
			// Reading the struct back picks up hWVTStateData set by the verify call; state action
			// 2 then releases it, and that call's result is ignored.
			WintrustData closeData = (WintrustData)Marshal.PtrToStructure(intPtr2, typeof(WintrustData));
			closeData.dwStateAction = 2u;
			Marshal.StructureToPtr(closeData, intPtr2, fDeleteOld: false);
			WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, intPtr2);
		} catch {
			return false;
		} finally {
			Marshal.FreeHGlobal(intPtr);
			Marshal.FreeHGlobal(intPtr2);
		}

		if (!flag)
			return false;

		try {
			using X509Certificate2 x509Certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(text));
			// A valid signature from another certificate still fails: the signer's SHA-1
			// thumbprint must equal the expected one, ignoring case.
			return string.Equals(x509Certificate.Thumbprint, bva.epy.cD(), StringComparison.OrdinalIgnoreCase);
		} catch {
			return false;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
	public static bool IsTrusted() {
		if (IsDebuggerAttached())
			return false;

		if (!HasValidSignature())
			return false;

		return true;
	}
}
