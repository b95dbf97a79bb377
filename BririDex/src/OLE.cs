/*
 * Declares COM interop types that let managed code call the WebBrowser ActiveX control directly.
 * MainWindow casts WebBrowser.ActiveXInstance to IWebBrowser2 and calls ExecWB to set the optical
 * zoom. OLECMD and IOleCommandTarget describe the command-target interface and its status array.
 * Because these are ComImport declarations that the runtime calls by slot position, their member
 * order and signatures must match the native interfaces.
 */
using mshtml;
using System;
using System.Runtime.InteropServices;


namespace BririDex {

    /// <summary>
    /// Uses the default sequential layout of two 32-bit fields, so an array of it can be passed to
    /// QueryStatus as the native structure array.
    /// </summary>
    public struct OLECMD {
        public uint cmdID;
        public uint cmdf;
    }

    /// <summary>
    /// Based on IUnknown, so only vtable order matters: QueryStatus must stay before Exec, and
    /// neither may be removed.
    /// </summary>
    [ComImport, Guid("b722bccb-4e68-101b-a2bc-00aa00404770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleCommandTarget {
        /// <summary>
        /// SizeParamIndex = 1 tells the marshaler that cCmds holds the length of prgCmds.
        /// </summary>
        void QueryStatus(ref Guid pguidCmdGroup, uint cCmds, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] OLECMD[] prgCmds, ref OLECMDTEXT CmdText);
        /// <summary>
        /// pvaIn and pvaOut are marshalled by reference as VARIANTs.
        /// </summary>
        void Exec(ref Guid pguidCmdGroup, uint nCmdId, uint nCmdExecOpt, ref object pvaIn, ref object pvaOut);
    }

    /// <summary>
    /// With no InterfaceType attribute the interface is dual and calls bind through the vtable, so
    /// members must keep their native order. Each property accessor takes its own slot, getter
    /// before setter.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FOleAutomation), Guid("D30C1661-CDAF-11d0-8A3E-00C04FC9E26E")]
    public interface IWebBrowser2 {
        [DispId(100)]
        void GoBack();

        [DispId(101)]
        void GoForward();

        [DispId(102)]
        void GoHome();

        [DispId(103)]
        void GoSearch();

        /// <summary>
        /// Optional arguments are declared as ref object, so callers pass a boxed value or null for
        /// each one.
        /// </summary>
        [DispId(104)]
        void Navigate([In] string Url, [In] ref object flags, [In] ref object targetFrameName, [In] ref object postData, [In] ref object headers);

        [DispId(-550)]
        void Refresh();

        [DispId(105)]
        void Refresh2([In] ref object level);

        [DispId(106)]
        void Stop();

        /// <summary>
        /// Object-returning properties are marshalled as IDispatch pointers.
        /// </summary>
        [DispId(200)]
        object Application { [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(201)]
        object Parent { [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(202)]
        object Container { [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(203)]
        object Document { [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(204)]
        bool TopLevelContainer { get; }

        [DispId(205)]
        string Type { get; }

        [DispId(206)]
        int Left { get; set; }

        [DispId(207)]
        int Top { get; set; }

        [DispId(208)]
        int Width { get; set; }

        [DispId(209)]
        int Height { get; set; }

        [DispId(210)]
        string LocationName { get; }

        [DispId(211)]
        string LocationURL { get; }

        [DispId(212)]
        bool Busy { get; }

        [DispId(300)]
        void Quit();

        [DispId(301)]
        void ClientToWindow(out int pcx, out int pcy);

        [DispId(302)]
        void PutProperty([In] string property, [In] object vtValue);

        [DispId(303)]
        object GetProperty([In] string property);

        [DispId(0)]
        string Name { get; }

        [DispId(-515)]
        int HWND { get; }

        [DispId(400)]
        string FullName { get; }

        [DispId(401)]
        string Path { get; }

        [DispId(402)]
        bool Visible { get; set; }

        [DispId(403)]
        bool StatusBar { get; set; }

        [DispId(404)]
        string StatusText { get; set; }

        [DispId(405)]
        int ToolBar { get; set; }

        [DispId(406)]
        bool MenuBar { get; set; }

        [DispId(407)]
        bool FullScreen { get; set; }

        [DispId(500)]
        void Navigate2([In] ref object URL, [In] ref object flags, [In] ref object targetFrameName, [In] ref object postData, [In] ref object headers);

        [DispId(501)]
        OLECMDF QueryStatusWB([In] OLECMDID cmdID);

        /// <summary>
        /// pvaOut is an IntPtr rather than a ref object so callers can pass IntPtr.Zero when they
        /// need no output, as MainWindow does for optical zoom.
        /// </summary>
        [DispId(502)]
        void ExecWB([In] OLECMDID cmdID, [In] OLECMDEXECOPT cmdexecopt, ref object pvaIn, IntPtr pvaOut);

        [DispId(503)]
        void ShowBrowserBar([In] ref object pvaClsid, [In] ref object pvarShow, [In] ref object pvarSize);

        /// <summary>
        /// Typed with the Windows Forms enum, so the native integer state comes back as that enum.
        /// </summary>
        [DispId(-525)]
        System.Windows.Forms.WebBrowserReadyState ReadyState { get; }

        [DispId(550)]
        bool Offline { get; set; }

        [DispId(551)]
        bool Silent { get; set; }

        [DispId(552)]
        bool RegisterAsBrowser { get; set; }

        [DispId(553)]
        bool RegisterAsDropTarget { get; set; }

        [DispId(554)]
        bool TheaterMode { get; set; }

        [DispId(555)]
        bool AddressBar { get; set; }

        [DispId(556)]
        bool Resizable { get; set; }
    }

}
