/*
 * Tests of LauncherItemService and ShortcutReader: items made from a .lnk (built here byte by
 * byte) and a .url, duplicates refused by AddFile and AddFolder, malformed links rejected. Each
 * test works in its own temporary directory.
 */
using System.IO;
using System.Text;

namespace AppSphere.Tests;

public sealed class LauncherItemServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory, which Dispose
    /// removes along with everything in it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "AppSphereItems-" + Guid.NewGuid().ToString("N"));

    public LauncherItemServiceTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void CreateFromFile_ReadsLinksAndUrlsAndCopiesThem()
    {
        // A repository that was never loaded, as the drop import uses: its folders do not exist yet.
        var repository = new AppRepository(Path.Combine(_dir, "Data"));
        var service = new LauncherItemService(repository);
        string app = Write("app.exe", [1, 2, 3]);
        string link = Write("Editor.lnk", Link(app, "--new", _dir));

        var shortcut = service.CreateFromFile(link)!;
        // The name comes from the link's file name without its extension, and SourcePath is the
        // dropped link itself.
        Assert.Equal((LauncherItemKind.Shortcut, app, "--new", _dir, "Editor", link),
            (shortcut.Kind, shortcut.Target, shortcut.Arguments, shortcut.WorkingDirectory, shortcut.Name, shortcut.SourcePath));
        // The link is copied byte for byte into the storage shortcut directory, named after the
        // item's Id with the original extension.
        Assert.Equal(Path.Combine(repository.StorageShortcutDirectory, shortcut.Id + ".lnk"), shortcut.ShortcutPath);
        Assert.Equal(File.ReadAllBytes(link), File.ReadAllBytes(shortcut.ShortcutPath));

        // A name passed in replaces the name taken from the file.
        var url = service.CreateFromFile(Write("Site.url", Encoding.ASCII.GetBytes("[InternetShortcut]\r\nURL=https://example.com/a\r\n")), name: "主页")!;
        Assert.Equal((LauncherItemKind.Url, "https://example.com/a", "主页"), (url.Kind, url.Target, url.Name));
        Assert.Equal(Path.Combine(repository.StorageShortcutDirectory, url.Id + ".url"), url.ShortcutPath);
        Assert.True(File.Exists(url.ShortcutPath));

        // A link that has only an empty ID list and no LinkInfo becomes a ShellLocation item.
        Assert.Equal(LauncherItemKind.ShellLocation, service.CreateFromFile(Write("Computer.lnk", Link(null, "", "")))!.Kind);
        // A file that does not exist yields null instead of an exception.
        Assert.Null(service.CreateFromFile(Path.Combine(_dir, "missing.exe")));
    }

    [Fact]
    public void AddFileAndAddFolder_RefuseDuplicates()
    {
        var repository = new AppRepository(Path.Combine(_dir, "Data"));
        repository.LoadOrCreate();
        var service = new LauncherItemService(repository);
        string app = Write("app.exe", [1]);
        string folder = Directory.CreateDirectory(Path.Combine(_dir, "Tools")).FullName;

        Assert.True(service.AddFile(app, 0));
        Assert.False(service.AddFile(app, 0));
        Assert.True(service.AddFolder(folder));
        // A trailing separator still names the same folder, so the second add is refused.
        Assert.False(service.AddFolder(folder + Path.DirectorySeparatorChar));

        Assert.Equal(2, repository.Data.Items.Count);
        // A folder item keeps the full path as its Target and the last path segment as its Name.
        Assert.Equal((LauncherItemKind.Folder, folder, "Tools"), (repository.Data.Items[^1].Kind, repository.Data.Items[^1].Target, repository.Data.Items[^1].Name));
    }

    [Fact]
    public void MalformedLinks_AreRejected()
    {
        byte[] valid = Link(Path.Combine(_dir, "app.exe"), "", "");
        // Replaces the first byte, the header size 0x4C, with 0x4D.
        string badHeader = Write("bad.lnk", [0x4D, .. valid.Skip(1)]);
        // Keeps the 76-byte header and only part of the LinkInfo that follows it.
        string truncated = Write("cut.lnk", valid[..90]);

        Assert.Throws<InvalidDataException>(() => ShortcutReader.Read(badHeader));
        Assert.Throws<InvalidDataException>(() => ShortcutReader.Read(truncated));
        // CreateFromFile turns the read failure into null.
        Assert.Null(new LauncherItemService(new AppRepository(_dir)).CreateFromFile(truncated));
    }

    private string Write(string name, byte[] bytes)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // A shell link with a LinkInfo local base path, or with only an empty ID list when target is
    // null, followed by Unicode working directory and arguments.
    private static byte[] Link(string? target, string arguments, string workingDirectory)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // In the shell link format, 0x4C is the header size (76), followed by the link CLSID.
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        // The flags are 0x10 working directory, 0x20 arguments, 0x80 Unicode strings, and either
        // 0x1 ID list or 0x2 LinkInfo.
        w.Write(0x10 | 0x20 | 0x80 | (target is null ? 0x1 : 0x2));
        // Pads the 76-byte header after the 24 bytes of size, CLSID and flags.
        w.Write(new byte[76 - 24]);
        // An ID list whose size (2) covers only its zero terminator.
        if (target is null) { w.Write((ushort)2); w.Write((ushort)0); }
        else
        {
            byte[] path = Encoding.ASCII.GetBytes(target + "\0");
            // The LinkInfo header is 0x1C bytes and the VolumeID after it is 0x11, so the base
            // path starts at 0x2D. For "C:\a.exe" (9 bytes with its NUL), basePath is 45, the
            // suffix is at 54, and the LinkInfo size is 55.
            int basePath = 0x1C + 0x11, suffix = basePath + path.Length;
            // In order: LinkInfo size, header size, flag 1 (volume and local base path), VolumeID
            // offset, base path offset, no network link, and suffix offset.
            foreach (int value in new[] { suffix + 1, 0x1C, 1, 0x1C, basePath, 0, suffix }) w.Write(value);
            foreach (int value in new[] { 0x11, 3, 0, 0x10 }) w.Write(value); // VolumeID with an empty label
            w.Write((byte)0);
            w.Write(path);
            // An empty common path suffix, the one byte counted in suffix + 1.
            w.Write((byte)0);
        }
        // In the format's order the working directory comes before the arguments, each as a
        // character count followed by UTF-16 text.
        foreach (string text in new[] { workingDirectory, arguments })
        {
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
        // A zero-sized terminal block ends the extra data.
        w.Write(0);
        return stream.ToArray();
    }
}
