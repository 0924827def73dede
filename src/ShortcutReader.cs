/*
 * Reads a shell link (.lnk) in managed code, following the Shell Link binary format: the 76-byte
 * header, an optional target ID list (skipped), the LinkInfo with the local base path and common
 * path suffix (ANSI, or the Unicode variants when present) and the StringData strings. Target is
 * "" when the link holds no local file-system path. A malformed file throws InvalidDataException.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AppSphere;

public sealed record ShortcutInfo(string Target, string Arguments, string WorkingDirectory, string IconPath);

public static class ShortcutReader
{
    private static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");
    // The system ANSI code page on Windows; UTF-8 where it is unknown.
    private static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(0) ?? Encoding.Default;

    public static ShortcutInfo Read(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        // Offsets and sizes that point outside the file surface as ArgumentExceptions.
        try { return Parse(data); }
        catch (ArgumentException ex) { throw new InvalidDataException("快捷方式文件格式无效。", ex); }
    }

    private static ShortcutInfo Parse(byte[] data)
    {
        if (data.Length < 76 || BitConverter.ToInt32(data, 0) != 0x4C || new Guid(data.AsSpan(4, 16)) != LinkClsid)
            throw new InvalidDataException("快捷方式文件格式无效。");
        int flags = BitConverter.ToInt32(data, 20);
        int offset = 76;
        if ((flags & 0x1) != 0) offset += 2 + BitConverter.ToUInt16(data, offset); // HasLinkTargetIDList
        string target = "";
        if ((flags & 0x2) != 0) // HasLinkInfo
        {
            int headerSize = BitConverter.ToInt32(data, offset + 4);
            if ((BitConverter.ToInt32(data, offset + 8) & 0x1) != 0) // VolumeIDAndLocalBasePath
            {
                bool wide = headerSize >= 0x24;
                target = CString(data, offset + BitConverter.ToInt32(data, offset + (wide ? 28 : 16)), wide)
                    + CString(data, offset + BitConverter.ToInt32(data, offset + (wide ? 32 : 24)), wide);
            }
            offset += BitConverter.ToInt32(data, offset);
        }
        // StringData in order: name, relative path, working dir, arguments, icon location.
        bool unicode = (flags & 0x80) != 0;
        var strings = new string[5];
        for (int i = 0; i < strings.Length; i++)
        {
            strings[i] = "";
            if ((flags & (0x4 << i)) == 0) continue;
            int length = BitConverter.ToUInt16(data, offset) * (unicode ? 2 : 1);
            strings[i] = (unicode ? Encoding.Unicode : Ansi).GetString(data, offset + 2, length);
            offset += 2 + length;
        }
        return new ShortcutInfo(target, strings[3], strings[2], strings[4]);
    }

    private static string CString(byte[] data, int at, bool wide)
    {
        var span = data.AsSpan(at);
        // A missing terminator gives -1 (or -2), which the slice rejects.
        int end = wide ? MemoryMarshal.Cast<byte, char>(span).IndexOf('\0') * 2 : span.IndexOf((byte)0);
        return (wide ? Encoding.Unicode : Ansi).GetString(span[..end]);
    }
}
