/*
 * Drives the Windows SAPI speech engine purely by late-bound COM, calling methods and properties
 * by name through reflection on an activated SpVoice object. A WindowsVoice exists only after
 * TryCreate has activated SAPI.SpVoice and found at least one installed voice. The preferFemale
 * overload may then switch to the first female voice, and it records the resulting gender. Speak
 * queues asynchronous speech to the default device, while RenderMarkup temporarily points the
 * voice at an in-memory stream, speaks synchronously and returns that stream's PCM. Everything
 * shares the one COM object in _voice, which Dispose clears.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

namespace PetCompanion.Wpf.Audio;

/// <summary>
/// Windows' own speech engine, spoken through SAPI over COM with no DLL imports.
/// Returns null when the engine or any installed voice is missing.
/// </summary>
internal sealed class WindowsVoice : IDisposable
{
    private const int SpeakAsync = 0x1;   // SpeechVoiceSpeakFlags.SVSFlagsAsync
    private const int PurgeBeforeSpeak = 0x2;
    /// <summary>
    /// Makes Speak parse the text as SAPI XML, which the pitch element needs. Plain text is escaped
    /// beforehand so it stays text.
    /// </summary>
    private const int IsXml = 0x8;
    private const int RunningStateSpeaking = 2;

    private object? _voice;

    private WindowsVoice(object voice) => _voice = voice;

    /// <summary>Whether the voice chosen at creation sits in Windows' female gender bucket (Microsoft Zira or a localized equivalent), measured once so it never varies per cue.</summary>
    public bool IsFemale { get; private set; }
    /// <summary>
    /// Builds on the basic TryCreate. Any listed COM or binding failure while picking or querying a
    /// voice is swallowed, which leaves IsFemale false but still returns the working voice.
    /// </summary>
    public static WindowsVoice? TryCreate(out string? unavailableReason, bool preferFemale)
    {
        WindowsVoice? created = TryCreate(out unavailableReason);
        object? sapi = created?._voice;
        if (sapi is null) return created;
        try
        {
            if (preferFemale)
            {
                object? voices = null;
                try
                {
                    // Lists the installed voice tokens whose Gender attribute is Female; the first
                    // one, if any, becomes the active Voice through PutRef.
                    voices = Call(sapi, "GetVoices", "Gender=Female", string.Empty);
                    if (voices is not null && Convert.ToInt32(Get(voices, "Count")) > 0)
                        if (Call(voices, "Item", 0) is { } first)
                            PutRef(sapi, "Voice", first);
                }
                finally { if (voices is not null) Release(voices); }
            }
            // This is measured from whatever voice is active afterwards. So it is also true when
            // the default voice is female and preferFemale was false, and false when no female
            // voice is installed.
            created!.IsFemale = string.Equals(CurrentGender(sapi!), "Female", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException or InvalidCastException or MissingMethodException) { }
        return created;
    }

    private static string? CurrentGender(object sapi)
    {
        object? voice = null;
        try { voice = Get(sapi, "Voice"); return voice is null ? null : Call(voice, "GetAttribute", "Gender") as string; }
        finally { if (voice is not null) Release(voice); }
    }

    /// <summary>Renders a sentence to PCM without speaking it, for the voice pack. Null when there is no installed voice.</summary>
    public short[]? Render(string text, int rate, int pitch, out int sampleRate)
    {
        // Escaping <, >, & and quotes keeps the text from being read as markup once IsXml is set.
        // Pitch is clamped to -10..10.
        string escaped = SecurityElement.Escape(text) ?? string.Empty;
        string markup = pitch == 0 ? escaped
            : $"<pitch absmiddle=\"{Math.Clamp(pitch, -10, 10)}\">{escaped}</pitch>";
        return RenderMarkup(markup, rate, out sampleRate);
    }

    /// <summary>Renders SAPI XML markup to PCM without speaking it.</summary>
    public short[]? RenderMarkup(string markup, int rate, out int sampleRate)
    {
        sampleRate = 22050;
        object sapi = _voice ?? throw new ObjectDisposedException(nameof(WindowsVoice));
        object? stream = null;
        try
        {
            // The class is looked up by ProgID; if it is not registered, rendering returns null.
            Type? memoryStream = Type.GetTypeFromProgID("SAPI.SpMemoryStream", throwOnError: false);
            stream = memoryStream is not null ? Activator.CreateInstance(memoryStream) ?? null : null;
            if (stream is null) return null;

            try
            {
                // 22 kHz 16-bit mono is SAPI5 format type 22.
                object? format = Get(stream, "Format");
                // Failure here is ignored because TryReadMonoRate reads back the format the stream
                // really has.
                if (format is not null) { Set(format, "Type", Format22kHz16BitMono); PutRef(stream, "Format", format); }
            }
            catch (Exception ex) when (ex is COMException or TargetInvocationException or MissingMethodException) { }

            // Redirecting the output makes the synchronous Speak below write into the stream
            // instead of the speakers; the finally block undoes this.
            PutRef(sapi, "AudioOutputStream", stream);
            Set(sapi, "Volume", 100);                 // the caller decides loudness, not SAPI
            Set(sapi, "Rate", Math.Clamp(rate, -10, 10));
            // Spoken synchronously, so the memory stream is complete before it is read.
            // IsXml lets the pitch markup through.
            Call(sapi, "Speak", markup, IsXml);

            // An unrecognised format type gives rate 0 and a null result. Fewer than 4 bytes of
            // audio also counts as nothing rendered.
            if (!TryReadMonoRate(stream, out sampleRate)) return null;
            if (Call(stream, "GetData") is not byte[] bytes || bytes.Length < 4) return null;

            // The bytes are reinterpreted as 16-bit samples in machine byte order, and halving the
            // length drops an odd trailing byte.
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return samples;
        }
        finally
        {
            if (stream is not null)
            {
                // A null output returns the voice to the default audio device.
                try { PutRef(sapi, "AudioOutputStream", new DispatchWrapper(null)); }
                catch (Exception ex) when (ex is COMException or TargetInvocationException or MissingMethodException) { }
                Release(stream);
            }
        }
    }

    /// <summary>The actual rate an engine produced, read from its own format object rather than trusted from what it was asked for.</summary>
    private static bool TryReadMonoRate(object stream, out int sampleRate)
    {
        sampleRate = 22050;
        object? format = null;
        try
        {
            format = Get(stream, "Format");
            // A missing format object is taken as the requested type 22, that is 22050 Hz.
            int type = format is null ? Format22kHz16BitMono : Convert.ToInt32(Get(format, "Type"));
            sampleRate = type switch
            {
                6 => 8000, 10 => 11025, 14 => 12000, 18 => 16000, 22 => 22050,
                26 => 24000, 30 => 32000, 34 => 44100, 38 => 48000, _ => 0,
            };
            return sampleRate > 0;
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException or InvalidCastException)
        {
            // If the type cannot be read, the 22050 preset above stands and rendering goes on at
            // that rate.
            return true;
        }
        finally { if (format is not null) Release(format); }
    }
    // SAPI5 audio format constants (SpeechAudioFormatType), per the SAPI SDK enum.
    private const int Format22kHz16BitMono = 22;

    /// <summary>
    /// Returns null with a readable reason when SAPI.SpVoice is not registered, when activation
    /// yields null, or when no voices are installed. The listed exceptions are caught too, and any
    /// object already made is released.
    /// </summary>
    public static WindowsVoice? TryCreate(out string? unavailableReason)
    {
        unavailableReason = null;
        object? voice = null;
        try
        {
            Type? progId = Type.GetTypeFromProgID("SAPI.SpVoice", throwOnError: false);
            if (progId is null) { unavailableReason = "Windows speech is not installed on this PC."; return null; }

            voice = Activator.CreateInstance(progId);
            if (voice is null) { unavailableReason = "Windows speech could not be started."; return null; }

            if (CountVoices(voice) == 0)
            {
                Release(voice);
                unavailableReason = "No Windows voice is installed. Voices are added in Windows Settings › Time & language › Speech.";
                return null;
            }
            return new WindowsVoice(voice);
        }
        catch (Exception ex) when (ex is COMException or TargetInvocationException or InvalidCastException or UnauthorizedAccessException or NotSupportedException or MissingMethodException)
        {
            if (voice is not null) Release(voice);
            // TargetInvocationException wraps the COM error, so the inner message is shown when
            // there is one.
            unavailableReason = "Windows speech could not be started: " + (ex.InnerException ?? ex).Message;
            return null;
        }
    }
    /// <summary>
    /// Returns at once: SpeakAsync queues the speech, and PurgeBeforeSpeak drops whatever this
    /// voice was still saying. Volume is clamped to 0..100 and rate to -10..10 first.
    /// </summary>
    public void Speak(string text, int volume, int rate, int pitch)
    {
        object voice = _voice ?? throw new ObjectDisposedException(nameof(WindowsVoice));
        Set(voice, "Volume", Math.Clamp(volume, 0, 100));
        Set(voice, "Rate", Math.Clamp(rate, -10, 10));

        string escaped = SecurityElement.Escape(text) ?? string.Empty;
        string markup = pitch == 0
            ? escaped
            : $"<pitch absmiddle=\"{Math.Clamp(pitch, -10, 10)}\">{escaped}</pitch>";

        Call(voice, "Speak", markup, SpeakAsync | PurgeBeforeSpeak | IsXml);
    }

    public void Stop()
    {
        // Speaking an empty string with the purge flag clears the queue and silences the voice.
        // After Dispose this does nothing.
        if (_voice is { } voice) Call(voice, "Speak", string.Empty, SpeakAsync | PurgeBeforeSpeak);
    }

    public bool IsSpeaking
    {
        get
        {
            if (_voice is not { } voice) return false;
            object? status = null;
            try
            {
                status = Get(voice, "Status");
                // True only while SAPI reports running state 2, speaking; an idle or disposed
                // voice gives false.
                return status is not null && Convert.ToInt32(Get(status, "RunningState")) == RunningStateSpeaking;
            }
            finally { if (status is not null) Release(status); }
        }
    }

    public void Dispose()
    {
        object? voice = _voice;
        // The field is cleared before releasing, so a second Dispose returns early and Speak,
        // Render and RenderMarkup throw ObjectDisposedException.
        _voice = null;
        if (voice is null) return;
        try { Call(voice, "Speak", string.Empty, SpeakAsync | PurgeBeforeSpeak); }
        catch (Exception ex) when (ex is COMException or TargetInvocationException) { }
        Release(voice);
    }

    private static int CountVoices(object voice)
    {
        object? voices = null;
        try
        {
            // Empty required and optional attribute strings select every installed voice token.
            voices = Call(voice, "GetVoices", string.Empty, string.Empty);
            return voices is null ? 0 : Convert.ToInt32(Get(voices, "Count"));
        }
        finally { if (voices is not null) Release(voices); }
    }

    /// <summary>
    /// InvokeMember on a COM object's runtime type dispatches by name through IDispatch, so no
    /// interop assembly or DLL import is needed.
    /// </summary>
    private static object? Call(object target, string method, params object[] args) =>
        target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args);

    private static object? Get(object target, string property) =>
        target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null);

    private static void Set(object target, string property, object value) =>
        target.GetType().InvokeMember(property, BindingFlags.SetProperty, null, target, new object[] { value });

    /// <summary>Assigns a COM object-valued property (late-bound <c>PutRef</c>), which ordinary <c>SetProperty</c> cannot do for a non-scalar value.</summary>
    private static void PutRef(object target, string property, object value) =>
        target.GetType().InvokeMember(property, BindingFlags.PutRefDispProperty, null, target, new object[] { value });

    private static void Release(object comObject)
    {
        try
        {
            // FinalReleaseComObject drops every runtime reference to the object at once, so
            // callers must not touch it afterwards. Non-COM values are left alone.
            if (Marshal.IsComObject(comObject)) Marshal.FinalReleaseComObject(comObject);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidComObjectException) { }
    }
}
