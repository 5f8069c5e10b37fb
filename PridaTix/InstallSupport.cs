/*
 * Reserves the fixed loopback prefix in HTTP.sys for the current user's SID through an elevated
 * netsh call, reads the reservation back through the HTTP Server API, and deletes it only when its
 * DACL is exactly the one entry this code adds. Run picks its path from the reservation state and
 * returns a numeric result, and a listener probe checks whether the prefix can actually be bound.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PridaTix;

/// <summary>Windows URLACL sorumluluğu: kendi URL/SID/DACL kaydını sahiplen, yönetici reddini ayır, geri al.</summary>
internal static class InstallSupport {
    private const string Prefix = "http://127.0.0.1:17321/";
    [DllImport("httpapi.dll")] private static extern uint HttpInitialize(HttpVersion version, uint flags, nint reserved);
    [DllImport("httpapi.dll")] private static extern uint HttpTerminate(uint flags, nint reserved);
    [DllImport("httpapi.dll")]
    private static extern uint HttpQueryServiceConfiguration(nint handle, int configId, ref UrlQuery input, uint inputLength, nint output, uint outputLength, out uint needed, nint overlapped);
    internal static int Run(bool remove) {
        try {
            var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException();
            var sddl = Query();
            // Removal leaves an absent reservation or another owner's reservation alone and
            // returns 0; after a delete the prefix must read back as absent, otherwise the result
            // is 22.
            if (remove) return sddl == null || !Owned(sddl, sid) ? 0 : Netsh($"delete urlacl url={Prefix}") == 0 && Query() == null ? 0 : 22;
            // An existing reservation is kept whatever its owner; if the probe then fails, its
            // HttpListenerException is a Win32Exception and lands in the outer catch as 21.
            if (sddl != null) { Probe(); return 0; }
            // Error code 5 is ignored so adding goes ahead, any other probe failure ends as 21,
            // and a successful probe still adds the reservation.
            try { Probe(); } catch (HttpListenerException ex) when (ex.ErrorCode == 5) { }
            // A declined elevation prompt makes Process.Start throw Win32Exception, which also
            // gives 21.
            if (Netsh($"add urlacl url={Prefix} sddl=D:(A;;GX;;;{sid})") != 0) return 21;
            sddl = Query();
            if (sddl == null || !Owned(sddl, sid)) return 21;
            // A prefix still not bindable after adding rolls the new reservation back and gives
            // 20.
            try { Probe(); } catch { Netsh($"delete urlacl url={Prefix}"); return 20; }
            return 10;
        } catch (System.ComponentModel.Win32Exception) { return 21; } catch { return 20; }
    }
    internal static bool Owned(string sddl, string sid) {
        try {
            var dacl = new RawSecurityDescriptor(sddl).DiscretionaryAcl;
            // Any extra entry, flag, callback or other SID means the reservation is not treated as
            // owned.
            return dacl != null && dacl.Count == 1 && dacl[0] is CommonAce ace && ace.AceQualifier == AceQualifier.AccessAllowed && ace.AceFlags == AceFlags.None && ace.AccessMask == 0x20000000 && !ace.IsCallback && ace.SecurityIdentifier.Value == sid;
        } catch { return false; }
    }
    private static void Probe() { using var listener = new HttpListener(); listener.Prefixes.Add(Prefix); listener.Start(); listener.Stop(); }
    private static int Netsh(string operation) {
        // The runas verb needs shell execution, and the exit code is read only after waiting for
        // netsh to finish.
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"), "http " + operation) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException();
        process.WaitForExit();
        return process.ExitCode;
    }
    private static string? Query() {
        // Initialization comes before the try, so HttpTerminate runs only when it succeeded.
        if (HttpInitialize(new() { Major = 2, Minor = 0 }, 2, 0) != 0) throw new InvalidOperationException();
        nint buffer = 0;
        try {
            var input = new UrlQuery { Type = 0, Key = new() { Url = Prefix }, Token = 0 };
            // The first call passes no buffer just to learn the needed size.
            uint result = HttpQueryServiceConfiguration(0, 2, ref input, (uint)Marshal.SizeOf<UrlQuery>(), 0, 0, out uint needed, 0);
            // These two result codes mean the prefix has no reservation.
            if (result == 2 || result == 259) return null;
            // Anything other than the size answer, or a size outside 16 to 65536 bytes, throws.
            if (result != 122 || needed < 16 || needed > 65536) throw new InvalidOperationException();
            buffer = Marshal.AllocHGlobal((int)needed);
            if (HttpQueryServiceConfiguration(0, 2, ref input, (uint)Marshal.SizeOf<UrlQuery>(), buffer, needed, out _, 0) != 0) throw new InvalidOperationException();
            // The string pointers point inside the buffer, so the SDDL is read before the finally
            // frees it.
            var parsed = Marshal.PtrToStructure<UrlSet>(buffer);
            return Marshal.PtrToStringUni(parsed.Sddl) ?? throw new InvalidOperationException();
        } finally { if (buffer != 0) Marshal.FreeHGlobal(buffer); HttpTerminate(2, 0); }
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct HttpVersion { public ushort Major; public ushort Minor; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UrlKey { [MarshalAs(UnmanagedType.LPWStr)] public string Url; }
    [StructLayout(LayoutKind.Sequential)]
    private struct UrlQuery { public int Type; public UrlKey Key; public uint Token; }
    [StructLayout(LayoutKind.Sequential)]
    private struct UrlSet { public nint Url; public nint Sddl; }
}
