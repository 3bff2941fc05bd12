/*
 * Advertises a "_pasketch._tcp" service over Bonjour on macOS by calling the system DNS-SD
 * functions directly. The constructor builds a TXT record, registers the service, and then
 * attaches the registration to the main dispatch queue. Dispose releases the handle held in
 * service.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace PASketchRhino;

/// <summary>/usr/lib/libSystem.B.dylib의 mDNSResponder C API로 같은 네트워크의 기기가 검색할 Rhino 서비스를 등록합니다.</summary>
public sealed class BonjourPublisher : IDisposable
{
    /// <summary>
    /// Registration handle, zero when nothing is registered, including on systems other than macOS.
    /// </summary>
    private IntPtr service;
    /// <summary>
    /// Held in a field so the delegate passed to native code stays reachable for the object's
    /// lifetime.
    /// </summary>
    private readonly Reply callback;

    public BonjourPublisher(string hostID, string name, int port = 1996)
    {
        callback = (_, _, _, _, _, _, _) => { };
        if (!OperatingSystem.IsMacOS())
            return;
        // In the TXT record format, each entry is one length byte followed by its UTF-8 bytes, so
        // "version=1" becomes 9 and then nine bytes.
        var text = new List<byte>();
        foreach (var pair in new[] { "version=1", $"hostID={hostID}" })
        {
            var bytes = Encoding.UTF8.GetBytes(pair);
            text.Add((byte)bytes.Length);
            text.AddRange(bytes);
        }
        // The API expects the port in network byte order, so 1996 (0x07CC) is stored as 0xCC07 on
        // a little-endian host.
        var networkPort = (ushort)IPAddress.HostToNetworkOrder((short)port);
        if (DNSServiceRegister(out service, 0, 0, name, "_pasketch._tcp", null, null, networkPort, (ushort)text.Count,
            [.. text], callback, IntPtr.Zero) != 0)
            throw new InvalidOperationException("주변 Rhino 검색을 시작하지 못했습니다. QR 연결은 사용할 수 있습니다.");
        if (DNSServiceSetDispatchQueue(service, MainQueue) != 0)
        {
            // Releases the registration made above before throwing.
            Dispose();
            throw new InvalidOperationException("주변 Rhino 검색을 시작하지 못했습니다.");
        }
    }

    public void Dispose()
    {
        // Clearing the field first makes any later call do nothing.
        var deadService = service;
        service = 0;
        if (deadService != 0)
            DNSServiceRefDeallocate(deadService);
    }

    /// <summary>
    /// The exported symbol's address is itself the main queue.
    /// </summary>
    private static IntPtr MainQueue =>
        NativeLibrary.GetExport(NativeLibrary.Load("/usr/lib/libSystem.B.dylib"), "_dispatch_main_q");

    [DllImport("/usr/lib/libSystem.B.dylib", CallingConvention = CallingConvention.Cdecl, EntryPoint = "DNSServiceRegister",
        CharSet = CharSet.Ansi)]
    private static extern int DNSServiceRegister(out IntPtr sd, uint flags, uint iface,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string type,
        string? domain, string? host, ushort port, ushort len, byte[] txt, Reply reply, IntPtr context);

    [DllImport("/usr/lib/libSystem.B.dylib", CallingConvention = CallingConvention.Cdecl, EntryPoint = "DNSServiceSetDispatchQueue")]
    private static extern int DNSServiceSetDispatchQueue(IntPtr sd, IntPtr queue);

    [DllImport("/usr/lib/libSystem.B.dylib", CallingConvention = CallingConvention.Cdecl, EntryPoint = "DNSServiceRefDeallocate")]
    private static extern void DNSServiceRefDeallocate(IntPtr sd);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Reply(IntPtr sd, uint flags, int error, IntPtr name, IntPtr type, IntPtr domain, IntPtr context);
}
