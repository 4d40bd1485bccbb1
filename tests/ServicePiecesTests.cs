/*
 * Tests small decision functions that the service and desktop side use. They cover which paths and
 * firewall rules count, which pending deletions are dropped, and how desktop entry text is read
 * and edited. They also cover how an elevated copy is made, how restarts back off, how a lock is
 * taken again after a viewer's unlock, and which session gets locked. Each test feeds fixed inputs
 * and checks the results. The elevated-copy test alone touches the disk, under a temporary folder
 * it deletes.
 */
using Xunit;

namespace QuaraTra.Tests;

/// The smaller pieces the service and the desktop side rest on.
public class ServicePiecesTests
{
    [Fact]
    public void FirewallTakesOnlyPlainExePathsAndPromptMadeRules()
    {
        // Drive-letter paths ending in .exe pass in any case. A wrong extension, a share path, a
        // second colon, a quote or a tab each make the path refused.
        Assert.True(FirewallScript.IsExePath(@"C:\a.exe"));
        Assert.True(FirewallScript.IsExePath(@"d:\Program Files\Q\QuaraTra.EXE"));
        Assert.False(FirewallScript.IsExePath(@"C:\a.ex"));
        Assert.False(FirewallScript.IsExePath(@"\\srv\a.exe"));
        Assert.False(FirewallScript.IsExePath(@"C:\a:b.exe"));
        Assert.False(FirewallScript.IsExePath("C:\\a\".exe"));
        Assert.False(FirewallScript.IsExePath("C:\\a\tb.exe"));
        // Only the first line is expected to count as prompt-made. The others differ by the
        // number, a filled first string, Lan in place of All, or @group in the sixth string.
        Assert.True(FirewallScript.PromptMade(6, "", "*", "", "", "All", "", ""));
        Assert.False(FirewallScript.PromptMade(1, "", "", "", "", "", "", ""));
        Assert.False(FirewallScript.PromptMade(17, "47811", "", "", "", "", "", ""));
        Assert.False(FirewallScript.PromptMade(256, "", "", "", "", "Lan", "", ""));
        Assert.False(FirewallScript.PromptMade(256, "", "", "", "", "", "@group", ""));
        Assert.Equal(((int?)4, (int?)null), (FirewallScript.PublicPart(7), FirewallScript.PublicPart(3)));
    }

    [Fact]
    public void PendingDeletesDropsOnlyDeletionsOfThePaths()
    {
        var cancelled = new List<string>();
        // The list reads as pairs of path and target, and an empty target means deletion. Matching
        // ignores case and the \??\ prefix, so c:\A.TXT cancels the first pair and cancelled gets
        // the path without its prefix. C:\b is renamed, not deleted, so its pair stays.
        string[] ops = [@"\??\C:\a.txt", "", @"\??\C:\b", @"C:\c", @"C:\c", ""];
        Assert.Equal([@"\??\C:\b", @"C:\c", @"C:\c", ""], PendingDeletes.Without(ops, [@"c:\A.TXT", @"C:\b"], cancelled));
        Assert.Equal([@"C:\a.txt"], cancelled);
        // With nothing matching, null comes back rather than an unchanged list.
        Assert.Null(PendingDeletes.Without(ops, [@"C:\d"], cancelled));
        Assert.Null(PendingDeletes.Without([@"C:\a", "", @"C:\b"], [@"C:\d"], cancelled));
        // Unlike the list above, this one has C:\b among the paths, with a prefix that is not at
        // the start of its entry; it is expected to throw.
        Assert.Throws<InvalidDataException>(() => PendingDeletes.Without([@"C:\a", "", @"x\??\C:\b"], [@"C:\b"], cancelled));
    }

    [Fact]
    public void DesktopEntryReadsTheMainGroupsLastValue()
    {
        // Keys before the first group and in other groups are ignored. Spaces around = are
        // trimmed, comment lines are skipped, and a repeated key gives its last value.
        const string text = "Hidden=true\n[Desktop Entry]\n# c\nName = A\nHidden=true\nHidden=false\n[Other]\nExec=x\n";
        Assert.Equal(("A", "false", (string?)null), (DesktopEntry.Get(text, "Name"), DesktopEntry.Get(text, "Hidden"), DesktopEntry.Get(text, "Exec")));
        // The second argument decides whether the autostart-enabled key counts, while Hidden=1
        // counts either way. Here the last Hidden is false, so the entry is on.
        Assert.False(DesktopEntry.IsOff(text, true));
        Assert.True(DesktopEntry.IsOff("[Desktop Entry]\nX-GNOME-Autostart-enabled=0", true));
        Assert.False(DesktopEntry.IsOff("[Desktop Entry]\nX-GNOME-Autostart-enabled=0", false));
        Assert.True(DesktopEntry.IsOff("[Desktop Entry]\nHidden=1", false));
    }

    [Fact]
    public void DesktopEntrySetsKeysWhereTheyBelongKeepingLineEnds()
    {
        // Both keys are set to their on values and the CRLF endings are kept. Text whose Hidden
        // reads True, capitalised, is expected back unchanged.
        Assert.Equal("[Desktop Entry]\r\nHidden=false\r\nX-GNOME-Autostart-enabled=true\r\n",
            DesktopEntry.SwitchOn("[Desktop Entry]\r\nHidden=true\r\nX-GNOME-Autostart-enabled=false\r\n"));
        Assert.Equal("[Desktop Entry]\nHidden=True", DesktopEntry.SwitchOn("[Desktop Entry]\nHidden=True"));
        // A missing key goes after the last line of the main group, before the blank line that
        // ends it, using the file's own line ending. No trailing newline is added where the text
        // had none. The group is created at the top when it is missing.
        Assert.Equal("[Desktop Entry]\nName=A\nExec=/b\n\n[X]\nExec=y\n", DesktopEntry.Set("[Desktop Entry]\nName=A\n\n[X]\nExec=y\n", "Exec", "/b"));
        Assert.Equal("[Desktop Entry]\r\nName=A\r\nExec=/b", DesktopEntry.Set("[Desktop Entry]\r\nName=A", "Exec", "/b"));
        Assert.Equal("[Desktop Entry]\nExec=/b\n[X]\n", DesktopEntry.Set("[X]\n", "Exec", "/b"));
    }

    [Fact]
    public void DesktopEntryExecNamesItsProgram()
    {
        // With null as the third argument the arguments already on the Exec line are kept. With a
        // value, the whole line becomes the program and that value, so /usr/bin/fubar is replaced.
        Assert.Equal("[Desktop Entry]\nExec=/usr/bin/fu --tray", DesktopEntry.WithProgram("[Desktop Entry]\nExec=/usr/bin/fu --tray", "/usr/bin/fu", null));
        Assert.Equal("[Desktop Entry]\nExec=/usr/bin/fu --tray", DesktopEntry.WithProgram("[Desktop Entry]\nExec=/usr/bin/fubar", "/usr/bin/fu", "--tray"));
        // In the file the value reads "/opt/my app/f\\"u%%". The backslash pair becomes one
        // backslash, which then escapes the quote inside the quoted argument, and %% becomes %.
        // The space stays part of the path.
        Assert.Equal("/opt/my app/f\"u%", DesktopEntry.Program("[Desktop Entry]\nExec=\"/opt/my app/f\\\\\"u%%\" --tray"));
        Assert.Null(DesktopEntry.Program("[Desktop Entry]\nName=A"));
    }

    [Fact]
    public void ElevatedCopyIsMadeHeldAndRemovedInAFolderOfItsOwn()
    {
        string parent = Directory.CreateTempSubdirectory("qt-").FullName, exe = Path.Combine(parent, "QuaraTra.exe");
        File.WriteAllText(exe, "program");
        // Paths are compared after resolving, so a path through . is the same file and needs no
        // copy; another location with the third argument true needs one.
        Assert.False(ElevatedCopy.Needed(exe, Path.Combine(parent, ".", "QuaraTra.exe"), true));
        Assert.True(ElevatedCopy.Needed(exe, "/opt/QuaraTra/QuaraTra.exe", true));

        // The copy goes in a folder of its own. Hold works while the copy is alone there and is
        // expected to throw once another file sits beside it. Remove deletes the whole folder.
        string copy = ElevatedCopy.Make(exe, parent);
        Assert.Equal("program", File.ReadAllText(copy));
        using (ElevatedCopy.Hold(copy)) { }
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(copy)!, "extra.dll"), "");
        Assert.Throws<IOException>(() => ElevatedCopy.Hold(copy));
        ElevatedCopy.Remove(copy);
        Assert.False(Directory.Exists(Path.GetDirectoryName(copy)));

        // When the copy step passed in throws, Make rethrows and leaves parent holding only the
        // original, as the next line checks.
        Assert.Throws<IOException>(() => ElevatedCopy.Make(exe, parent, _ => throw new IOException("gone")));
        Assert.Equal([exe], Directory.GetFileSystemEntries(parent));
        Directory.Delete(parent, true);
    }

    [Fact]
    public void RestartWaitsDoubleToAMinuteAndStartOverAfterALongRun()
    {
        var backoff = new RestartBackoff();
        // With runs of 3 seconds the wait doubles from 1 second to a 60 second cap. A 5-minute run
        // starts it over at 1, and so does Reset.
        Assert.Equal([1, 2, 4, 8, 16, 32, 60, 60], Enumerable.Range(0, 8).Select(_ => backoff.Next(TimeSpan.FromSeconds(3)).TotalSeconds));
        Assert.Equal(1, backoff.Next(TimeSpan.FromMinutes(5)).TotalSeconds);
        backoff.Reset();
        Assert.Equal(1, backoff.Next(TimeSpan.Zero).TotalSeconds);
    }

    [Fact]
    public void AGrabIsRetakenOnlyWhenTheDesktopWillNotStayUnlocked()
    {
        Assert.True(GrabRelock.LockAgain(false, true, false, null));
        Assert.False(GrabRelock.LockAgain(false, false, true, false));
        Assert.False(GrabRelock.LockAgain(false, true, true, true));
        Assert.False(GrabRelock.LockAgain(true, true, false, false));
        Assert.True(GrabRelock.LockAgain(true, true, true, false));
        // Inh fills the remaining fields with fixed strings, so only what, mode, uid and pid vary.
        GrabRelock.Inhibitor Inh(string what, string mode = "delay", uint uid = 1000, uint pid = 5) => new(what, "gnome", "lock", mode, uid, pid);
        // A delay inhibitor whose colon-separated what list holds sleep, owned by uid 1000 and not
        // held by pid 9, counts. Each entry on the next line breaks one of these: pid 9 itself,
        // block mode, uid 0, and sleepy instead of sleep.
        Assert.True(GrabRelock.DesktopLocksOnSleep([Inh("shutdown:sleep")], 1000, 9));
        Assert.False(GrabRelock.DesktopLocksOnSleep([Inh("sleep", pid: 9), Inh("sleep", "block"), Inh("sleep", uid: 0), Inh("sleepy")], 1000, 9));
    }

    [Fact]
    public void AViewersUnlockIsLockedAgainOnceUnlessItWentStaleOrAPersonCame()
    {
        // After a successful unlock one relock is handed out. With the first two checks false, the
        // third check decides, and true gives Locked; afterwards nothing is pending.
        var unlock = new ViewerUnlock();
        Assert.True(unlock.Unlocked(ViewerUnlock.Result.Unlocked));
        var relock = unlock.TakeLockAgain()!.Value;
        Assert.Equal(ViewerUnlock.Relocking.Locked, unlock.TryLockAgain(relock, () => false, () => false, () => true));
        Assert.Null(unlock.TakeLockAgain());

        // A refused unlock returns false and queues no relock.
        Assert.False(unlock.Unlocked(ViewerUnlock.Result.Refused));
        Assert.Null(unlock.TakeLockAgain());

        // A pending result still queues a relock, and SharingStarts makes it stale, so the first
        // try drops it.
        unlock.Unlocked(ViewerUnlock.Result.Pending);
        var stale = unlock.TakeLockAgain()!.Value;
        unlock.SharingStarts();
        Assert.Equal(ViewerUnlock.Relocking.Dropped, unlock.TryLockAgain(stale, () => false, () => false, () => true));
        // The same pending relock is handed out again after the stale drop, after a false third
        // check and after a true first check. It is gone only after a true second check.
        var failing = unlock.TakeLockAgain()!.Value;
        Assert.Equal(ViewerUnlock.Relocking.NotLocked, unlock.TryLockAgain(failing, () => false, () => false, () => false));
        var coming = unlock.TakeLockAgain()!.Value;
        Assert.Equal(ViewerUnlock.Relocking.Dropped, unlock.TryLockAgain(coming, () => true, () => false, () => true));
        var used = unlock.TakeLockAgain()!.Value;
        Assert.Equal(ViewerUnlock.Relocking.Dropped, unlock.TryLockAgain(used, () => false, () => true, () => true));
        Assert.Null(unlock.TakeLockAgain());

        unlock.Unlocked(ViewerUnlock.Result.Pending);
        // stoppedAtComputer: true discards a pending relock, so no later call returns it.
        Assert.Null(unlock.TakeLockAgain(stoppedAtComputer: true));
        Assert.Null(unlock.TakeLockAgain());
    }

    [Fact]
    public void InputIsThePersonsOnlyWhenItCameAfterTheSentEnter()
    {
        // With two times, input 2000 after the first counts as the person's but 100 after does
        // not. With one value, 4999 counts while 5000 and null do not.
        Assert.True(ViewerUnlock.StoppedByPerson(1000, 3000));
        Assert.False(ViewerUnlock.StoppedByPerson(1000, 1100));
        Assert.True(ViewerUnlock.StoppedByPerson(4999));
        Assert.False(ViewerUnlock.StoppedByPerson(5000));
        Assert.False(ViewerUnlock.StoppedByPerson(null));
        Assert.True(ViewerUnlock.UsedSinceStopped(100, 1000));
        Assert.False(ViewerUnlock.UsedSinceStopped(800, 1000));
        Assert.False(ViewerUnlock.UsedSinceStopped(0, 250));
        Assert.False(ViewerUnlock.UsedSinceStopped(null, 10_000));
        // The second flag picks the ending: true asks only to connect again, and false asks to
        // unlock at the computer first.
        Assert.EndsWith("Connect again to unlock it.", ViewerUnlock.LockedMessage(true, true));
        Assert.EndsWith("Unlock it there, then connect again.", ViewerUnlock.LockedMessage(true, false));
    }

    [Fact]
    public void LockTargetChoosesTheSessionServingTheDisplay()
    {
        LockTarget.Session S(string id, string type, string display, string state = "active") => new(id, type, display, state);
        // Session 1 serves :0 but is closing, 2 serves the same display written as unix:0.0, 3 is
        // wayland with no display, and 4 serves :1.
        var sessions = new[] { S("1", "x11", ":0", "closing"), S("2", "x11", "unix:0.0"), S("3", "wayland", ""), S("4", "x11", ":1") };
        // For :0 the active session 2 wins over the closing one. With the second argument true, or
        // no display, session 3 as given is used. For :5 alone nothing fits, and localhost:0 with
        // an empty id falls back to the screen saver.
        Assert.Equal(new LockTarget.Choice(LockTarget.Way.Session, "2"), LockTarget.Choose(":0", false, "3", sessions));
        Assert.Equal(new LockTarget.Choice(LockTarget.Way.Session, "3"), LockTarget.Choose(":5", true, "3", sessions));
        Assert.Equal(new LockTarget.Choice(LockTarget.Way.Session, "3"), LockTarget.Choose(null, false, "3", sessions));
        Assert.Equal(new LockTarget.Choice(LockTarget.Way.None), LockTarget.Choose(":5", false, "3", sessions));
        Assert.Equal(new LockTarget.Choice(LockTarget.Way.ScreenSaver), LockTarget.Choose("localhost:0", false, "", sessions));
        // The number after the colon is read up to any dot, so :1.0 gives 1. A bare colon, a
        // negative number or empty text give null.
        Assert.Equal(new int?[] { 1, null, null, null }, new[] { ":1.0", ":", ":-1", "" }.Select(LockTarget.DisplayNumber));
    }

    [Fact]
    public void LockTargetWatchesForTheLockAndWordsWhatCameOfIt()
    {
        // The clock and hint queue let WaitUntilLocked run without real time, and each sleep adds
        // 100 to the clock.
        long clock = 0;
        var hints = new Queue<string?>(["no", null, "yes"]);
        // The hints no, null and yes make it return true on the third read with blanked false.
        // With a 250 limit and no yes, it returns false and reports the second check as blanked. A
        // zero limit with a null hint still gives true.
        Assert.True(LockTarget.WaitUntilLocked(() => hints.Dequeue(), () => false, 1000, () => clock, () => clock += 100, out bool blanked));
        Assert.False(blanked);
        Assert.False(LockTarget.WaitUntilLocked(() => "no", () => true, 250, () => clock, () => clock += 100, out blanked));
        Assert.True(blanked);
        Assert.True(LockTarget.WaitUntilLocked(() => null, () => true, 0, () => clock, () => { }, out _));
        // Result maps false with true to NotLocked, true with false to Unconfirmed, and true with
        // null to Locked. Notice gives no text for Locked and worded text with the name otherwise.
        Assert.Equal(LockTarget.Outcome.NotLocked, LockTarget.Result(false, true));
        Assert.Equal(LockTarget.Outcome.Unconfirmed, LockTarget.Result(true, false));
        Assert.Equal(LockTarget.Outcome.Locked, LockTarget.Result(true, null));
        Assert.Null(LockTarget.Notice(LockTarget.Outcome.Locked, "Den"));
        Assert.StartsWith("Den was asked to lock", LockTarget.Notice(LockTarget.Outcome.Unconfirmed, "Den"));
        Assert.Equal("Den could not be locked from here.", LockTarget.Notice(LockTarget.Outcome.NotLocked, "Den"));
        // Each line splits at its first =, a line with an empty key is skipped, CRLF and LF both
        // end lines, and a repeated key keeps its last value, so three keys remain.
        var props = LockTarget.Properties("Id=2\r\n=x\nLockedHint=no\nName=a=b\nLockedHint=yes\n");
        Assert.Equal(("2", "yes", "a=b", 3), (props["Id"], props["LockedHint"], props["Name"], props.Count));
    }
}
