/*
 * Holds every tooltip text the program shows, grouped by the window or menu that uses it, along
 * with the shared switch and timing values that govern when tooltips appear. It also holds the
 * host settings record that is saved to JSON and loaded back. Hints keeps one piece of mutable
 * state, the Enabled flag, and notifies subscribers through EnabledChanged only when the flag
 * actually flips. HostFields round-trips through a single shared serializer options instance. On
 * load it returns null instead of throwing when the JSON is malformed, empty or carries a device
 * id that Settings.IsValidDeviceId rejects.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace QuaraTra;

/// <summary>
/// Hover hints for settings and the main window. They appear after a pause and
/// can be switched off as a whole.
/// </summary>
public static class Hints
{
    /// <summary>
    /// Shared timing values for every tooltip surface, so all windows pause, stay and reshow alike.
    /// Being const, they are copied into each caller at compile time, so code in another assembly
    /// picks up a change only when it is rebuilt.
    /// </summary>
    public const int Delay = 5000;
    public const int Stay = 30000;
    public const int Reshow = 500;

    /// <summary>
    /// Starts true, so hints are on until something sets Enabled to false. Nothing here loads or
    /// saves this value, so it resets to true on each start.
    /// </summary>
    private static bool _enabled = true;

    /// <summary>
    /// Passes no arguments, so handlers read Enabled to learn the new state. Because the event is
    /// static, every subscriber stays referenced until it unsubscribes, which keeps closed windows
    /// alive if they forget to.
    /// </summary>
    public static event System.Action? EnabledChanged;

    public static bool Enabled
    {
        get => _enabled;
        set
        {
            // Setting the same value is a no-op, so handlers run only on a real change; repeated
            // writes of true from a settings load fire nothing.
            if (_enabled == value) return;
            _enabled = value;
            // Runs after the field is updated, so a handler that reads Enabled already sees the
            // new value. Handlers run synchronously on the caller's thread, in subscription order.
            EnabledChanged?.Invoke();
        }
    }

    /// <summary>
    /// Prompt texts: incoming-connection approval, password entry, connect-by-address, rename and
    /// password change.
    /// </summary>
    public static class Dialogs
    {
        public const string Allow = "Let this computer view and control yours now.";
        /// <summary>
        /// Describes Enter, Escape and a timeout as all denying, so this wording must change along
        /// with the prompt's key handling and timer.
        /// </summary>
        public const string Deny = "Turn this computer away (Enter or Escape). It is turned away by itself when the time runs out.";
        public const string AlwaysAllow = "Let this computer connect again without asking. Settings can forget it later.";
        public const string PasswordConnect = "Connect with this password.";
        public const string PasswordCancel = "Don't connect.";
        public const string RememberComputer = "Connect without the password next time. That computer's settings can forget this one.";
        public const string AddressConnect = "Connect to this address. It is added to the list once it works.";
        public const string AddressCancel = "Close without connecting.";
        public const string Rename = "Show this name in your list. Left empty, the computer's own name is used.";
        public const string RenameCancel = "Keep the name as it is.";
        /// <summary>
        /// Paired with PasswordSaveNow: this variant says the password only counts once Settings is
        /// saved too, while that one applies at once, so the caller picks the text by whether the
        /// dialog was opened from an unsaved Settings window.
        /// </summary>
        public const string PasswordSave = "Use this password. It counts once Settings is saved too.";
        public const string PasswordSaveNow = "Use this password from now on.";
        public const string PasswordKeep = "Close without changing the password.";
    }

    /// <summary>
    /// Texts for the viewer's file menu; they state that both directions save into a Downloads
    /// folder.
    /// </summary>
    public static class Files
    {
        public const string SendFiles = "Choose files here to send to the remote computer. They go to its Downloads folder.";
        public const string SendFolder = "Choose a folder here to send to the remote computer, with everything in it.";
        public const string GetFiles = "Choose files on the remote computer, in a dialog on its screen, to copy to your Downloads folder.";
        public const string SavePicture = "Save a picture of the remote screen in your Downloads folder (Ctrl+Alt+Shift+S).";
        public const string CancelTransfer = "Stop the files that are on their way, in either direction.";
        public const string OpenDownloads = "Open the folder where files from the remote computer are saved.";
    }

    /// <summary>
    /// Texts for the viewer's special-keys menu, one per key combination it can send.
    /// </summary>
    public static class Keys
    {
        public const string SendCharacters = "What you type appears as typed, whatever keyboard layout the remote computer uses. Shortcuts still go as keys.";
        public const string WindowsKey = "Press the Windows key on the remote computer.";
        public const string AltTab = "Press Alt+Tab on the remote computer, to switch to another window.";
        /// <summary>
        /// The shortcut named here, Ctrl+Alt+End, is only text; the key binding itself lives with
        /// the viewer's input handling and has to match.
        /// </summary>
        public const string CtrlAltDel = "Press Ctrl+Alt+Del on the remote computer (Ctrl+Alt+End). A Windows computer needs its lock-screen access for it.";
        public const string TaskManager = "Open Task Manager on the remote computer.";
        public const string ShowDesktop = "Show the remote computer's desktop.";
        public const string Run = "Open the Run box on the remote computer.";
        public const string AltF4 = "Close the window in front on the remote computer.";
        public const string PrintScreen = "Press Print Screen on the remote computer.";
        public const string Lock = "Lock the remote computer. Someone at it has to sign in again to unlock it.";
    }

    /// <summary>
    /// Texts for the right-click menu on one entry of the computer list.
    /// </summary>
    public static class ListMenu
    {
        public const string Connect = "Connect to this computer.";
        public const string ShowWindow = "Bring the window you have open on this computer to the front.";
        public const string AnotherWindow = "Open a second window on this computer, for example to watch another of its displays.";
        public const string Rename = "Give this computer another name in your list (F2). The name on that computer stays the same.";
        public const string PinToTop = "Keep this computer at the top of your list.";
        public const string Unpin = "Let this computer take its usual place in the list again.";
        public const string WakeUp = "Send this computer a wake-up signal over the network, without connecting. Its network card has to be set up for it.";
        public const string StopWaiting = "Stop waiting for this computer to wake up. It isn't connected to when it does.";
        public const string Forget = "Take this computer off the list. It comes back once it is on again.";
        public const string CopyAddress = "Copy this computer's IP address, to paste somewhere else.";
    }

    /// <summary>
    /// Texts for the main window's buttons and status links.
    /// </summary>
    public static class Main
    {
        public const string Connect = "Connect to the computer chosen in the list (a double-click or Enter does the same). One that is off or asleep is woken up first.";
        public const string CancelConnect = "Stop connecting to the computer.";
        public const string ConnectToAddress = "Connect to a computer by its IP address or name, for one that doesn't show up in the list.";
        public const string Settings = "Change this computer's name and password, who may connect to it, and how other computers are shown.";
        public const string About = "See the version and what's new, check for updates, or support QuaraTra.";
        public const string Refresh = "Look for computers on the network again. The list also keeps itself up to date.";
        public const string Disconnect = "Disconnect the chosen computer from this one. It can connect again later.";
        /// <summary>
        /// The service texts cover separate states of the lock-screen service: newer than this
        /// copy, needing install, stopped, needing repair, or not needed. One of them is shown per
        /// state.
        /// </summary>
        public const string ServiceNewer = "Open About to check for the newer QuaraTra. The lock-screen service is newer than this copy.";
        public const string ServiceUpdate = "Install this copy as the lock-screen service. Windows asks for permission first.";
        public const string ServiceStart = "Start the lock-screen service. Windows asks for permission first.";
        /// <summary>
        /// Word for word the same as Options.RepairService, so editing one without the other makes
        /// the main window and Settings describe the same action differently.
        /// </summary>
        public const string ServiceRepair = "Set the lock-screen service up again where it needs it, then start it. Windows asks for permission first.";
        public const string ServiceElsewhere = "Viewers reach the session at this computer's own screen. Nothing needs doing here.";
        public const string NetworkPublic = "Open Windows' network settings, where you can make this network Private.";
        public const string AllowScreenSharing = "Allow this desktop's screen to be shared once, so other computers can connect without anyone here saying yes.";
    }

    /// <summary>
    /// Texts for the Settings window. The Linux-suffixed entries replace their plain counterparts,
    /// which mention Windows, on that platform.
    /// </summary>
    public static class Options
    {
        public const string Name = "The name other computers show for this one in their lists.";
        public const string LockScreen = "Let other computers reach this one at the lock and sign-in screen too. It installs a Windows service and needs a password.";
        public const string RepairService = "Set the lock-screen service up again where it needs it, then start it. Windows asks for permission first.";
        public const string AllowIncoming = "Let other computers see and control this one. Off, nobody can connect.";
        public const string Ask = "Show a prompt here when a computer that isn't remembered wants to connect, to allow or deny it.";
        public const string AllowFiles = "Let connected computers send files to this one and get files from it.";
        public const string AllowSound = "Lets people who are connected hear what this computer plays. Turn it off to keep sound private.";
        public const string SetPassword = "Set a password that lets other computers connect without anyone here saying yes.";
        public const string RemovePassword = "Remove the password. Then only remembered computers, or ones you allow, can connect.";
        public const string ForgetSelected = "Forget the chosen computer. It has to ask, or use the password, next time.";
        public const string SendShortcuts = "Send Alt+Tab, the Windows key and other shortcuts to the remote computer. The viewer's toolbar has the same switch.";
        public const string SendShortcutsLinux = "Send Alt+Tab, the Super key and other shortcuts to the remote computer. The viewer's toolbar has the same switch.";
        /// <summary>
        /// The 100 MB figure is only wording; nothing in this class enforces a size.
        /// </summary>
        public const string ShareClipboard = "Text, pictures and files copied on one computer can be pasted on the other. Files go up to 100 MB, where the host allows files.";
        public const string Smooth = "Smooth the remote picture when it is enlarged. Off shows each remote pixel as a sharp block.";
        public const string SendCharacters = "Send what you type as the characters your keyboard makes. Also in the viewer's Keys menu.";
        public const string Autostart = "Start QuaraTra in the tray when you sign in to Windows, so other computers can always connect.";
        public const string AutostartLinux = "Start QuaraTra when you log in, so other computers can always connect.";
        public const string InMenu = "Add QuaraTra to your desktop's applications menu.";
        public const string ShowTooltips = "Show these explanations when the mouse rests on a button or option for a few seconds.";
        public const string Tailscale = "Also list the computers on your Tailscale network. Nothing happens when Tailscale isn't installed.";
        public const string UnlockForViewers = "A computer that connects with the password, or a remembered one, unlocks this screen when it is locked.";
        public const string KeepUnlocked = "Keep this screen from locking by itself while QuaraTra runs. Other computers can't lock it either.";
        public const string Firewall = "Add a Windows Firewall rule so other computers can connect on private networks. Windows asks for permission first.";
        public const string Save = "Save the changes. The window stays open.";
        public const string Saved = "Everything here is saved. Change something to save again.";
        public const string Exit = "Close the settings. Changes that aren't saved are left out.";
    }

    /// <summary>
    /// Texts for the remote viewer's toolbar, display picker and quality menu.
    /// </summary>
    public static class Viewer
    {
        public const string Display = "Choose which of the remote computer's displays to show.";
        public const string OneDisplay = "Show only this display.";
        public const string AllDisplays = "Show all the remote computer's displays together.";
        public const string Quality = "Choose between a quicker picture and a sharper one.";
        /// <summary>
        /// The four quality texts run from least data to sharpest picture, in the order slow
        /// connection, speed, balanced, best.
        /// </summary>
        public const string QualitySlowConnection = "The least data, for a very slow connection. The picture is clearly less sharp.";
        public const string QualitySpeed = "A quick picture, a little less sharp. Good for Wi-Fi or a network that is a bit slow.";
        public const string QualityBalanced = "A sharp picture that still moves quickly. Right for most networks.";
        public const string QualityBest = "The sharpest picture. It sends the most, so it suits a fast network.";
        public const string Fit = "Scale the remote screen to this window. Off shows it 1:1 with scroll bars.";
        public const string FullScreen = "Fill the whole screen with the remote computer (Ctrl+Alt+Break). Move the pointer to the top edge, or press Ctrl+Alt+Shift+T, for the toolbar.";
        public const string SendShortcuts = "Send Alt+Tab, the Windows key and other shortcuts to the remote computer instead of using them here.";
        public const string SendShortcutsLinux = "Send Alt+Tab, the Super key and other shortcuts to the remote computer instead of using them here.";
        public const string ViewOnly = "Watch without sending your mouse, keyboard or copied text (Ctrl+Alt+Shift+V).";
        public const string Keys = "Send a key combination that can't be pressed here, such as Ctrl+Alt+Del.";
        public const string Files = "Send files to the remote computer or get files from it. You can also drop files on the picture.";
        public const string Sound = "Plays the remote computer's sound here. Remembered for each computer.";
        public const string Refresh = "Send the whole remote screen again, for when part of the picture looks wrong.";
        public const string CancelReconnect = "Stop trying to reach the computer and close this window.";
        public const string CloseDisconnected = "Close this window. You can connect again from the list of computers.";
    }
}

/// <summary>
/// Settings record that goes to and from disk through ToJson and FromJson. Its property
/// initializers act as defaults: the deserializer creates the object first and then sets only the
/// properties present in the JSON, so a file without AllowSound, for example, loads with AllowSound
/// true.
/// </summary>
internal sealed class HostFields
{
    /// <summary>
    /// Starts empty. FromJson hands this value to Settings.IsValidDeviceId and returns null when
    /// that rejects it, so a file without the property loads only if that check accepts an empty
    /// id.
    /// </summary>
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Nullable, so with default options it is written as JSON null when unset.
    /// </summary>
    public string? SetAsideAs { get; set; }
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Salt and key are both nullable strings kept side by side. The serializer writes JSON null
    /// for either when it is unset and reads null back.
    /// </summary>
    public string? PasswordSalt { get; set; }
    public string? PasswordKey { get; set; }
    public string? HostIdentity { get; set; }
    /// <summary>
    /// The four switches default to true, so an older file without them loads with incoming
    /// connections, prompts, file transfer and sound all allowed.
    /// </summary>
    public bool AllowIncoming { get; set; } = true;
    public bool AskPermission { get; set; } = true;
    public bool AllowFileTransfer { get; set; } = true;
    public bool AllowSound { get; set; } = true;
    /// <summary>
    /// Starts as an empty list, so code that reads Trusted from a fresh or field-less instance
    /// never sees null.
    /// </summary>
    public List<TrustedDevice> Trusted { get; set; } = new();

    /// <summary>
    /// One options instance shared by writing and reading, so both sides use the same property
    /// names and the serializer's per-type metadata is built once and reused. With default options,
    /// names stay PascalCase and matching on read is case-sensitive.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new();
    /// <summary>
    /// Produces compact UTF-8 bytes with no indentation. Every public property is included,
    /// including nulls, so the output can be passed straight back to FromJson.
    /// </summary>
    public byte[] ToJson() => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this, JsonOpts);
    public static HostFields? FromJson(ReadOnlySpan<byte> json)
    {
        try
        {
            // Returns null for the JSON literal null, and throws JsonException for malformed or
            // mistyped input. Only that exception type is caught below; any other exception
            // reaches the caller.
            var f = System.Text.Json.JsonSerializer.Deserialize<HostFields>(json, JsonOpts);
            // Null means unusable: either the input was the JSON literal null or its device id
            // failed the check. Example: a file whose DeviceId is rejected returns null even when
            // every other field is well formed.
            return f is null || !Settings.IsValidDeviceId(f.DeviceId) ? null : f;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
