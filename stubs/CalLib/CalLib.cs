// Stand-in for CalLib, the COM interop assembly of the CAL server's type library.
// Declarations only: the CAL server (a COM server) is the host and does not run here.
// CALConnectionInterop compiles against these; on Linux it cannot start (no COM class
// is registered), and the CAL server stand-in in stubs/CalServer takes its place.
using System;
using System.Runtime.InteropServices;

namespace CalLib
{
    public interface IORServerConnection2
    {
        int IsConnected();
        void Connect(int flags);
        void SilentConnect(string username, string password);
        void Disconnect();
        void InitializeEx(int processId);
        void UnInitializeEx(int processId);
        object GetVersionInfo();
    }

    public interface ORServerConnection2 : IORServerConnection2
    {
    }

    public interface IORServerDataObject
    {
        void SendEx(string[] queries, long[] queryHandles, uint[] transactionIds, ref object status);
        void Advise(object sink);
        void Unadvise();
    }

    public interface CORServerDataObject : IORServerDataObject
    {
    }

    [ComImport]
    [Guid("7CEEA882-D59E-11D3-8394-00C04F7BDF10")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IORServerDataObjectEvents
    {
        void OnDataChanged(object varMsg);
    }

    public enum tagORServerVersionInfo
    {
        ORSERVER_CLIENT_VERSION = 0x01,
        ORSERVER_SERVER_VERSION = 0x0100,
        ORSERVER_MAJOR_VERSION = 0x00090000,
        ORSERVER_MIN_VERSION_RELEASE = 9,
        ORSERVER_MIN_VERSION_MAJOR = 5,
        ORSERVER_MIN_VERSION_MINOR = 0,
        ORSERVER_MIN_VERSION_BUILD = 1
    }
}
