/*
 * Mirrors part of the Task Scheduler 2.0 COM API so managed code can read and set triggers, their
 * repetition patterns and named value collections. Each interface is dual and called through its
 * vtable, so its members must stay in the native declaration order and its GUID must match. The
 * enums' values are passed to and from the native side unchanged.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Security;

namespace IXVEVO.SupportFramework.ServiceManager.Scheduler
{
    #region Task Scheduler 2.0 (taskschd.h)

    /// <summary>
    /// Values pass to native code unchanged, so each must equal its native constant.
    /// </summary>
    internal enum TaskActionType
    {
        Execute = 0,
        ComHandler = 5,
        SendEmail = 6,
        ShowMessage = 7
    }

    /// <summary>
    /// 10 is not declared, so a trigger of that kind yields an unnamed TaskTriggerType value.
    /// </summary>
    internal enum TaskTriggerType
    {
        Event = 0,
        Time = 1,
        Daily = 2,
        Weekly = 3,
        Monthly = 4,
        MonthlyDOW = 5,
        Idle = 6,
        Registration = 7,
        Boot = 8,
        Logon = 9,
        SessionStateChange = 11,
        Custom = 12
    }

    [ComImport, Guid("09941815-EA89-4B5B-89E0-2A773801FAC3"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurityAttribute]
    internal interface ITrigger
    {
        TaskTriggerType Type { get; }
        string Id { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// The pattern is a separate COM object, and assigning one passes it as an interface
        /// pointer.
        /// </summary>
        IRepetitionPattern Repetition { [return: MarshalAs(UnmanagedType.Interface)] get; [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        /// <summary>
        /// Task Scheduler reads these as ISO 8601 text: a duration for the limit and a date-time
        /// for each boundary.
        /// </summary>
        string ExecutionTimeLimit { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string StartBoundary { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string EndBoundary { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        bool Enabled { get; [param: In] set; }
    }

    [ComImport, Guid("7FB9ACF1-26BE-400E-85B5-294B9C75DFD6"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurityAttribute]
    internal interface IRepetitionPattern
    {
        string Interval { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string Duration { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        bool StopAtDurationEnd { get; [param: In] set; }
    }

    [ComImport, Guid("39038068-2B46-4AFD-8662-7BB6F868D221"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurityAttribute]
    internal interface ITaskNamedValuePair
    {
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string Value { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("B4EF826B-63C3-46E4-A504-EF69E4F7EA4D"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurityAttribute]
    internal interface ITaskNamedValueCollection : IEnumerable
    {
        int Count { get; }
        ITaskNamedValuePair this[int index] { [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Redeclared with new so it takes its own slot in this interface's vtable instead of
        /// reusing IEnumerable's.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)] new IEnumerator GetEnumerator();
        /// <summary>
        /// Creates the pair, adds it to the collection and returns the new entry.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)] ITaskNamedValuePair Create([In, MarshalAs(UnmanagedType.BStr)] string Name, [In, MarshalAs(UnmanagedType.BStr)] string Value);
        void Remove([In] int index);
        void Clear();
    }

    #endregion
}
