// Interop declaration for the Windows Script Host shell object (WScript.Shell), which
// UpdateShortcut uses to write .lnk files. The interop assembly normally comes from a COM
// reference that the dotnet SDK can't resolve, so only the members UpdateShortcut calls are
// declared here, late-bound through IDispatch, so the real COM object does the work on Windows.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport, Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        [DispId(0x3EA)]
        object CreateShortcut(string pathLink);
    }

    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(0x3ED)]
        string TargetPath { get; set; }

        [DispId(0x3EE)]
        int WindowStyle { get; set; }

        [DispId(0x3EF)]
        string WorkingDirectory { get; set; }

        [DispId(0x7D1)]
        void Save();
    }
}
