using System.Security.Cryptography;
using Diagnostics;
using MelviRo.Standalone;
using MelviRo.Standalone.Capture;
using Xunit;
using UiText = Resources.UiText;

namespace Diagnostics.Tests;

public class ViewsTests
{
    private static string NewDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "views-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    private static byte[] Entry(string zip, string name)
    {
        using var file = Ionic.Zip.ZipFile.Read(zip);
        file.CaseSensitiveRetrieval = true;
        if (!file.ContainsEntry(name)) return null;
        using var s = new MemoryStream();
        file[name].Extract(s);
        return s.ToArray();
    }

    // The session library over the sessions folder (ResearchForm's store).
    [Fact]
    public void ResearchStore_NoteIsReadBack_AndExportedTraceImportsUnchanged()
    {
        var root = NewDir();
        var dir = Path.Combine(root, "s1");
        Directory.CreateDirectory(dir);
        ResearchStore.WriteJson(Path.Combine(dir, UiText.Cm()), new SessionRecord { CreatedUtc = "2024-01-02", Model = "M1" });
        File.WriteAllBytes(Path.Combine(dir, UiText.CK()), new byte[] { 1, 2, 3, 4 });
        var store = new ResearchStore(root);
        var entry = store.Load(out var errors).Single();
        Assert.Empty(errors);
        Assert.Equal(4, entry.TraceBytes);

        store.SaveAnnotation(entry, new ResearchAnnotation { Model = "M2", Notes = "a\r\nb" });
        var again = store.Load(out _).Single().Annotation;
        Assert.Equal(("M2", "a\r\nb"), (again.Model, again.Notes));
        Assert.Throws<InvalidOperationException>(() => store.SaveAnnotation(entry, new ResearchAnnotation { OperatorResult = "other" }));

        var package = Path.Combine(NewDir(), "trace" + UiText.BP());
        store.Export(entry, package);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, Entry(package, UiText.CK()));
        var imported = store.Import(package);
        var copy = File.ReadAllBytes(Path.Combine(imported.DirectoryPath, UiText.dG() + UiText.BP()));
        Assert.Equal(File.ReadAllBytes(package), copy);
        using var sha = SHA256.Create();
        Assert.Equal(BitConverter.ToString(sha.ComputeHash(copy)).Replace(UiText.Be(), ""), imported.Record.FileSha256);
        Assert.Equal(2, store.Load(out _).Count);
    }

    // The capture archive lists a session folder and exports it as a package.
    [Fact]
    public void RecorderForm_ListsCaptureFolder_AndExportsPackage()
    {
        var root = NewDir();
        var raw = new byte[] { 9, 8, 7, 6, 5 };
        string Make(string name, string state, string started)
        {
            var dir = Path.Combine(root, name);
            Directory.CreateDirectory(dir);
            ResearchStore.WriteJson(Path.Combine(dir, UiText.DQ()), new RecoveryJournal { State = state, StartedUtc = started });
            File.WriteAllText(Path.Combine(dir, UiText.Dq()), "{}");
            File.WriteAllBytes(Path.Combine(dir, UiText.DY()), raw);
            return dir;
        }
        var open = Make("open", "running", "2024-01-01T00:00:00Z");
        Make("done", UiText.Du(), "2024-02-01T00:00:00Z");
        Directory.CreateDirectory(Path.Combine(root, "other"));

        using var form = new RecorderForm(root);
        Assert.Equal(new[] { "done", "open" }, form.Sessions.Select(s => Path.GetFileName(s.DirectoryPath)));
        var package = form.ExportSelected();
        Assert.StartsWith(Path.Combine(root, "done"), package);
        Assert.Equal(raw, Entry(package, UiText.DY()));
        Assert.NotNull(Entry(package, UiText.Dq()));
        Assert.Null(Entry(package, UiText.DQ()));
        using var sha = SHA256.Create();
        var manifest = System.Text.Encoding.UTF8.GetString(Entry(package, UiText.dN()));
        Assert.Contains(BitConverter.ToString(sha.ComputeHash(raw)).Replace(UiText.Be(), "").ToLowerInvariant() + UiText.@as() + UiText.DY(), manifest);
        Assert.Throws<InvalidOperationException>(() => PackageExporter.Export(RecorderCore.ReadSession(open)));
    }
}
