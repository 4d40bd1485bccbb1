/*
 * Drives the host's sign-in approval path with asking on and off, replacing the host clock with
 * one that can be moved forward so timed rules are crossed without waiting. With asking on,
 * ApprovalHandler stands in for the person at the host. With it off, the password path and its
 * lockout are checked.
 */
using QuaraTra.Host;
using Xunit;

namespace QuaraTra.Tests;

public class ApprovalTests
{
    [Fact]
    public async Task AskOnSignsInOnYesAndDeniesOnNoOnePromptAtATime()
    {
        using var server = SignInTests.Host("pw", true, null, "ask", "on");
        long shift = 0;
        // Adding shift to the real tick count moves the host's time forward, so the 20 s and 60 s
        // windows are passed at once.
        server.Clock = () => Environment.TickCount64 + shift;
        var asked = new List<ApprovalRequest>();
        var yes = new TaskCompletionSource<ApprovalResult>();
        Task<ApprovalResult> answer = yes.Task;
        // Records every request and returns whatever task answer holds at that moment, so later
        // sign-ins get a different reply when answer is reassigned.
        server.ApprovalHandler = r => { lock (asked) asked.Add(r); return answer; };
        // Runs on another thread because this sign-in does not finish until the pending prompt is
        // answered.
        var first = Task.Run(() => Viewer.SignIn(server.Port));
        Assert.True(SpinWait.SpinUntil(() => { lock (asked) return asked.Count == 1; }, 20000));
        // A second request while the prompt is up is told to wait, not prompted.
        using (var busy = Viewer.SignIn(server.Port)) Assert.Equal(AuthCode.Busy, busy.Code);
        yes.SetResult(new ApprovalResult(true, true));
        using (var allowed = await first)
        {
            Assert.Equal(AuthCode.Ok, allowed.Code);
            Assert.NotEmpty(allowed.Token);
        }
        Assert.Equal(("Test viewer", "tester", Viewer.Id), (asked[0].Name, asked[0].User, asked[0].ViewerId));
        // From here every prompt is refused at once.
        answer = Task.FromResult(new ApprovalResult(false, false));
        using (var no = Viewer.SignIn(server.Port)) Assert.Equal(AuthCode.Denied, no.Code);
        // A refused address is not asked again for 20 s.
        using (var again = Viewer.SignIn(server.Port)) Assert.Equal(AuthCode.Denied, again.Code);
        Assert.Equal(2, asked.Count);
        // 20001 ms is just past the 20 s refusal window, so the next sign-in prompts again as the
        // third request and is refused.
        shift = 20001;
        using (var later = Viewer.SignIn(server.Port)) Assert.Equal(AuthCode.Denied, later.Code);
        Assert.Equal(3, asked.Count);
    }

    [Fact]
    public void AskOffWantsThePasswordAndTheFifthWrongOneLocksOutForAMinute()
    {
        using var server = SignInTests.Host("pw", true, null, "ask", "off");
        long shift = 0;
        server.Clock = () => Environment.TickCount64 + shift;
        using (var none = Viewer.SignIn(server.Port)) Assert.Equal(AuthCode.PasswordRequired, none.Code);
        // After five wrong guesses the lockout is set, so even the right password fails next.
        for (int i = 0; i < 5; i++)
            using (var wrong = Viewer.SignIn(server.Port, "guess"))
                Assert.Equal("Wrong password.", wrong.Message);
        using (var locked = Viewer.SignIn(server.Port, "pw"))
            Assert.Equal((AuthCode.WrongPassword, "Too many wrong passwords. Try again later."), (locked.Code, locked.Message));
        // 60001 ms is just past the minute of lockout, so the right password now works.
        shift = 60001;
        using var right = Viewer.SignIn(server.Port, "pw");
        Assert.Equal(AuthCode.Ok, right.Code);
    }
}
