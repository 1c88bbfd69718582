/*
 * Detects clock tampering by keeping an encrypted TimeTrackingData record under the local
 * application data folder and comparing the clock with it, with HTTP Date headers and with a
 * trusted floor. The floor is a trusted UTC base plus milliseconds counted by TickSource since
 * then, so GetTrustedUtcNow does not fall below it when the wall clock is set back. Public methods
 * touch the shared record only under _timeLock. The static constructor sets limits, endpoints and
 * delegates, then loads the record.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace Tortabex.Security;

public static class ServerTimeVerifier
{
	private static readonly string TimeDataFilePath;

	private static TimeTrackingData _cachedTimeData;

	private static readonly object _timeLock;

	private static readonly TimeSpan MaxAllowedTimeDrift;

	private static readonly TimeSpan MaxAllowedBackwardJump;

	private static readonly TimeSpan MinTimeBetweenValidations;

	private static readonly string[] TimeCheckEndpoints;

	/// <summary>
	/// UpdateServerTime, GetTrustedUtcNow and the floor use these delegates; ValidateSystemTime,
	/// VerifyWithNetworkTimeAsync and IsRapidValidationDetected read DateTime.UtcNow directly.
	/// </summary>
	internal static Func<DateTime> UtcNowSource;

	internal static Func<long> TickSource;

	private static long _lastFloorSaveTick;

	[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
	public static bool ValidateSystemTime()
	{
		try
		{
			lock (_timeLock)
			{
				DateTime dateTime = DateTime.UtcNow;
				if (!CheckBackwardJump(dateTime))
				{
					return false;
				}
				if (!CheckServerTimeConsistency(dateTime))
				{
					return false;
				}
				// LastCheckTime moves only after both checks pass, so a failed check keeps the
				// earlier reference.
				RecordCheckTime(dateTime);
				return true;
			}
		}
		catch (Exception)
		{
			// An unexpected exception lets validation pass.
			return true;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
	public static async Task<TimeVerificationResult> VerifyWithNetworkTimeAsync()
	{
		try
		{
			// Local time is read before the request, so drift includes latency, up to the 5-second
			// timeout per endpoint.
			DateTime localTime = DateTime.UtcNow;
			DateTime? networkTime = await GetNetworkTimeAsync();
			if (networkTime.HasValue)
			{
				// Drift is local minus network: local 12:10 against network 12:00 gives +10
				// minutes, over the 5-minute limit in either direction, so it fails.
				TimeSpan drift = localTime - networkTime.Value;
				if (Math.Abs(drift.TotalMinutes) > MaxAllowedTimeDrift.TotalMinutes)
				{
					return new TimeVerificationResult
					{
						IsValid = false,
						DetectedDrift = drift,
						Message = bva.epy.bha() + Math.Abs(drift.TotalMinutes).ToString(bva.epy.Gw()) + bva.epy.bhB(),
						NetworkTime = networkTime.Value,
						LocalTime = localTime
					};
				}
				lock (_timeLock)
				{
					if (_cachedTimeData == null)
					{
						_cachedTimeData = new TimeTrackingData();
					}
					// Only server time and check time are stored; LocalToServerOffset and the
					// floor stay as they were.
					_cachedTimeData.LastKnownServerTime = networkTime.Value;
					_cachedTimeData.LastServerTimeCheck = localTime;
					SaveTimeData();
				}
				return new TimeVerificationResult
				{
					IsValid = true,
					DetectedDrift = drift,
					Message = bva.epy.bhb(),
					NetworkTime = networkTime.Value,
					LocalTime = localTime
				};
			}
			return new TimeVerificationResult
			{
				IsValid = true,
				DetectedDrift = TimeSpan.Zero,
				Message = bva.epy.bhC(),
				LocalTime = localTime
			};
		}
		catch (Exception ex)
		{
			return new TimeVerificationResult
			{
				IsValid = true,
				Message = bva.epy.bhc() + ex.Message
			};
		}
	}

	public static void UpdateServerTime(DateTime serverTime)
	{
		try
		{
			lock (_timeLock)
			{
				if (_cachedTimeData == null)
				{
					_cachedTimeData = new TimeTrackingData();
				}
				DateTime arg = UtcNowSource();
				// Offset is local minus server: local 12:03, server 12:00 gives +3 minutes, which
				// GetTrustedUtcNow later subtracts.
				TimeSpan localToServerOffset = arg - serverTime;
				_cachedTimeData.LastKnownServerTime = serverTime;
				_cachedTimeData.LastServerTimeCheck = arg;
				_cachedTimeData.LocalToServerOffset = localToServerOffset;
				_cachedTimeData.LastSuccessfulValidation = arg;
				// Unlike RaiseTrustedFloor, this resets the floor even to an earlier time and
				// restarts tick accrual.
				_cachedTimeData.TrustedBaseUtc = serverTime;
				_cachedTimeData.TrustedAccrued = TimeSpan.Zero;
				_cachedTimeData.TrustedLastTick = TickSource();
				SaveTimeData();
			}
		}
		catch (Exception)
		{
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
	public static DateTime GetTrustedUtcNow()
	{
		DateTime dateTime = UtcNowSource();
		try
		{
			lock (_timeLock)
			{
				// The offset applies only with a stored server time whose last check is under 7
				// days old by the local clock.
				if (_cachedTimeData != null && _cachedTimeData.LastKnownServerTime != default(DateTime) && (UtcNowSource() - _cachedTimeData.LastServerTimeCheck).TotalDays < 7.0)
				{
					dateTime = UtcNowSource() - _cachedTimeData.LocalToServerOffset;
				}
				// The later value wins: floor 10:05 and corrected clock 09:00 return 10:05.
				DateTime dateTime2 = GetTrustedFloor();
				if (dateTime2 > dateTime)
				{
					dateTime = dateTime2;
				}
			}
		}
		catch (Exception)
		{
		}
		return dateTime;
	}

	public static bool HasTrustedFloor
	{
		get
		{
			lock (_timeLock)
			{
				return _cachedTimeData != null && _cachedTimeData.TrustedBaseUtc != default(DateTime);
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
	public static void RaiseTrustedFloor(DateTime trustedUtc)
	{
		try
		{
			lock (_timeLock)
			{
				if (_cachedTimeData == null)
				{
					_cachedTimeData = new TimeTrackingData();
				}
				// The floor only moves forward; a time at or below it, accrued ticks included, is
				// ignored.
				DateTime dateTime = GetTrustedFloor();
				if (trustedUtc <= dateTime)
				{
					return;
				}
				_cachedTimeData.TrustedBaseUtc = trustedUtc;
				_cachedTimeData.TrustedAccrued = TimeSpan.Zero;
				_cachedTimeData.TrustedLastTick = TickSource();
				SaveTimeData();
			}
		}
		catch (Exception)
		{
		}
	}

	private static DateTime GetTrustedFloor()
	{
		// MinValue means no floor, so comparisons with it never raise a time. Callers hold
		// _timeLock because this updates the record.
		if (_cachedTimeData == null || _cachedTimeData.TrustedBaseUtc == default(DateTime))
		{
			return DateTime.MinValue;
		}
		long num = TickSource();
		long trustedLastTick = _cachedTimeData.TrustedLastTick;
		// Ticks accrue only if the counter has not gone back, as after a system restart; that gap
		// is lost and the current tick becomes the baseline. Base 10:00, last tick 1,000,000, now
		// 1,090,000 gives 10:01:30.
		if (trustedLastTick > 0 && num >= trustedLastTick)
		{
			_cachedTimeData.TrustedAccrued += TimeSpan.FromMilliseconds(num - trustedLastTick);
		}
		_cachedTimeData.TrustedLastTick = num;
		// Saves at most once per 60,000 ms of ticks, or when the counter drops below the last save
		// mark.
		if (num - _lastFloorSaveTick > 60000 || num < _lastFloorSaveTick)
		{
			_lastFloorSaveTick = num;
			SaveTimeData();
		}
		return _cachedTimeData.TrustedBaseUtc + _cachedTimeData.TrustedAccrued;
	}

	[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
	public static bool IsRapidValidationDetected()
	{
		try
		{
			lock (_timeLock)
			{
				if (_cachedTimeData == null)
				{
					return false;
				}
				// Calls within a minute of LastSuccessfulValidation increment the count; from
				// zero, the 11th such call and later ones report true. A call a minute or more
				// later resets it.
				if (DateTime.UtcNow - _cachedTimeData.LastSuccessfulValidation < TimeSpan.FromMinutes(1.0))
				{
					_cachedTimeData.RapidValidationCount++;
					if (_cachedTimeData.RapidValidationCount > 10)
					{
						return true;
					}
				}
				else
				{
					_cachedTimeData.RapidValidationCount = 0;
				}
				return false;
			}
		}
		catch (Exception)
		{
			return false;
		}
	}

	private static bool CheckBackwardJump(DateTime now)
	{
		if (_cachedTimeData == null)
		{
			return true;
		}
		TimeSpan timeSpan = now - _cachedTimeData.LastCheckTime;
		// A jump more than 10 minutes back is counted and fails once the count exceeds 3; any
		// forward step resets it, and a smaller step back changes nothing.
		if (timeSpan.TotalMinutes < 0.0 - MaxAllowedBackwardJump.TotalMinutes)
		{
			_cachedTimeData.BackwardJumpCount++;
			if (_cachedTimeData.BackwardJumpCount > 3)
			{
				return false;
			}
		}
		else if (timeSpan.TotalHours > 0.0)
		{
			_cachedTimeData.BackwardJumpCount = 0;
		}
		return true;
	}

	private static bool CheckServerTimeConsistency(DateTime now)
	{
		if (_cachedTimeData == null || _cachedTimeData.LastKnownServerTime == default(DateTime))
		{
			return true;
		}
		TimeSpan ts = now - _cachedTimeData.LastServerTimeCheck;
		// Skipped when the last server check is over 7 days old.
		if (ts.TotalDays > 7.0)
		{
			return true;
		}
		DateTime dateTime = _cachedTimeData.LastKnownServerTime + ts;
		// Fails when the offset-corrected clock is more than a day behind the stored server time
		// advanced by local elapsed time, while the last server check is under 3 days old.
		if ((now - _cachedTimeData.LocalToServerOffset - dateTime).TotalDays < -1.0 && ts.TotalDays < 3.0)
		{
			return false;
		}
		return true;
	}

	private static void RecordCheckTime(DateTime now)
	{
		if (_cachedTimeData == null)
		{
			_cachedTimeData = new TimeTrackingData();
		}
		_cachedTimeData.LastCheckTime = now;
		SaveTimeData();
	}

	private static async Task<DateTime?> GetNetworkTimeAsync()
	{
		using HttpClient httpClient = new HttpClient();
		// Endpoints are tried in order with HEAD requests; the first response with a Date header
		// wins, whatever its status, and errors move to the next endpoint.
		httpClient.Timeout = TimeSpan.FromSeconds(5.0);
		string[] timeCheckEndpoints = TimeCheckEndpoints;
		for (int num = 0; num < timeCheckEndpoints.Length; num++)
		{
			string endpoint = timeCheckEndpoints[num];
			try
			{
				using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, endpoint);
				HttpResponseMessage httpResponseMessage = await httpClient.SendAsync(request).ConfigureAwait(continueOnCapturedContext: false);
				if (httpResponseMessage.Headers.Date.HasValue)
				{
					return httpResponseMessage.Headers.Date.Value.UtcDateTime;
				}
			}
			catch (Exception)
			{
			}
		}
		return null;
	}

	private static void LoadTimeData()
	{
		try
		{
			if (System.IO.File.Exists(TimeDataFilePath))
			{
				// A missing file, or one that fails to decrypt or parse, gives an empty record and
				// the history starts over.
				_cachedTimeData = JsonSerializer.Deserialize<TimeTrackingData>(Decrypt(System.IO.File.ReadAllText(TimeDataFilePath)));
			}
			else
			{
				_cachedTimeData = new TimeTrackingData();
			}
		}
		catch (Exception)
		{
			_cachedTimeData = new TimeTrackingData();
		}
	}

	private static void SaveTimeData()
	{
		try
		{
			string text = Encrypt(JsonSerializer.Serialize(_cachedTimeData));
			// Write failures are ignored, leaving changes only in memory.
			System.IO.File.WriteAllText(TimeDataFilePath, text);
		}
		catch (Exception)
		{
		}
	}

	private static string Encrypt(string plainText)
	{
		// The password includes machine and user names, so a file from another machine or account
		// fails to decrypt and loading starts empty.
		string s = Environment.MachineName + bva.epy.fQ() + Environment.UserName + bva.epy.vo();
		using System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create();
		using System.Security.Cryptography.Rfc2898DeriveBytes rfc2898DeriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(s, System.Text.Encoding.UTF8.GetBytes(bva.epy.vP()), 10000, System.Security.Cryptography.HashAlgorithmName.SHA256);
		// PBKDF2 with SHA-256 and 10,000 iterations yields a 32-byte AES-256 key; a random IV is
		// written as the first 16 bytes.
		aes.Key = rfc2898DeriveBytes.GetBytes(32);
		aes.GenerateIV();
		using System.Security.Cryptography.ICryptoTransform cryptoTransform = aes.CreateEncryptor();
		using System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
		memoryStream.Write(aes.IV, 0, aes.IV.Length);
		// Disposing the writer and crypto stream flushes the final padded block before ToArray,
		// which still works on the closed MemoryStream.
		using (System.Security.Cryptography.CryptoStream stream = new System.Security.Cryptography.CryptoStream(memoryStream, cryptoTransform, System.Security.Cryptography.CryptoStreamMode.Write))
		using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(stream))
		{
			streamWriter.Write(plainText);
		}
		return Convert.ToBase64String(memoryStream.ToArray());
	}

	private static string Decrypt(string cipherText)
	{
		string s = Environment.MachineName + bva.epy.fQ() + Environment.UserName + bva.epy.vo();
		byte[] array = Convert.FromBase64String(cipherText);
		using System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create();
		using System.Security.Cryptography.Rfc2898DeriveBytes rfc2898DeriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(s, System.Text.Encoding.UTF8.GetBytes(bva.epy.vP()), 10000, System.Security.Cryptography.HashAlgorithmName.SHA256);
		aes.Key = rfc2898DeriveBytes.GetBytes(32);
		// Input shorter than 16 bytes throws here, and a wrong key usually fails at the padding
		// check; LoadTimeData catches both.
		byte[] array2 = new byte[16];
		Array.Copy(array, 0, array2, 0, 16);
		aes.IV = array2;
		using System.Security.Cryptography.ICryptoTransform cryptoTransform = aes.CreateDecryptor();
		using System.IO.MemoryStream stream = new System.IO.MemoryStream(array, 16, array.Length - 16);
		using System.Security.Cryptography.CryptoStream stream2 = new System.Security.Cryptography.CryptoStream(stream, cryptoTransform, System.Security.Cryptography.CryptoStreamMode.Read);
		using System.IO.StreamReader streamReader = new System.IO.StreamReader(stream2);
		return streamReader.ReadToEnd();
	}

	static ServerTimeVerifier()
	{
		_timeLock = new object();
		MaxAllowedTimeDrift = TimeSpan.FromMinutes(5.0);
		MaxAllowedBackwardJump = TimeSpan.FromMinutes(10.0);
		MinTimeBetweenValidations = TimeSpan.FromSeconds(30.0);
		TimeCheckEndpoints = new string[3] {
			bva.epy.vM(),
			bva.epy.vm(),
			bva.epy.vN()
		};
		UtcNowSource = () => DateTime.UtcNow;
		TickSource = () => Environment.TickCount64;
		try
		{
			string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), bva.epy.HR());
			if (!System.IO.Directory.Exists(path))
			{
				System.IO.Directory.CreateDirectory(path);
			}
			TimeDataFilePath = System.IO.Path.Combine(path, bva.epy.vn());
			LoadTimeData();
		}
		catch (Exception)
		{
			// Here the record is not loaded and stays null until a method creates one, saved under
			// the temp folder.
			TimeDataFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), bva.epy.vO());
		}
	}
}
