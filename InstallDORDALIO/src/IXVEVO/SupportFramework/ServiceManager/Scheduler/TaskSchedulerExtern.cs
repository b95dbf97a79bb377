/*
 * Declares managed views of Windows Task Scheduler COM interfaces, so the scheduler code can read
 * and edit task actions and boot triggers through runtime-callable wrappers. Each interface is
 * imported by its GUID as a dual interface. Its members are listed in native vtable order, so
 * reordering or inserting a member would call the wrong native slot. Derived interfaces redeclare
 * every inherited member with new, in base order, before their own members, because COM interop
 * does not lay out base interface members for them. Strings travel as BSTRs and object-valued
 * properties as interface pointers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace IXVEVO.SupportFramework.ServiceManager.Scheduler
{
    #region Task Scheduler

    /// <summary>
    /// Base action view. Type is read-only, so an action's kind is fixed when
    /// IActionCollection.Create makes it, and only Id can be changed through this interface.
    /// </summary>
    [ComImport, Guid("BAE54997-48B1-4CBE-9965-D6BE263EBEA4"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurityAttribute]
    internal interface IAction
    {
        string Id { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        TaskActionType Type { get; }
    }

    [ComImport, Guid("2A9C35DA-D357-41F4-BBC1-207AC1B1F3CB"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurityAttribute]
    internal interface IBootTrigger : ITrigger
    {
        /// <summary>
        /// Repeats ITrigger's members in the base order so that Delay, the only member added here,
        /// lands in the slot after them.
        /// </summary>
        new TaskTriggerType Type { get; }
        new string Id { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        new IRepetitionPattern Repetition { [return: MarshalAs(UnmanagedType.Interface)] get; [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        new string ExecutionTimeLimit { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        new string StartBoundary { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        new string EndBoundary { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Declared as a plain bool, which COM interop marshals as VARIANT_BOOL for interface
        /// members.
        /// </summary>
        new bool Enabled { get; [param: In] set; }
        string Delay { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("02820E19-7B98-4ED2-B2E8-FDCCCEFF619B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurityAttribute]
    internal interface IActionCollection : IEnumerable
    {
        int Count { get; }
        /// <summary>
        /// Read-only indexer that returns an action as an interface pointer; the collection itself
        /// changes only through Create, Remove and Clear.
        /// </summary>
        IAction this[int index] { [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Redeclared with new so the enumerator occupies this interface's own vtable slot rather
        /// than relying on IEnumerable's.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)] new IEnumerator GetEnumerator();
        string XmlText { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Creates the action inside the collection and returns it, so the caller configures the
        /// returned object instead of building one and adding it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)] IAction Create([In] TaskActionType Type);
        /// <summary>
        /// The index is marshaled as a VARIANT, so the caller passes a boxed value rather than a
        /// typed int.
        /// </summary>
        void Remove([In, MarshalAs(UnmanagedType.Struct)] object index);
        void Clear();
        string Context { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// COM handler action. ClassId and Data are plain BSTR strings, so the class identifier is
    /// passed as text, not as a Guid.
    /// </summary>
    [ComImport, Guid("6D2FD252-75C5-4F66-90BA-2A7D8CC3039F"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurityAttribute]
    internal interface IComHandlerAction : IAction
    {
        new string Id { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        new TaskActionType Type { get; }
        string ClassId { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string Data { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
    /// <summary>
    /// E-mail action. Address, subject and body fields are single BSTR strings, header fields go
    /// through a named-value collection interface, and attachments are a SAFEARRAY of VARIANTs seen
    /// as object[].
    /// </summary>
    [ComImport, Guid("10F62C64-7E16-4314-A0C2-0C3683F99D40"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurityAttribute]
    internal interface IEmailAction : IAction
    {
        new string Id { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        new TaskActionType Type { get; }
        string Server { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string Subject { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string To { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string Cc { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string Bcc { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string ReplyTo { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string From { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        ITaskNamedValueCollection HeaderFields { [return: MarshalAs(UnmanagedType.Interface)] get; [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        string Body { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        // We have to use TASK_STRINGS_MAX_COUNT, which is const 128 defined in taskschd.h.
        // no way to pass const int via DPInvoke, see,  http://support.microsoft.com/kb/319258
        object[] Attachments { [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] get; [param: In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] set; }
    }

    #endregion
}
