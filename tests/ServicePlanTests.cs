/*
 * Tests the service plans built from a ServiceState, the runners that carry them out, and the
 * rules on versions, start and stop codes, autostart values and the data folder. A plan is a list
 * of PlannedStep that a runner passes one by one to Do. Depending on the runner, it undoes earlier
 * steps newest first, goes on past failures, or stops and restarts the service. Machine stands in
 * for the system and records every call in Done, so the tests can check the exact order.
 */
using Xunit;
using static QuaraTra.ServiceStep;

namespace QuaraTra.Tests;

/// The service's plans, how they are run, the version rules and the data folder's rules.
public class ServicePlanTests
{
    /// <summary>
    /// The two paths differ, so the default state runs a copy that is not the installed one.
    /// </summary>
    const string Running = "/tmp/dl/QuaraTra.exe", Installed = "/opt/QuaraTra/QuaraTra.exe";

    /// <summary>
    /// The defaults are a running 1.2.0 single-file build at Running beside an installed 1.1.0,
    /// with no service, sas 2 and no earlier sas value.
    /// </summary>
    static ServiceState State(bool exists = false, int? sas = 2, int? sasBefore = null, string running = Running,
        string? runningVersion = "1.2.0", string? installedVersion = "1.1.0", bool singleFile = true)
        => new(running, Installed, runningVersion is null ? null : new Version(runningVersion),
            installedVersion is null ? null : new Version(installedVersion), exists, sas, sasBefore, SingleFile: singleFile);

    static ServiceStep[] Steps(List<PlannedStep> plan) => plan.Select(p => p.Step).ToArray();

    /// Does each step and its undo, writing them down, and throws on the steps it is told to.
    sealed class Machine(params ServiceStep[] failing) : IServiceSystem
    {
        /// <summary>
        /// Done records every Do and Undo in order, including calls that go on to throw.
        /// </summary>
        public readonly List<string> Done = new();
        public ServiceStep[] UndoFails = [];
        public void Do(PlannedStep step)
        {
            Done.Add("do " + step.Step);
            if (failing.Contains(step.Step)) throw new IOException("no " + step.Step);
        }
        public void Undo(PlannedStep step)
        {
            Done.Add("undo " + step.Step);
            if (UndoFails.Contains(step.Step)) throw new IOException("stuck");
        }
    }

    [Fact]
    public void InstallPlansEveryStepAndRunsThemInOrder()
    {
        var plan = ServicePlan.Install(State());
        // With no service and an older installed build, every install step is planned.
        Assert.Equal([CopyExe, KeepProgram, CreateDataFolder, WriteHostSettings, CreateService, SetSasPolicy, AddFirewallRule, StartService], Steps(plan));
        // The earlier sas value, 2, is carried on the steps that change or record it.
        Assert.All(plan.Where(p => p.Step is WriteHostSettings or SetSasPolicy), p => Assert.Equal(2, p.SasBefore));
        var machine = new Machine();
        // Null from RunOrUndo means every step succeeded.
        Assert.Null(ServicePlan.RunOrUndo(plan, machine));
        Assert.Equal(plan.Select(p => "do " + p.Step), machine.Done);
    }

    [Fact]
    public void InstallLeavesOutWhatIsAlreadyThereAndRefusesWhatCannotBe()
    {
        // A running path that resolves to the installed one through .. needs no copy, and neither
        // does an installed build of the same version.
        Assert.DoesNotContain(CopyExe, Steps(ServicePlan.Install(State(running: "/opt/QuaraTra/../QuaraTra/QuaraTra.exe"))));
        Assert.DoesNotContain(CopyExe, Steps(ServicePlan.Install(State(installedVersion: "1.2.0"))));
        // With sas 3 the policy step is left out and the settings step carries no earlier value;
        // an unknown sas is carried as -1.
        var policyOn = ServicePlan.Install(State(sas: 3));
        Assert.DoesNotContain(SetSasPolicy, Steps(policyOn));
        Assert.Null(policyOn.Single(p => p.Step == WriteHostSettings).SasBefore);
        Assert.Equal(-1, ServicePlan.Install(State(sas: null)).Single(p => p.Step == SetSasPolicy).SasBefore);
        // An existing service, or a build that is not single-file, makes Install throw.
        Assert.Throws<InvalidOperationException>(() => ServicePlan.Install(State(exists: true)));
        Assert.Throws<InvalidOperationException>(() => ServicePlan.Install(State(singleFile: false)));
        // Worked values: -1 gives 1, 2 gives 3 and 6 gives 7.
        Assert.Equal((1, 3, 7), (ServicePlan.SasAllowingServices(-1), ServicePlan.SasAllowingServices(2), ServicePlan.SasAllowingServices(6)));
    }

    [Fact]
    public void UpdateNeedsAServiceAndAnotherCopy()
    {
        // Update needs an existing service and a running copy other than the installed one; the
        // program is swapped while the service is stopped.
        Assert.Equal([CheckDataFolder, StopService, ReplaceExe, KeepProgram, StartService], Steps(ServicePlan.Update(State(exists: true))));
        Assert.Throws<InvalidOperationException>(() => ServicePlan.Update(State()));
        Assert.Throws<InvalidOperationException>(() => ServicePlan.Update(State(exists: true, running: Installed)));
    }

    [Fact]
    public void RepairCopiesOnlyANewerOrUnknownBuildAndRemakesOnlyAnUnusableFolder()
    {
        // The installed 1.1.0 is newer than the running 1.0.0, so this repair copies nothing and
        // keeps the folder.
        Assert.Equal([StopService, KeepProgram, ConfigureService, SetSasPolicy, AddFirewallRule, StartService],
            Steps(ServicePlan.Repair(State(exists: true, runningVersion: "1.0.0"), folderUsable: true)));
        // With no service, an unknown installed version and an unusable folder, the program is
        // copied and the folder, settings and service are made anew; sas 1 leaves out the policy
        // step.
        Assert.Equal([CopyExe, KeepProgram, CreateDataFolder, WriteHostSettings, CreateService, AddFirewallRule, StartService],
            Steps(ServicePlan.Repair(State(sas: 1, installedVersion: null), folderUsable: false)));
    }

    [Fact]
    public void RemoveCleansUpWithoutAServiceAndRestoresOnlyAPolicyItChanged()
    {
        // Without a service the service steps and the policy restore are left out; with sasBefore
        // 0 the restore comes third and carries 0.
        Assert.Equal([RemoveFirewallRule, ExportHostSettings, DeleteDataFolder, DeleteProgramFolder], Steps(ServicePlan.Remove(State())));
        var plan = ServicePlan.Remove(State(exists: true, sasBefore: 0));
        Assert.Equal([StopService, DeleteService, RestoreSasPolicy, RemoveFirewallRule, ExportHostSettings, DeleteDataFolder, DeleteProgramFolder], Steps(plan));
        Assert.Equal(0, plan[2].SasBefore);
    }

    [Fact]
    public void RunOrUndoUndoesWhatWasDoneLastFirstAndSaysWhatStayed()
    {
        // CreateService throws, so the four earlier steps are undone newest first without undoing
        // the failed step itself. Undoing KeepProgram throws as well, and the message ends by
        // naming that step's What as what stayed.
        var machine = new Machine(CreateService) { UndoFails = [KeepProgram] };
        string error = ServicePlan.RunOrUndo(ServicePlan.Install(State()), machine)!;
        Assert.Equal(["do CopyExe", "do KeepProgram", "do CreateDataFolder", "do WriteHostSettings", "do CreateService",
            "undo WriteHostSettings", "undo CreateDataFolder", "undo KeepProgram", "undo CopyExe"], machine.Done);
        Assert.StartsWith("This failed while creating the service: no CreateService", error);
        Assert.EndsWith("except: " + ServicePlan.Install(State())[1].What + ".", error);

        // Unlike CreateService above, a failed StartService, the last of eight steps, is undone
        // first. That makes eight do calls and eight undo calls, 16 in all.
        var start = new Machine(StartService);
        Assert.EndsWith("Everything done before it was undone.", ServicePlan.RunOrUndo(ServicePlan.Install(State()), start));
        Assert.Equal("undo StartService", start.Done[8]);
        Assert.Equal(16, start.Done.Count);

        // When that first undo throws, undoing stops there and the message says nothing was
        // undone.
        var stuck = new Machine(StartService) { UndoFails = [StartService] };
        Assert.Contains("nothing was undone", ServicePlan.RunOrUndo(ServicePlan.Install(State()), stuck));
        Assert.Equal("undo StartService", stuck.Done.Last());
    }

    [Fact]
    public void RunAllGoesOnPastFailuresAndReportsTheFirst()
    {
        // RunAll calls every step despite two failures and reports only the first, the firewall
        // rule.
        var machine = new Machine(RemoveFirewallRule, DeleteDataFolder);
        var plan = ServicePlan.Remove(State(exists: true));
        Assert.Equal("The lock-screen access was removed, but this failed while removing its firewall rule: no RemoveFirewallRule",
            ServicePlan.RunAll(plan, machine));
        Assert.Equal(plan.Count, machine.Done.Count);
    }

    [Fact]
    public void RunUntilFailureRestartsAServiceItStoppedUnlessTheFolderIsRemade()
    {
        var copyFails = new Machine(CopyExe);
        // Repair stops the service and then fails at CopyExe; because wasRunning is true, the
        // service is started again and the message says so.
        string error = ServicePlan.RunUntilFailure(ServicePlan.Repair(State(exists: true), true), copyFails, wasRunning: true)!;
        Assert.Equal(["do StopService", "do CopyExe", "do StartService"], copyFails.Done);
        Assert.EndsWith("so it was started again.", error);

        var bothFail = new Machine(CopyExe, StartService);
        // When the restart fails too, its error ends the message.
        Assert.EndsWith("starting it again failed too: no StartService", ServicePlan.RunUntilFailure(ServicePlan.Repair(State(exists: true), true), bothFail, true));

        // Without wasRunning no restart is tried, and the message names the step that failed.
        var notRunning = new Machine(CopyExe);
        Assert.Equal("The repair stopped while copying QuaraTra to Program Files: no CopyExe",
            ServicePlan.RunUntilFailure(ServicePlan.Repair(State(exists: true), true), notRunning));
        var remade = new Machine(CopyExe);
        // With the folder to be remade, no restart follows the failure, so only two calls are
        // recorded.
        ServicePlan.RunUntilFailure(ServicePlan.Repair(State(exists: true), false), remade, true);
        Assert.Equal(2, remade.Done.Count);
    }

    [Fact]
    public void VersionsDecideOnUpdatesAndTakeOvers()
    {
        Version v(string s) => new(s);
        // A higher version is offered, even when only the fourth part is higher. With equal
        // versions the build strings decide: the update is offered when they differ and not when
        // one is missing, and a lower version is never offered.
        Assert.True(ServicePlan.OffersUpdate(v("1.3.0"), v("1.2.9"), null));
        Assert.True(ServicePlan.OffersUpdate(v("1.2.0.5"), null, v("1.2.0.4")));
        Assert.False(ServicePlan.OffersUpdate(v("1.2.0.4"), v("1.2.0.5"), null, "a", "b"));
        Assert.True(ServicePlan.OffersUpdate(v("1.2.0"), v("1.2.0"), null, "a", "b"));
        Assert.False(ServicePlan.OffersUpdate(v("1.2.0"), v("1.2.0"), null, "a", null));
        // A missing build string lets versions that differ only in the fourth part match, while
        // equal versions with different strings do not.
        Assert.True(ServicePlan.SameBuild(v("1.2.0.1"), "a", v("1.2.0.9"), null));
        Assert.False(ServicePlan.SameBuild(v("1.2.0"), "a", v("1.2.0"), "b"));
        Assert.True(ServicePlan.ReplacesRunning(v("1.2.0.2"), v("1.2.0.1")));
        // A three-part running version is expected not to be replaced, although Version orders
        // 1.2.0 below 1.2.0.2.
        Assert.False(ServicePlan.ReplacesRunning(v("1.2.0.2"), v("1.2.0")));
        // Taking over is expected when the third version equals or passes the first, and not for
        // 1.3.0 against 1.2.0.
        Assert.True(Autostart.MayTakeOver(v("1.2.0"), "a", v("1.2.0"), "a"));
        Assert.True(Autostart.MayTakeOver(v("1.2.0"), "a", v("1.3.0"), "b"));
        Assert.False(Autostart.MayTakeOver(v("1.3.0"), "a", v("1.2.0"), "a"));
    }

    [Fact]
    public void StartAndStopCodesAreTold()
    {
        // One code gives no failure text; the others are worded, some with the number in
        // parentheses.
        Assert.Null(ServicePlan.StartFailure(1056));
        Assert.Contains("disabled", ServicePlan.StartFailure(1058));
        Assert.Contains("(error 1053): its program didn't start", ServicePlan.StartFailure(1053));
        Assert.EndsWith("(error 5).", ServicePlan.StartFailure(5));
        // The second code matters only beside 1066: 1 is worded as the settings folder and other
        // values are shown. Beside 1067 the second code is ignored.
        Assert.Contains("its settings folder", ServicePlan.StoppedReason(1066, 1));
        Assert.EndsWith("(its error 9).", ServicePlan.StoppedReason(1066, 9));
        Assert.EndsWith("(error 1067).", ServicePlan.StoppedReason(1067, 1));
    }

    [Fact]
    public void AutostartChangesOnlyAValuePointingAtTheInstalledCopy()
    {
        // A quoted path is taken after trimming leading spaces, and an unquoted one is found whole
        // despite its space. Empty quotes or blank text give null.
        Assert.Equal(@"C:\P\QuaraTra.exe", Autostart.ExeOf(@"  ""C:\P\QuaraTra.exe"" --minimized"));
        Assert.Equal(@"C:\My P\QuaraTra.exe", Autostart.ExeOf(@"C:\My P\QuaraTra.exe --minimized"));
        Assert.Null(Autostart.ExeOf(@""""" --x"));
        Assert.Null(Autostart.ExeOf(" "));
        const string inst = @"C:\P\QuaraTra.exe", mine = @"C:\D\QuaraTra.exe";
        // AfterInstall gives the installed copy's value with --minimized plus the old value to
        // keep. If the value already names the installed copy, compared without case, both are
        // null.
        Assert.Equal(("\"" + inst + "\" --minimized", "\"" + mine + "\""), Autostart.AfterInstall("\"" + mine + "\"", inst));
        Assert.Equal(((string?)null, (string?)null), Autostart.AfterInstall(@"c:\p\quaratra.exe --minimized", inst));
        // A value naming another copy is left alone, giving null. One naming the installed copy
        // goes back to the saved old value when the check passes, or to this copy's command when
        // it fails. When nothing was saved it goes to empty.
        Assert.Null(Autostart.AfterRemoval(Autostart.Command(mine), "x", inst, mine, _ => true));
        Assert.Equal("old", Autostart.AfterRemoval(Autostart.Command(inst), "old", inst, mine, _ => true));
        Assert.Equal(Autostart.Command(mine), Autostart.AfterRemoval(Autostart.Command(inst), "old", inst, mine, _ => false));
        Assert.Equal("", Autostart.AfterRemoval(Autostart.Command(inst), null, inst, inst, _ => true));
    }

    [Fact]
    public void DataFolderIsUsedOnlyWhenLockedToSystemAndAdministrators()
    {
        string[] locked = [DataFolderRules.SystemSid, DataFolderRules.AdministratorsSid];
        string[] open = [DataFolderRules.SystemSid, "S-1-5-11"];
        // With the locked list and SystemSid as owner the folder is Ours. The first two flags
        // other than true then false give NotAFolder.
        Assert.Equal(DataFolderState.Ours, DataFolderRules.Judge(true, false, DataFolderRules.SystemSid, true, locked));
        Assert.Equal(DataFolderState.NotAFolder, DataFolderRules.Judge(true, true, DataFolderRules.SystemSid, true, locked));
        Assert.Equal(DataFolderState.NotAFolder, DataFolderRules.Judge(false, false, DataFolderRules.SystemSid, true, locked));
        // Owned by Administrators with the fourth flag false, or with the open list, the folder is
        // OpenToOthers.
        Assert.Equal(DataFolderState.OpenToOthers, DataFolderRules.Judge(true, false, DataFolderRules.AdministratorsSid, false, locked));
        Assert.Equal(DataFolderState.OpenToOthers, DataFolderRules.Judge(true, false, DataFolderRules.SystemSid, true, open));
        // An unknown owner counts as OwnedByAnAdministrator only with the last flag set and the
        // locked list; with the open list it is OpenToOthers, and without the flag it is
        // ForeignOwner.
        Assert.Equal(DataFolderState.OwnedByAnAdministrator, DataFolderRules.Judge(true, false, "S-1-5-21-9", true, locked, true));
        Assert.Equal(DataFolderState.OpenToOthers, DataFolderRules.Judge(true, false, "S-1-5-21-9", true, open, true));
        Assert.Equal(DataFolderState.ForeignOwner, DataFolderRules.Judge(true, false, "S-1-5-21-9", true, locked));
        // Of these two, only the administrator-owned folder may be adopted.
        Assert.Equal([true, false], new[] { DataFolderState.OwnedByAnAdministrator, DataFolderState.Ours }.Select(DataFolderRules.MayAdopt));
        // After moving aside, Ours is deleted whole, a non-folder only itself, and an
        // administrator's folder is kept; of the two states on the next line, only Ours is usable.
        Assert.Equal([OldDataFolder.DeleteAll, OldDataFolder.DeleteItself, OldDataFolder.Keep],
            new[] { DataFolderState.Ours, DataFolderState.NotAFolder, DataFolderState.OwnedByAnAdministrator }.Select(DataFolderRules.AfterMovingAside));
        Assert.Equal([true, false], new[] { DataFolderState.Ours, DataFolderState.OwnedByAnAdministrator }.Select(DataFolderRules.Usable));
    }
}
