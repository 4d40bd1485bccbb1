/*
 * Builds ordered lists of PlannedStep records from one ServiceState snapshot, then hands them to
 * an IServiceSystem through RunOrUndo, RunAll or RunUntilFailure, which differ only in what
 * happens after a step throws. ServicePaths holds the fixed names and folders the steps refer to.
 * The version helpers (Newer, SameBuild, ReplacesRunning) decide whether a copy step is planned at
 * all and whether one copy gives way to another. The prior Ctrl+Alt+Del policy is worked out while
 * planning and carried on the host-settings and policy steps, and Remove reads it back from
 * ServiceState.SasBefore to decide whether anything is restored. Autostart works separately on the
 * sign-in startup command, parsing the program path out of it so that setup and removal change
 * only a value that points at the installed copy.
 */
namespace QuaraTra;

/// The static paths of the lock-screen service; one copy of the strings. The installed copy lives
/// in Program Files, its settings in ProgramData.
internal static class ServicePaths {
    public const string ServiceName = "QuaraTra";
    public const string DisplayName = "QuaraTra (lock and sign-in screen)";
    public const string FirewallRule = "QuaraTra (service)";
    public const string SasPipe = "QuaraTra.Service";
    public const string SetupLogFile = "service-setup.log";

    /// The settings folder, in ProgramData.
    public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName);
    /// <summary>
    /// Lives inside DataFolder, so the DeleteDataFolder step of removal takes this file with it;
    /// ExportHostSettings is planned just before that.
    /// </summary>
    public static string HostFile => Path.Combine(DataFolder, "host.json");

    /// Where a fault in the setup itself is written: Logs\QuaraTra, beside the system folder.
    public static string SetupLogFolder => Path.Combine(Path.GetDirectoryName(Environment.SystemDirectory)!, "Logs", ServiceName);
    public static string ProgramFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ServiceName);
    /// <summary>
    /// The path the service is created with; Install, Update and Repair compare the running copy
    /// against it to decide on a copy step.
    /// </summary>
    public static string InstalledExe => Path.Combine(ProgramFolder, "QuaraTra.exe");

    /// The per-user apps folder, as the place for a copy of the program outside Program Files.
    public static string UserCopyExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", ServiceName, "QuaraTra.exe");
}

/// What one step does, and enough to undo it, if a later step fails.
internal sealed record PlannedStep(ServiceStep Step, string What, int? SasBefore = null);

/// What there is to act on: the copy that's running, the one the service points at, their versions
/// and commits, whether the service exists, and the Ctrl+Alt+Del policy. Captured once, so a plan
/// can be worked out without touching the system.
internal sealed record ServiceState(
    string? RunningExe, string? InstalledExe,
    Version? RunningVersion, Version? InstalledVersion, bool ServiceExists,
    int? SasPolicy, // the policy key's value, or none when there is no key.
    int? SasBefore,
    string? RunningCommit = null,
    string? InstalledCommit = null,
    bool SingleFile = true);

/// The plans. No machine changes happen here; an IServiceSystem does them, step by step.
internal static class ServicePlan {
    /// <summary>
    /// Shared by Install, Update and Repair, so the KeepProgram step reads the same in the log and
    /// in error messages whichever plan ran it.
    /// </summary>
    const string KeepingProgram = "keeping QuaraTra in Program Files after the next restart";

    public const int ExitFolderNotUsable = 1;
    public const int ExitCouldNotStart = 2;
    public const int HelperExitFolderNotUsable = 3;
    /// The Win32 exit code of a service that gave up with an exit code of its own.
    const int ServiceSpecificError = 1066;
    /// The offer on a start failure: let Windows look at the lock-screen support.
    public const string OfferRepair = "Repair the lock-screen service now? Windows asks for permission first.";

    /// The console session when there is none: the value WTSGetActiveConsoleSessionId returns then.
    const int NoConsole = -1;

    /// <summary>
    /// Both paths are made absolute first, so a relative or dotted spelling of the same file
    /// matches; case is ignored, as in Windows paths. Callers pass the state's paths with the
    /// null-forgiving operator, so a null path throws here rather than comparing unequal.
    /// </summary>
    static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// The copy step, or why there can't be one: a build that needs the files beside it can't run
    /// from Program Files alone.
    static PlannedStep Copying(ServiceState s, ServiceStep step, string what) => s.SingleFile
        ? new(step, what)
        : throw new InvalidOperationException("This QuaraTra.exe needs the files beside it, so it can't run from Program Files alone. Nothing was changed. Exit it, and use a QuaraTra.exe made by build.ps1.");

    /// <summary>
    /// Plans a first installation, to run under RunOrUndo: the start comes last, so a start that
    /// fails undoes everything installed before it.
    /// </summary>
    public static List<PlannedStep> Install(ServiceState s) {
        // An existing service goes through Repair instead, which plans ConfigureService rather
        // than CreateService.
        if (s.ServiceExists) throw new InvalidOperationException("The lock-screen service is already installed.");

        var steps = new List<PlannedStep>();
        // The running copy is only copied when it is neither the installed file nor the same build.
        if (!SamePath(s.RunningExe!, s.InstalledExe!) && !SameBuild(s.RunningVersion, s.RunningCommit, s.InstalledVersion, s.InstalledCommit))
            steps.Add(Copying(s, ServiceStep.CopyExe, "copying QuaraTra to Program Files"));
        // Planned even when no copy is made, so an install from the installed file itself still
        // gets this step.
        steps.Add(new(ServiceStep.KeepProgram, KeepingProgram));
        steps.Add(new(ServiceStep.CreateDataFolder, "making its settings folder"));
        // Null means the policy already lets services send Ctrl+Alt+Del, so no policy step is
        // planned. With a policy of 2, before is 2 and SetSasPolicy runs; with 3, the low bit is
        // already set and before is null; with no value at all, before is -1.
        int? before = SasBefore(s.SasPolicy);
        // The prior policy rides on this step as well as on the policy step, so the host-settings
        // step has it at hand whether or not the policy is changed.
        steps.Add(new(ServiceStep.WriteHostSettings, "saving the host settings for it", before));
        steps.Add(new(ServiceStep.CreateService, "creating the service"));
        // Comes after CreateService, so under RunOrUndo a failed service creation leaves the
        // policy untouched, and a later failure undoes the policy change before the service is
        // deleted.
        if (before != null) steps.Add(new(ServiceStep.SetSasPolicy, "allowing services to send Ctrl+Alt+Del", before));
        steps.Add(new(ServiceStep.AddFirewallRule, "allowing it through Windows Firewall"));
        steps.Add(new(ServiceStep.StartService, "starting the service"));
        return steps;
    }

    /// Copy a newer QuaraTra.exe over the one the service runs, then restart it. No access or
    /// firewall changes.
    public static List<PlannedStep> Update(ServiceState s) {
        // Unlike Install, this plan has no create step, so it needs a service to stop and restart.
        if (!s.ServiceExists) throw new InvalidOperationException("The lock-screen service is not installed.");
        // Copying the installed file over itself would do nothing, so the check refuses before any
        // step is planned.
        if (SamePath(s.RunningExe!, s.InstalledExe!)) throw new InvalidOperationException("This is the installed copy: run the newer QuaraTra.exe instead.");
        // The folder check comes before the stop, so if it fails the service is never touched.
        // Copying throws at planning time for a build that needs files beside it, so such a copy
        // yields no plan at all.
        return new() {
            new(ServiceStep.CheckDataFolder, "checking its settings folder"),
            new(ServiceStep.StopService, "stopping the service"),
            Copying(s, ServiceStep.ReplaceExe, "replacing QuaraTra in Program Files"),
            new(ServiceStep.KeepProgram, KeepingProgram),
            new(ServiceStep.StartService, "starting the service"),
        };
    }

    /// The policy as it was before, to be put back on removal: none when it already lets services
    /// send Ctrl+Alt+Del (its low bit), so nothing needs changing; -1 when there was no value.
    static int? SasBefore(int? policy) => policy is { } p ? (p & 1) == 0 ? p : (int?)null : (int?)-1;
    /// The policy with services allowed to send Ctrl+Alt+Del: the low bit set, the rest kept.
    public static int SasAllowingServices(int before) => before <= 0 ? 1 : before | 1;

    /// Puts the service back in working order from whatever state it is in; the settings folder is
    /// only made anew when it isn't usable.
    public static List<PlannedStep> Repair(ServiceState s, bool folderUsable) {
        // Unlike Install, this works both with and without an existing service, and is meant for
        // RunUntilFailure, which leaves completed steps in place.
        var steps = new List<PlannedStep>();
        // Stopping comes first, before the program file is copied over or the service is
        // reconfigured.
        if (s.ServiceExists) steps.Add(new(ServiceStep.StopService, "stopping the service"));
        // No copy is planned when the running copy is the installed file; otherwise the version
        // test below decides.
        if (!SamePath(s.RunningExe!, s.InstalledExe!))
            // An installed copy with no known version is replaced anyway; otherwise only by a newer one.
            if (s.InstalledVersion is null || Newer(s.RunningVersion, s.RunningCommit, s.InstalledVersion, s.InstalledCommit))
                steps.Add(Copying(s, ServiceStep.CopyExe, "copying QuaraTra to Program Files"));
        // Planned even when the copy is skipped, so the installed file is kept either way.
        steps.Add(new(ServiceStep.KeepProgram, KeepingProgram));
        // Same rule as in Install: null skips the policy step, -1 marks a policy with no prior
        // value.
        int? before = SasBefore(s.SasPolicy);
        // A usable folder keeps its host settings; only an unusable one is remade and rewritten,
        // which also makes RunUntilFailure skip its restart after a failure.
        if (!folderUsable) {
            steps.Add(new(ServiceStep.CreateDataFolder, "making its settings folder anew"));
            steps.Add(new(ServiceStep.WriteHostSettings, "saving the host settings for it", before));
        }
        // An existing service is reconfigured in place; a missing one is created as in Install.
        steps.Add(s.ServiceExists
            ? new(ServiceStep.ConfigureService, "setting the service to start with Windows")
            : new(ServiceStep.CreateService, "creating the service"));
        // Planned after the service step, as in Install, and only when the policy doesn't already
        // allow services.
        if (before != null) steps.Add(new(ServiceStep.SetSasPolicy, "allowing services to send Ctrl+Alt+Del", before));
        steps.Add(new(ServiceStep.AddFirewallRule, "allowing it through Windows Firewall"));
        // The one start step of every repair plan; RunUntilFailure looks it up again to restart
        // the service after a failure.
        steps.Add(new(ServiceStep.StartService, "starting the service"));
        return steps;
    }

    /// <summary>
    /// Meant for RunAll: every step runs even after one fails, and none of them depends on the
    /// service existing except the first two.
    /// </summary>
    public static List<PlannedStep> Remove(ServiceState s) {
        var steps = new List<PlannedStep>();
        // Without a service there is nothing to stop or delete, but the remaining clean-up steps
        // are still planned.
        if (s.ServiceExists) {
            steps.Add(new(ServiceStep.StopService, "stopping the service"));
            steps.Add(new(ServiceStep.DeleteService, "deleting the service"));
        }
        // Only what was installed is put back: a policy nobody had there started, and one that
        // was on already is not moved.
        if (s.SasBefore is not null) steps.Add(new(ServiceStep.RestoreSasPolicy, "putting the Ctrl+Alt+Del policy back", s.SasBefore));
        // Planned whether or not the service exists, so clean-up still runs after a partial
        // install.
        steps.Add(new(ServiceStep.RemoveFirewallRule, "removing its firewall rule"));
        steps.Add(new(ServiceStep.ExportHostSettings, "handing the host settings back"));
        steps.Add(new(ServiceStep.DeleteDataFolder, "deleting its settings folder"));
        // The program file is deleted after every other step has had its turn.
        steps.Add(new(ServiceStep.DeleteProgramFolder, "deleting QuaraTra from Program Files")); // last
        return steps;
    }

    /// The steps in order; when one fails, the ones done before it are undone, last first, and the
    /// error says what failed and what couldn't be undone. A step that had not succeeded yet is not
    /// undone: it was not done.
    public static string? RunOrUndo(IReadOnlyList<PlannedStep> steps, IServiceSystem system) {
        // A stack, so undoing runs in the reverse of the order the steps were done.
        var done = new Stack<PlannedStep>();
        foreach (var step in steps) {
            try {
                Log.Write("Service: " + step.What);
                system.Do(step);
                // Pushed only after Do returns, so the step that threw is left out of the undo.
                done.Push(step);
            } catch (Exception ex) {
                Log.Write("Service: " + step.What + " failed: " + ex.Message);
                string named = "This failed while " + step.What + ": " + ex.Message;
                // A start that reported failure may still bring the service up, so it is undone too.
                if (step.Step == ServiceStep.StartService) done.Push(step);
                var couldntUndo = new List<string>();
                // Each undo is tried even when an earlier one fails; failures are collected for
                // the message rather than stopping the loop.
                while (done.TryPop(out var toUndo)) {
                    try {
                        system.Undo(toUndo);
                        Log.Write("Service: undone: " + toUndo.What);
                    } catch (Exception undoEx) {
                        Log.Write("Service: undoing " + toUndo.What + " failed: " + undoEx.Message);
                        // A start is always the last step pushed, so it is undone first; when
                        // stopping it fails, this returns before any other step is undone, leaving
                        // in place the files and service a running copy depends on.
                        if (toUndo.Step == ServiceStep.StartService)
                            return named + "\n\nThe service couldn't be stopped (" + undoEx.Message + "), so nothing was undone: it may still come up. If the main window says it doesn't answer, repair it from there.";
                        couldntUndo.Add(toUndo.What);
                    }
                }
                // Reports the failed step with its message, then either that all was undone or
                // which steps couldn't be, in the order they were undone.
                return named + "\n\n" + (couldntUndo.Count == 0 ? "Everything done before it was undone." : "The steps before it were undone, except: " + string.Join("; ", couldntUndo) + ".");
            }
        }
        // Null means every step succeeded and nothing was undone.
        return null;
    }

    /// Every step, going on past a failure, as removal does: each one left is still worth trying.
    /// The first failure is the error.
    public static string? RunAll(IReadOnlyList<PlannedStep> steps, IServiceSystem system) {
        // Holds only the first failure; the ??= below keeps later failures out of the message,
        // though every failure is still logged.
        string? errors = null;
        foreach (var step in steps) {
            try {
                Log.Write("Service: " + step.What);
                system.Do(step);
            } catch (Exception ex) {
                Log.Write("Service: " + step.What + " failed: " + ex.Message);
                // The message assumes a removal plan: it opens by saying the lock-screen access
                // was removed.
                errors ??= "The lock-screen access was removed, but this failed while " + step.What + ": " + ex.Message;
            }
        }
        return errors;
    }

    /// The steps in order, stopping at the first failure with nothing undone. A service that was
    /// running before and was stopped by the plan is started again, unless the plan makes the
    /// settings folder anew or the failed step was the start itself.
    public static string? RunUntilFailure(IReadOnlyList<PlannedStep> steps, IServiceSystem system, bool wasRunning = false) {
        // Set once any stop step succeeds, so a restart is tried only if this plan actually
        // stopped the service.
        bool stopped = false;
        foreach (var step in steps) {
            try {
                Log.Write("Service: " + step.What);
                system.Do(step);
                // Only a successful stop sets the flag; a stop that throws leaves it false, so no
                // restart is tried.
                stopped |= step.Step == ServiceStep.StopService;
            } catch (Exception ex) {
                Log.Write("Service: " + step.What + " failed: " + ex.Message);
                string error = "The repair stopped while " + step.What + ": " + ex.Message;
                // Returns the bare error when the service wasn't running, wasn't stopped by this
                // plan, the start itself failed, or the plan remakes the settings folder. A repair
                // of a running service that fails while copying has stopped it, so it goes on to
                // restart.
                if (!wasRunning || !stopped || step.Step == ServiceStep.StartService || steps.Any(s => s.Step == ServiceStep.CreateDataFolder))
                    return error;
                // Runs the plan's own start step again; Single throws when the plan has no start
                // step or more than one, and that exception lands in the catch below like a failed
                // start.
                try { system.Do(steps.Single(s => s.Step == ServiceStep.StartService)); Log.Write("Service: it ran before the repair, and was started again"); return error + "\n\nThe service was running before, so it was started again."; }
                catch (Exception ex2) { Log.Write("Service: starting it again failed: " + ex2.Message); return error + "\n\nThe service was running before, but starting it again failed too: " + ex2.Message; }
            }
        }
        // Null means the whole plan ran; nothing is restarted separately, since the plan's own
        // start step has run.
        return null;
    }

    /// What a failed start of the service means, by its Win32 error; null when it started.
    public static string? StartFailure(int exitCode) => exitCode switch {
        0 or 1056 => null, // started, or already running
        1058 => "Windows couldn't start the lock-screen service: it is disabled.",
        2 or 3 or 1053 => "Windows couldn't start the lock-screen service (error " + exitCode + "): its program didn't start.",
        _ => "Windows couldn't start the lock-screen service (error " + exitCode + ").",
    };

    /// Why a service that started then stopped, from its Win32 exit code and its own exit code.
    public static string StoppedReason(int win32ExitCode, int serviceExitCode)
        => win32ExitCode switch {
            0 => "The lock-screen service started, then stopped.",
            ServiceSpecificError => serviceExitCode switch {
                ExitFolderNotUsable => "The lock-screen service started, then stopped: its settings folder (" + ServicePaths.DataFolder + ") may be changed by others than administrators, so it doesn't use it. Opening that folder in File Explorer and clicking Continue does this.",
                ExitCouldNotStart => "The lock-screen service started, then stopped: something it needs failed. \"QuaraTra.exe --service-status\", run from a command prompt as administrator, shows the end of its log.",
                _ => "The lock-screen service started, then stopped (its error " + serviceExitCode + ")."
            },
            _ => "The lock-screen service started, then stopped (error " + win32ExitCode + ")."
        };

    /// Whether this copy is newer than the installed one or the helper, so an update is offered.
    public static bool OffersUpdate(Version? mine, Version? installed, Version? helper
        , string? mineCommit = null, string? installedCommit = null, string? helperCommit = null)
        => Newer(mine, mineCommit, installed, installedCommit) || Newer(mine, mineCommit, helper, helperCommit);

    /// Whether mine is newer than other: by version, then by revision when both have one, then, for
    /// the same version, by a commit that differs.
    static bool Newer(Version? mine, string? mineCommit, Version? other, string? otherCommit) {
        // An unknown version on either side never counts as newer, so Repair replaces an installed
        // copy with no version through its own null check instead.
        if (mine is null || other is null) return false;
        // Versions differing in their first three parts are decided by the usual Version ordering:
        // 1.3.0 is newer than 1.2.9.
        if (!SameVersion(mine, other)) return mine > other;
        if (mine.Revision > 0 && other.Revision > 0 && mine.Revision != other.Revision) return mine.Revision > other.Revision;
        // With the same version and both commits known and different, each copy counts as newer
        // than the other; an unknown commit on either side counts as not newer.
        return mineCommit is not null && otherCommit is not null && mineCommit != otherCommit;
    }

    /// Whether two versions agree in their first three parts.
    static bool SameVersion(Version a, Version b) => a.Major == b.Major && a.Minor == b.Minor && a.Build == b.Build;

    /// Whether two copies are the same build: the same version, and the same commit where both know theirs.
    internal static bool SameBuild(Version? a, string? aCommit, Version? b, string? bCommit)
        => a is not null && b is not null && SameVersion(a, b) && (aCommit is null || bCommit is null || aCommit == bCommit);

    /// Whether this copy replaces the running one: a newer version, or the same version with a
    /// higher revision where both have one.
    public static bool ReplacesRunning(Version? mine, Version? running)
        => mine is not null && running is not null && (!SameVersion(mine, running) ? mine > running : mine.Revision > 0 && running.Revision > 0 && mine.Revision > running.Revision);

    /// Whether two versions are the same release.
    public static bool SameRelease(Version a, Version b)
        => SameVersion(a, b);

    /// Whether this session is the console one.
    public static bool AtConsole(int session, int console) => session == console;

    /// Whether a console session exists, and is somewhere else than this one.
    public static bool ConsoleIsElsewhere(int session, int console) => console != NoConsole && !AtConsole(session, console);
}

/// Where the autostart startup value points, and what setup and removal do about it: pointing at
/// the installed file is what lets removal take the value back and no other, and storing the old
/// command separately is what puts back exactly what setup overwrote.
internal static class Autostart {
    // "--minimized", so a run started at sign-in carries its own instruction.
    public static string Command(string exe) => "\"" + exe + "\" --minimized";

    /// The file the command starts, whatever the arguments.
    public static string? ExeOf(string? command) {
        // Null, empty or blank commands name no file, so AfterRemoval treats them as not the
        // install's value.
        if (string.IsNullOrWhiteSpace(command)) return null;
        // Trimmed first, so a leading space doesn't hide an opening quote and the search below
        // can't match at index 0.
        command = command.Trim();
        // A quoted path is whole; otherwise up to the first " --".
        if (command[0] == '"') {
            // Searches from index 1, past the opening quote, for the closing one.
            int closing = command.IndexOf('"', 1);
            // A closing quote at index 1 (an empty quoted path) or none at all (-1) gives null.
            // For "\"C:\\P\\QuaraTra.exe\" --minimized" the closing quote ends the path, and the
            // path is returned without its quotes.
            return closing <= 1 ? null : command[1..closing];
        }
        // Unquoted commands run up to the first space followed by two dashes, so
        // C:\P\QuaraTra.exe --minimized gives C:\P\QuaraTra.exe.
        int at = command.IndexOf(" --", StringComparison.Ordinal);
        // When no " --" is found, the whole trimmed command is the path; a path containing spaces
        // but no arguments stays whole.
        return at <= 0 ? command : command[..at];
    }

    /// Whether two paths are the same file, ignoring case.
    static bool Same(string? a, string? b) => a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// What setup leaves in the autostart startup value: the installed copy's command, and what it
    /// replaced, whenever there was a value that didn't already point at the installed copy.
    public static (string? command, string? previous) AfterInstall(string? current, string installedExe)
        => current is not null && !Same(ExeOf(current), installedExe) ? (Command(installedExe), current) : (null, null);

    /// What is left in the autostart startup value once the service is gone: nothing changes unless
    /// it points at the installed file; then what setup replaced is put back if its file still
    /// exists, else the running copy's command, or an empty value when the running copy is the
    /// installed one.
    public static string? AfterRemoval(string? current, string? remembered, string installedExe, string runningExe, Func<string?, bool> exists)
        => !Same(ExeOf(current), installedExe)
            ? null // not the install's value: left alone
            : ExeOf(remembered) is { } exe && exists(exe)
                ? remembered
                : Same(runningExe, installedExe) ? "" : Command(runningExe);

    /// Whether another copy answering the pipe may take over from this one: a newer version, or the
    /// same build.
    public static bool MayTakeOver(Version? mine, string? mineCommit, Version? theirs, string? theirsCommit)
        => mine is not null && theirs is not null
        && (theirs > mine || ServicePlan.SameBuild(theirs, theirsCommit, mine, mineCommit));
}
