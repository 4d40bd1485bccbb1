/*
 * Checks the viewer's helper calls with fixed numbers: mapping points on the shown picture to the
 * remote screen, and sizing and placing the remote pointer. It also covers building the computer
 * list and its access texts, the hints switch's change event, and copying host settings between
 * settings stores. No host or network is started; each case asserts exact outputs for hand-picked
 * inputs.
 */
using System.Drawing;
using System.Net;
using System.Text;
using Xunit;

namespace QuaraTra.Tests;

/// The viewer-side library calls: mouse and pointer mapping, the computer list, hints and host fields.
public class ViewerPiecesTests
{
    [Fact]
    public void PictureMapHitsPixelCentresAndKeepsOffPictureInputOut()
    {
        // A 1920×1080 screen shown 960×540 at (10, 20): each shown point covers two pixels.
        Assert.True(PictureMap.Map(10, 20, 10, 20, 960, 540, 1920, 1080, out int x, out int y));
        // The expected values fit pixel centres on a 0–65535 scale. Point (10, 20) is screen pixel
        // (0, 0), so 0.5 / 1920 × 65536 ≈ 17 and 0.5 / 1080 × 65536 ≈ 30.
        Assert.Equal((17, 30), (x, y));
        PictureMap.Map(490, 2000, 10, 20, 960, 540, 1920, 1080, out x, out y);
        // x = 490 lands on screen pixel 960, giving 960.5 / 1920 × 65536 ≈ 32785. y = 2000 is far
        // below the picture and yields the last row: 1079.5 / 1080 × 65536 ≈ 65505.
        Assert.Equal((32785, 65505), (x, y));
        Assert.False(PictureMap.Map(10, 20, 10, 20, 0, 540, 1920, 1080, out _, out _));
        Assert.False(PictureMap.Wheel(970, 20, 10, 20, 960, 540, 1920, 1080, out _, out _));

        var held = new HashSet<int>();
        Assert.False(PictureMap.Press(held, 1, onPicture: false));
        Assert.False(PictureMap.Release(held, 1));
        Assert.True(PictureMap.Press(held, 1, onPicture: true));
        Assert.True(PictureMap.Release(held, 1));
        Assert.False(PictureMap.Release(held, 1));
    }

    [Fact]
    public void PointerPositionFramesTheShapeAndPlacesItOnThePicture()
    {
        // Hotspot (5, 5), then a PNG whose header says 32×32.
        byte[] shape = new byte[4 + 33];
        shape[0] = shape[2] = 5;
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }.CopyTo(shape, 4);
        shape[4 + 19] = shape[4 + 23] = 32;
        // The frame is the PNG's size placed by its hotspot, plus a margin of 2 on each side: 100
        // − 5 − 2 = 93 and 32 + 2 × 2 = 36. A shape that is not a PNG gives a 40-square box
        // centred on the point (100 − 20), and no shape gives an empty frame.
        Assert.Equal(new Rectangle(93, 93, 36, 36), PointerPosition.Around(new(100, 100), shape, 20, 2));
        Assert.Equal(new Rectangle(80, 80, 40, 40), PointerPosition.Around(new(100, 100), new byte[40], 20, 2));
        Assert.Equal(Rectangle.Empty, PointerPosition.Around(new(100, 100), [], 20, 2));

        var area = new Rectangle(1920, 0, 1920, 1080);
        // The point is made relative to the area and scaled by 960 / 1920: (2880 − 1920) × 0.5 =
        // 480 and 540 × 0.5 = 270.
        Assert.Equal(new Point(480, 270), PointerPosition.OnPicture(new(2880, 540), area, 960, 540));
        Assert.Equal(PointerPosition.Off, PointerPosition.OnPicture(new(100, 540), area, 960, 540));
        Assert.Equal(PointerPosition.Off, PointerPosition.OnPicture(new(2880, 540), Rectangle.Empty with { Width = 10 }, 960, 540));
        // At scale 960 / 1920 = 0.5 the hotspot scales too: 100 × 0.5 + 10 − 10 × 0.5 = 55, size
        // 16. At scale 2 the shape stays 32 and only the position grows: 100 × 2 − 10 = 190.
        Assert.Equal((55.0, 40.0, 16.0, 16.0), PointerPosition.Place(new(100, 50), new(10, 10), 32, 32, 10, 20, 960, 1920));
        Assert.Equal((190.0, 90.0, 32.0, 32.0), PointerPosition.Place(new(100, 50), new(10, 10), 32, 32, 0, 0, 3840, 1920));
    }

    static Peer Online(string id, string name, bool incoming = true, bool password = false, bool ask = false) =>
        new(id, name, "", IPAddress.Parse("192.168.1.9"), 47811, incoming, password, ask, DateTime.UtcNow, DateTime.UtcNow);

    [Fact]
    public void ComputerListMergesOnlineAndSavedHostsAndSaysWhoCanBeReached()
    {
        var known = new[] { new KnownHost { Id = "b", Name = "Old b" }, new KnownHost { Id = "z", Name = "attic" } };
        var list = ComputerList.Build([Online("b", "Bee"), Online("c", "Cee"), Online("b", "Again")], known,
            ["c"], id => id == "z" ? "Zed" : null);
        // The two online b entries merge into one that takes the saved name. z is only saved, so
        // it is offline, shows the looked-up name and keeps its saved name as OwnName.
        Assert.Equal(["c", "b", "z"], list.Select(c => c.Id));
        Assert.Equal(("Old b", false, known[0]), (list[1].Name, list[1].Offline, list[1].Known));
        Assert.Equal(("Zed", "attic", true), (list[2].Name, list[2].OwnName, list[2].Offline));

        Assert.Equal(("Not accepting", false), ComputerList.Access(Online("a", "A", incoming: false, password: true), true));
        Assert.Equal(("Remembered computers only", false), ComputerList.Access(Online("a", "A"), false));
        Assert.Equal(("Remembered", true), ComputerList.Access(Online("a", "A"), true));
        Assert.Equal(("Password or approval", true), ComputerList.Access(Online("a", "A", password: true, ask: true), false));
        Assert.Equal(ComputerList.NobodySignedIn, ComputerList.UserOf(Online("a", "A")));
        Assert.Equal(["No computers answered", "Found 1 computer", "Found 2 computers"], new[] { 0, 1, 2 }.Select(ComputerList.Found));
    }

    [Fact]
    public void HintsTellOnlyARealChangeOfTheSwitch()
    {
        var seen = new List<bool>();
        void Changed() => seen.Add(Hints.Enabled);
        Hints.EnabledChanged += Changed;
        try
        {
            // The first assignment raises nothing, so the switch is already on here; the repeated
            // false raises nothing either.
            Hints.Enabled = true;
            Hints.Enabled = false;
            Hints.Enabled = false;
            Hints.Enabled = true;
        }
        finally { Hints.EnabledChanged -= Changed; }
        Assert.Equal([false, true], seen);
    }

    [Fact]
    public void HostFieldsCarryAHostsSettingsAcrossAndRefuseABadFile()
    {
        static Settings Fresh() => Settings.Load(Path.Combine(Path.GetTempPath(), "qt-" + Guid.NewGuid().ToString("N"), "settings.json"));
        var from = Fresh();
        HostSettingsCommand.Apply(from, ["name", "Den", "sound", "off", "set-password"], () => "pw", false);
        var into = Fresh();
        into.ImportHostFields(HostFields.FromJson(from.ExportHostFields().ToJson())!, withIdentity: true);
        Assert.Equal((from.DeviceId, "Den", false, true), (into.DeviceId, into.DisplayName, into.AllowSound, into.HasPassword));

        var old = HostFields.FromJson(Encoding.UTF8.GetBytes($"{{\"DeviceId\":\"{Guid.NewGuid():N}\"}}"))!;
        Assert.True(old.AllowIncoming && old.AskPermission && old.AllowFileTransfer && old.AllowSound);
        Assert.Empty(old.Trusted);
        Assert.Null(HostFields.FromJson("{\"DeviceId\":\"not-an-id\"}"u8));
        Assert.Null(HostFields.FromJson("{\"DeviceId\":"u8));
        Assert.Null(HostFields.FromJson("null"u8));
    }
}
