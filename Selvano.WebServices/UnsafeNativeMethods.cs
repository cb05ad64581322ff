/*
 * Declares the managed side of the boundary with the native core library SELVANO.WAS.Core.dll.
 * UnsafeNativeMethods maps each native export to a static extern method. Nearly every method takes
 * a DTResult pointer first and returns an int, and several write handles or ids back through
 * pointer parameters. IWebServiceCallbacks runs the other way: an object implementing it is passed
 * to iInitialize, so the native side holds an interface it can call into. DTSettings is the struct
 * handed through OnInitializeSettings. Strings cross as UTF-16 pointers, so every managed
 * signature must match its native counterpart exactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;  
using System.Security;
using System.Security.Permissions;

namespace Selvano.WebServices
{
    #region Datatypes
    /// <summary>
    /// Sequential layout keeps the fields in declaration order with no reordering, so native code
    /// can read them at fixed offsets. Each field is pointer-sized, which makes the struct 8 bytes
    /// in a 32-bit process and 16 bytes in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DTSettings
    {
        /// <summary>
        /// A raw IntPtr rather than a string, so no marshaling happens for the field. Whoever reads
        /// it must know how the native side encoded and owns the memory it points to.
        /// </summary>
        public IntPtr xcProgramDataFilePath;
        public IntPtr xcWebServiceDataFilePath;
    }
    #endregion

    #region Callbacks
    /// <summary>
    /// The GUID is the interface identity the native side queries for. Because it is an
    /// IUnknown-based interface, the vtable slots follow the declaration order below after the
    /// three IUnknown methods. Reordering, inserting or removing a method shifts every later slot
    /// and makes native calls land on the wrong method.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("2F89BD7B-DA45-405C-94BD-D64F0B4C4B98")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    internal interface IWebServiceCallbacks
    {
        /// <summary>
        /// Each pointer is paired with the count before it: vxiCreatedTypeIds and vxiCreatedIds
        /// both hold viCreatedCount entries, vxiChangedIds holds viChangedCount and vxiDeletedIds
        /// holds viDeletedCount. No other length travels with them, so a reader must stay within
        /// these counts. For example, a count of 3 allows indexes 0 to 2.
        /// </summary>
        unsafe int OnObjectsChanged(
            int viUserId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOrigin,
            int viProductId,
            int viModelId,
            int viSubModelId,
            int viCreatedCount,
            int* vxiCreatedTypeIds,
            int* vxiCreatedIds,
            int viChangedCount,
            int* vxiChangedIds,
            int viDeletedCount,
            int* vxiDeletedIds);

        /// <summary>
        /// The value arguments arrive as UTF-16 strings marshaled from native pointers. The object
        /// and the attribute are each identified by separate integer ids rather than by a single
        /// key.
        /// </summary>
        int OnValueChange(
            int viObjectProductId,
            int viObjectModelId,
            int viObjectId,
            int viAttributeModelId,
            int viAttributeId,
            int viUserId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOriginalValue,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcNewValue,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcValueChangeEventName);

        /// <summary>
        /// Both arguments are UTF-16 strings; the int result is returned to the native caller.
        /// </summary>
        int GenerateWordReport(
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcUserName,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcReportId);

        /// <summary>
        /// viTicketId uses the same integer id that OnLoadWorkflowTicket and OnUnloadWorkflowTicket
        /// receive.
        /// </summary>
        int TriggerWorkflow(
            int viUserId,
            int viTicketId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcParameter);

        /// <summary>
        /// Receives a pointer to a DTSettings laid out as declared above. Dereferencing it requires
        /// an unsafe context, and its fields are raw IntPtr values rather than managed strings.
        /// </summary>
        unsafe int OnInitializeSettings(
            DTSettings* vxdtSettings);

        /// <summary>
        /// Paired with OnUnloadWorkflowTicket, which receives only the same viTicketId.
        /// </summary>
        int OnLoadWorkflowTicket(
            int viTicketId,
            int viWorkflowId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcTargetID,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcStatus,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcTargetSettings);

        /// <summary>
        /// Identifies the ticket by viTicketId alone, the id given earlier to OnLoadWorkflowTicket.
        /// </summary>
        int OnUnloadWorkflowTicket(
            int viTicketId);

        /// <summary>
        /// vxcTicketIds and vxcBoundToTypes arrive as single strings, so any list they carry is
        /// packed into text rather than passed as an array with a count.
        /// </summary>
        int OnLoadWorkflow(
            int viWorkflowId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSymbol,
            int viFlags,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcDefinition,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcTicketIds,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcBoundToTypes,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcStatus,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcTargetSettings);

        /// <summary>
        /// Identifies the workflow by viWorkflowId alone, matching the id given to OnLoadWorkflow.
        /// </summary>
        int OnUnloadWorkflow(
            int viWorkflowId);

        /// <summary>
        /// Returns the instance through an out IntPtr. The IntPtr it hands out is the same type
        /// FreeGaugeInstance takes.
        /// </summary>
        int GetGaugeInstance(out IntPtr rxGaugeInstance);

        /// <summary>
        /// Has a void signature, so there is no status for the caller to check.
        /// </summary>
        void FreeGaugeInstance(IntPtr vxGaugeInstance);
    }
    #endregion

    /// <summary>
    /// The class is public, but every member is internal, so only this assembly can call the native
    /// entries. Each DllImport names the export through EntryPoint, so a managed name may differ
    /// from the export without breaking the binding. SuppressUnmanagedCodeSecurity skips the
    /// runtime security stack walk on every call. The library is loaded on the first call to any of
    /// these methods; a missing DLL or export surfaces then as DllNotFoundException or
    /// EntryPointNotFoundException.
    /// </summary>
    public static class UnsafeNativeMethods
    {
        #region System Control

        //
        // Operations that affect the state of the core dll.
        //

        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iInitialize")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iInitialize(
            DTResult* vxdtResult,
            IWebServiceCallbacks voWebServiceCallbacks);

        /// <summary>
        /// Takes only the result pointer, unlike iInitialize, which also takes the callback object.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iInitializeSharedServices")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iInitializeSharedServices(
            DTResult* vxdtResult);

        /// <summary>
        /// Takes only the result pointer and belongs with the other entries that change the state
        /// of the core library.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iFinalize")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iFinalize(
            DTResult* vxdtResult);

        /// <summary>
        /// The managed name carries an _Unsafe suffix, but EntryPoint binds it to the export
        /// iFreeResult. Any rename must keep EntryPoint unchanged.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iFreeResult")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iFreeResult_Unsafe(
            DTResult* vxdtResult);

        #endregion

        #region Query Operations

        /// <summary>
        /// The native side writes the new handle through vxiResultHandle, so the caller passes the
        /// address of a local IntPtr. The other query entries take an IntPtr query handle as their
        /// second argument.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iQueryPrepare")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iQueryPrepare(
            DTResult* vxdtResult,
            IntPtr* vxiResultHandle,
            [MarshalAs(UnmanagedType.LPWStr)]
            string sessionId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOptions);

        /// <summary>
        /// Takes the query handle by value, not by pointer, so nothing is written back to the
        /// caller's IntPtr.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iQueryFinalize")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iQueryFinalize(
            DTResult* vxdtResult,
            IntPtr viQueryHandle);

        /// <summary>
        /// objectData is a raw byte pointer with no accompanying length. The buffer's extent must
        /// therefore be known to the native side from the data itself, and the buffer must stay
        /// fixed in memory for the duration of the call.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iQueryInitializeSet")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iQueryInitializeSet(
            DTResult* vxdtResult,
            IntPtr viQueryHandle,
            IntPtr* vxiResultHandle,
            byte* objectData);

        /// <summary>
        /// The bool is marshaled as a 4-byte Win32 BOOL, so native code sees 0 or nonzero rather
        /// than a single byte.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iQueryInitializeNamedSet")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iQueryInitializeNamedSet(
            DTResult* vxdtResult,
            IntPtr viQueryHandle,
            IntPtr* vxiResultHandle,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcName,
            [MarshalAs(UnmanagedType.Bool)]
            bool vbToBeAssignedTo);

        /// <summary>
        /// type selects the operation, and target, lhs and rhs are passed as opaque IntPtr values.
        /// The result handle comes back through vxiResultHandle, in the same way as for
        /// iQueryPrepare.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iQueryExecuteObjectOperation")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iQueryExecuteObjectOperation(
            DTResult* vxdtResult,
            IntPtr viQueryHandle,
            IntPtr* vxiResultHandle,
            int type,
            IntPtr target,
            IntPtr lhs,
            IntPtr rhs);

        /// <summary>
        /// Takes two handles: the query handle, and a second handle that the named function is
        /// evaluated against. As with iQueryInitializeSet, parameterData travels without a length.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iQueryEvaluateFunction")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iQueryEvaluateFunction(
            DTResult* vxdtResult,
            IntPtr viQueryHandle,
            IntPtr* vxiResultHandle,
            IntPtr handle,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcFunction,
            byte* parameterData);

        /// <summary>
        /// Writes no handle back; the criteria, sort and attribute selections are passed as UTF-16
        /// strings alongside the query handle.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iQueryGetResult")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iQueryGetResult(
            DTResult* vxdtResult,
            IntPtr viQueryHandle,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcCriteria,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSortBy,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcAttributes);

        #endregion

        #region WebService interface

        //
        // Authentication
        //

        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iAuthenticate")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iAuthenticate(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcLogonName,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcPassword,
            [MarshalAs(UnmanagedType.Bool)]
            bool vbUseSSO,
            [MarshalAs(UnmanagedType.Bool)]
            bool vbCheckPassword);

        /// <summary>
        /// Identical to iAuthenticate except for the trailing viproductBitIndex, so the two
        /// declarations must stay aligned when either changes.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iAuthenticateAndCheckLicense")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iAuthenticateAndCheckLicense(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcLogonName,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcPassword,
            [MarshalAs(UnmanagedType.Bool)]
            bool vbUseSSO,
            [MarshalAs(UnmanagedType.Bool)]
            bool vbCheckPassword,
            int viproductBitIndex);

        /// <summary>
        /// The session is identified by the same string form of id that the later entries take as
        /// vxcSessionId.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iLogOff")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iLogOff(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSessionId);

        /// <summary>
        /// vxcObjectIds is a single string, so several ids travel packed into one string rather
        /// than as an array.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iSetAttributeValue")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iSetAttributeValue(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSessionId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcObjectIds,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcAttribute,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcValue,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOptions);

        /// <summary>
        /// dataSize must equal the number of bytes readable at data, because the pointer alone
        /// carries no length. For example, a 1024-byte array is pinned and passed with dataSize
        /// 1024.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iSetBinaryData")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iSetBinaryData(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSessionId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcObjectIds,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcAttribute,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOptions,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcFilename,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcMimeType,
            int dataSize,
            byte* data);

        /// <summary>
        /// Carries viTriggeringUserId separately from the session, so the acting user id is passed
        /// explicitly alongside the session string.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iStartTransaction")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iStartTransaction(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSessionId,
            int viTriggeringUserId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOptions);

        /// <summary>
        /// vbRollback is marshaled as a 4-byte BOOL; passing true requests the rollback path
        /// instead of ending the transaction normally.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iEndTransaction")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iEndTransaction(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSessionId,
            [MarshalAs(UnmanagedType.Bool)]
            bool vbRollback,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOptions);

        /// <summary>
        /// The parent ids and every other argument travel as UTF-16 strings; only the result
        /// pointer is not a string.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iCreateObject")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iCreateObject(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSessionId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcNamespaceId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcObjectTypeName,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcName,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcParentIds,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOptions);

        /// <summary>
        /// Like iSetAttributeValue, it takes its object ids as a single string.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iDeleteObject")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iDeleteObject(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSessionId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcObjectIds,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOptions);

        /// <summary>
        /// Both the source ids and the target ids are single strings.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iModifyReference")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iModifyReference(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSessionId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcObjectIds,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcReferenceAttribute,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcTargetObjectIds,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcOptions);

        /// <summary>
        /// The native side writes the user id through vxiResult, so the caller passes the address
        /// of a local int and reads it after a successful return.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iGetUserIdForSessionId")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iGetUserIdForSessionId(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSessionId,
            int *vxiResult);

        #endregion

        #region Other (Utilities & Test)

        /// <summary>
        /// The only entry in the class that is neither unsafe nor takes a DTResult pointer. It can
        /// therefore be called without any result structure.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iWriteLogEntry")]
        [SuppressUnmanagedCodeSecurity]
        extern internal static int
            iWriteLogEntry(
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcModule,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcMessage,
            int viErrorCode);

        /// <summary>
        /// Section and key are passed as UTF-16 strings; the setting's value comes back through the
        /// result pointer, not through the int return.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iReadIniSetting")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iReadIniSetting(
            DTResult* vxdtResult,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcSection,
            [MarshalAs(UnmanagedType.LPWStr)]
            string vxcKey);

        /// <summary>
        /// The ref int is marshaled as a pointer to the caller's variable, so the native side can
        /// both read the incoming bitmask and overwrite it.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "iCheckLicenses")]
        [SuppressUnmanagedCodeSecurity]
        unsafe internal static extern int
            iCheckLicenses(
            DTResult* vxdtResult,
            ref int viProductLicenseBitmask);

        /// <summary>
        /// Has no arguments and no return value. Calling it forces the runtime to load
        /// SELVANO.WAS.Core.dll and resolve the export, so a failure shows up as a load exception
        /// at this call.
        /// </summary>
        [DllImport("SELVANO.WAS.Core.dll", EntryPoint = "TestDLLLoading")]
        [SuppressUnmanagedCodeSecurity]
        extern internal static void
            TestDLLLoading();

        #endregion
    }
}
