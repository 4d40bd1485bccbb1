/*
 * Defines the contract each host platform fulfils for capture and input, the exceptions capture
 * raises, and the rule for which fast-capture failure to report. The default members of
 * IHostPlatform let a platform without a feature skip writing code for it: they answer false, null
 * or NoService. The overloads that take a viewer or a reason fall back to the simpler overload.
 * FastFailure.Outcome combines the first attempt's exception with the second attempt's result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace QuaraTra.Host;
// Reported when capture has to be started over, or has stopped being possible (source closed), rather than
// something we should paper over by resetting and spinning.
internal sealed class CaptureResetException : Exception
{
    public CaptureResetException(string message) : base(message) { }
}
internal sealed class CaptureEndedException : Exception
{
    public CaptureEndedException(string message) : base(message) { }
}

// A display had no source we could use, or its source died before its first frame: a degradation the host
// reports rather than a fatal start-up failure.
internal sealed class CaptureUnavailableException : Exception
{
    public CaptureUnavailableException(string message) : base(message) { }
}

// What a host platform exposes for capture and input, so another platform supplies its own without new host
// code. The default members state what a platform without the feature answers.
internal interface IHostPlatform
{
    List<MonitorDesc> GetMonitors();
    IInputInjector CreateInputInjector();
    /// <summary>Source bounds spanning every monitor.</summary>
    Rectangle VirtualScreen { get; }

    ICapturer CreateFastCapturer(MonitorDesc monitor, IReadOnlySet<string> failed);
    ICapturer CreateBasicCapturer(Rectangle bounds);
    ICursorSource CreateCursorSource();

    IDisposable BeginCapture();
    IDisposable BeginCapture(string viewer) => BeginCapture();
    string BlockedInputNotice(string hostName);
    string BlockedInputNotice(string hostName, InputBlocked why) => BlockedInputNotice(hostName);
    bool LockScreen() => false;
    /// <summary>
    /// Returns null when LockScreen succeeds and a message naming the host otherwise, so a platform
    /// that overrides only LockScreen still gets the message.
    /// </summary>
    public string? LockScreenOrSayWhy(string hostName)
        => LockScreen() ? null
           : hostName + " could not be locked from here.";

    bool RemoteControlAllowed => true;
    /// <summary>
    /// The hardware encoder for this display, or null where there is no usable one.
    /// </summary>
    IVideoEncoder? CreateVideoEncoder(int width, int height, int bitrate) => null;

    bool InterceptsSecureAttention => false;
    SecureAttention SendSecureAttention() => SecureAttention.NoService;
    /// <summary>
    /// Where the platform has no input desktop to follow, null.
    /// </summary>
    IDesktopFollower? FollowInputDesktop() => null;
}

internal static class FastFailure
{
    // secondSkipped: the second-chance path was never asked to run, so only the first failure can be
    // reported, and a NotSupported one is not reported at all. Otherwise nothing is reported unless both
    // failed, and then the first failure unless it was NotSupported.
    public static Exception? Outcome(Exception first, bool secondSkipped, Exception? second)
    {
        bool incapable = first is NotSupportedException;
        if (secondSkipped) return incapable ? null : first;
        // A null second means the second attempt did not fail, and that outweighs the first
        // failure.
        if (second is null || first is null) return null;
        // Worked cases: a first NotSupportedException with the second skipped gives null; a first
        // NotSupportedException followed by a second IOException gives the IOException; a first
        // IOException with a null second gives null.
        return incapable ? second : first;
    }
}
