using System;
using System.Runtime.InteropServices;

// The parts of the MSHTML and OLE command interop that MainWindow's zoom and OLE.cs use (the
// Windows SDK's mshtml.idl and docobj.idl). The HTML interfaces are reached through IDispatch, so
// only the members used are declared, each with its dispatch id.
namespace mshtml
{
    [ComImport, Guid("332C4427-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLWindow2
    {
        [DispId(1156)]
        object screen { get; }
    }

    [ComImport, Guid("3050F84A-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLScreen2
    {
        [DispId(1011)]
        int deviceXDPI { get; }
    }
}

namespace BririDex
{
    public enum OLECMDID
    {
        OLECMDID_OPTICAL_ZOOM = 63
    }

    public enum OLECMDEXECOPT
    {
        OLECMDEXECOPT_DODEFAULT = 0,
        OLECMDEXECOPT_PROMPTUSER = 1,
        OLECMDEXECOPT_DONTPROMPTUSER = 2,
        OLECMDEXECOPT_SHOWHELP = 3
    }

    [Flags]
    public enum OLECMDF
    {
        OLECMDF_SUPPORTED = 0x1,
        OLECMDF_ENABLED = 0x2,
        OLECMDF_LATCHED = 0x4,
        OLECMDF_NINCHED = 0x8,
        OLECMDF_INVISIBLE = 0x10,
        OLECMDF_DEFHIDEONCTXTMENU = 0x20
    }

    /// <summary>
    /// The native OLECMDTEXT: flags, the characters written, the buffer size, then the text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OLECMDTEXT
    {
        public uint cmdtextf;
        public uint cwActual;
        public uint cwBuf;
        public char rgwz;
    }
}
