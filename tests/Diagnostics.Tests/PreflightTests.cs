using System.Text;
using FlashTool;
using MelviRo.Maxxforce.Renrimex;
using MelviRo.Standalone;
using MelviRo.Standalone.Preflight;
using Xunit;

public class PreflightTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "preflight-" + Guid.NewGuid().ToString("N"));
    public PreflightTests() => Directory.CreateDirectory(dir);
    public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

    // An engine image of the given size: identity record near the start, checksum trailer ("CRC:" + 0, wrong) at the end.
    static byte[] Image(int size, string fields)
    {
        var image = new byte[size];
        var record = Encoding.ASCII.GetBytes("ECUID:" + fields + "\0");
        record.CopyTo(image, 0x100);
        Encoding.ASCII.GetBytes("CRC:").CopyTo(image, size - 8);
        return image;
    }

    string Write(string name, byte[] data) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, data); return p; }

    static string Code(Action a) => Assert.Throws<PreflightException>(a).Code;

    [Fact]
    public void PlainEngineFile_IsPrepared_AndWrongSizeOrTypeRefused()
    {
        var plan = KnownPlans.ForDetroit("ECM", false, true);
        var data = Image(0x400000, "TYPE=ECM;");
        using (var session = PreflightValidator.Prepare(Write("ecm.bin", data), null, plan, Path.Combine(dir, "s")))
        {
            Assert.Equal(data.Length, session.Length);
            Assert.Equal(data, File.ReadAllBytes(session.EngineFilePath));
            session.ValidateSnapshot();
        }
        Assert.Equal("PRE-INPUT-LENGTH", Code(() => PreflightValidator.Prepare(Write("short.bin", new byte[0x3FFFFF]), null, plan, dir)));
        Assert.Equal("PRE-INPUT-TYPE", Code(() => PreflightValidator.Prepare(Write("ecm.txt", data), null, plan, dir)));
        Assert.Equal("PRE-PLAN-TYPE", Code(() => KnownPlans.ForDetroit("ACM", false, false)));
    }

    [Fact]
    public void PasswordZip_NeedsTheRightPassword()
    {
        var plan = KnownPlans.ForMaxx("MCM", false);
        var inner = Image(0x300000, "MODULE=MCM;");
        string zip = Path.Combine(dir, "mcm.zip");
        using (var z = new Ionic.Zip.ZipFile()) { z.Password = "pw"; z.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256; z.AddEntry("mcm.bin", inner); z.Save(zip); }
        Assert.Equal("PRE-ZIP-PASSWORD", Code(() => PreflightValidator.Prepare(zip, null, plan, dir)));
        Assert.Equal("PRE-ZIP-INVALID", Code(() => PreflightValidator.Prepare(zip, "wrong", plan, dir)));
        using var session = PreflightValidator.Prepare(zip, "pw", plan, dir);
        Assert.Equal(inner, File.ReadAllBytes(session.EngineFilePath));
        Assert.Equal("PRE-ZIP-FORBIDDEN", Code(() => PreflightValidator.Prepare(zip, "pw", new ProfilePlan("p", FlashMode.Full, plan.Ranges, "e", false, null, "f"), dir)));
    }

    [Fact]
    public void DetroitChecksum_CorrectedCopyInspectsClean_AndTypeIsChecked()
    {
        var image = Image(0x200000, "TYPE=ECM;HW=A001;SW=S17");
        var identity = DetroitFileIdentity.Analyze(image);
        Assert.True(identity.Recognized);
        Assert.True(identity.Checksum.NeedsCorrection);
        Assert.Equal(Resources.UiText.Dl(), identity.Checksum.Status);
        Assert.NotNull(identity.TypeBlocker(true));
        Assert.Null(identity.TypeBlocker(false));
        var copy = DetroitFileIdentity.CreateCorrectedCopy(image);
        Assert.True(DetroitFileIdentity.Analyze(copy).Checksum.Verified);
        Assert.Throws<InvalidDataException>(() => DetroitFileIdentity.CreateCorrectedCopy(copy));
        Assert.Equal(Resources.UiText.hW(), DetroitFileIdentity.Analyze(new byte[64]).FileType);
    }

    [Fact]
    public void MaxxInspection_BlocksUntilCorrected_ThenAcceptsItsModuleOnly()
    {
        string path = Write("mcm.bin", Image(0x300000, "MODULE=MCM;CAL=C1"));
        Assert.Throws<InvalidDataException>(() => ImageValidator.EnsureNotBlocked(path, "MCM", null, false));
        var raw = MaxxFileInspection.ReadRaw(path);
        string fixedPath = Path.Combine(dir, "mcm-fixed.bin");
        MaxxChecksumExport.SaveCopy(path, path, null, fixedPath, MaxxFileInspection.Hash(raw), MaxxFileInspection.HashFile(path));
        Assert.Equal(Resources.UiText.DK(), MaxxFileInspection.Analyze(File.ReadAllBytes(fixedPath)).Status);
        ImageValidator.EnsureNotBlocked(fixedPath, "MCM", null, false);
        Assert.Throws<InvalidDataException>(() => ImageValidator.EnsureNotBlocked(fixedPath, "TCM", null, false));
        Assert.Equal(Resources.UiText.ImageRejected(), ImageValidator.GetInspectionError(MaxxFileInspection.Analyze(new byte[64])));
    }

    [Fact]
    public void MxInspection_RefusesAnotherModelOrRange()
    {
        var mx = MxInspection.Analyze(DetroitFileIdentity.CreateCorrectedCopy(Image(0xC0000, "TYPE=ECM;MODEL=MX13;BASE=240000;LEN=C0000")));
        Assert.Equal(Resources.UiText.DK(), mx.Status);
        Assert.Null(mx.TargetBlocker("MX13 EPA", null, 0x240000, 0x300000, false));
        Assert.NotNull(mx.TargetBlocker("MX11", null, 0, 0, false));
        Assert.NotNull(mx.TargetBlocker("MX13", null, 0x200000, 0x300000, false));
        mx.RequireForFlash("MX13", null, 0x240000, 0x300000, false, false);
    }
}
