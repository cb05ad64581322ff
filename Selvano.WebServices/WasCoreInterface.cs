using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Selvano.Utils;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Constant;

namespace Selvano.WebServices
{
   /// <summary>
   /// Interface class for the WAS.Core.dll.
   /// This class handles interface between managed  code and was core dll (unmanaged)
   /// </summary>
   public static class WasCoreInterface
   {
      /// <summary>
      /// Gets a value indicating whether Initialize has been called and unmanaged code has been placed to memory and can be called.
      /// </summary>
      public static bool Initialized => wasInitialized;

      private static bool wasInitialized;
      #region Public methods

      /// <summary>
      /// Registers the native log writer as the log writer of the application.
      /// </summary>
      public static void RegisterNativeLogWriter()
      {
         Log.RegisterLogWriter(new Log.LogWriterProcedure(WriteLogEntry));
      }

      /// <summary>
      /// This call should be done once during startup and the init information should be saved for consequent use
      /// </summary>
      /// <returns>True, if init was successful</returns>
      public static unsafe bool Initialize()
      {
         // A default result is passed by address for the core to fill. The finally block frees
         // whatever the core attached to it, on success and on failure alike.
         DTResult resultSet = default(DTResult);
         try
         { 
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iInitialize(&resultSet, new WebServiceCallbacks());
            HandleWasResult(errorCode, resultSet);
            bool wasInited = (errorCode == ErrorCode.NoError);
            // The flag is only set from the outcome of this call. If HandleWasResult throws, it is
            // never reached and keeps its previous value.
            wasInitialized = wasInited;
            return wasInited;
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }
      /// <summary>
      /// Used in client server mode to initialize shared services after initialize call.
      /// </summary>
      /// <returns>False in case of an error.</returns>
      public static unsafe bool InitializeSharedServices()
      {
         DTResult resultSet = default(DTResult);
         try
         { 
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iInitializeSharedServices(&resultSet);
            HandleWasResult(errorCode, resultSet);
            bool wasInited = (errorCode == ErrorCode.NoError);
            return wasInited;
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Call this to finalize dll for shutdown phase.
      /// </summary>
      /// <returns>Returns true, if finalization produces no errors.</returns>
      public static unsafe bool FinalizeDll()
      {
         // The flag is cleared before the core is finalized, so Initialized reports false even if
         // finalization then fails or throws.
         wasInitialized = false;
         DTResult resultSet = default(DTResult);
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iFinalize(&resultSet);
            HandleWasResult(errorCode, resultSet);

            bool success = (errorCode == ErrorCode.NoError);
            return success;
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Creates a query and initializes it with parameters given in XML format. XML data should contain:
      /// - query set name
      /// - columns, sort by columns etc.
      /// - query parameters, if query is parameterized
      /// - whether to execute query prior to return operation
      /// - skip row count
      /// - maximum number of rows to return.
      /// </summary>
      /// <param name="sessionId"></param>
      /// <param name="options">data in xml form string</param>
      /// <returns>Handle for query</returns>
      public static unsafe IntPtr QueryPrepare(string sessionId, string options)
      {
         IntPtr queryPtr;
         DTResult resultSet = default(DTResult);
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iQueryPrepare(&resultSet, &queryPtr, sessionId, options);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         // queryPtr is only read after HandleWasResult has returned without throwing, so a failed
         // prepare never hands out a handle.
         return queryPtr;
      }

      /// <summary>
      /// Call this to delete queryHandle resources, when the result has been output from WAS CORE
      /// </summary>
      /// <param name="queryHandle">queryHandle to a CORE object.</param>
      public static unsafe void QueryFinalize(IntPtr queryHandle)
      {
         DTResult resultSet = default(DTResult);
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iQueryFinalize(&resultSet, queryHandle);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Initializes a query set with a set of objects. Query set should also be prepared previously with parameters. Sets up a list of objects that should be returned from the query.
      /// </summary>
      /// <param name="queryHandle">Handle for a previously prepared query</param>
      /// <param name="objects">memory stream containing object data</param>
      /// <returns>New query handle</returns>
      public static unsafe IntPtr QueryInitializeSet(IntPtr queryHandle, MemoryStream objects)
      {
         DTResult resultSet = default(DTResult);
         IntPtr resultObjectHandle;
         try
         {
            // GetBuffer returns the whole internal buffer, which can be longer than the stream's
            // Length. Only the pointer is passed, so the core must find the end of the data from
            // its content.
            byte[] objectBytes = objects.GetBuffer();
            unsafe
            {
               // The array is pinned only for the duration of the native call. The core must not
               // keep objectP after the call returns.
               fixed (byte* objectP = objectBytes)
               {
                  ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iQueryInitializeSet(&resultSet, queryHandle, &resultObjectHandle, objectP);
                  HandleWasResult(errorCode, resultSet);
               }
            }
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         return resultObjectHandle;
      }

      /// <summary>
      /// Initializes a query set from a named 
      /// Query set should also be prepared previously with parameters. 
      /// Sets up a list of objects that should be returned from the query.
      /// </summary>
      /// <param name="queryHandle">Handle for a previously prepared query</param>
      /// <param name="setName">Null or set name, which is assigned to query target with - after this function object or objec set is no longer usable.</param>
      /// <param name="toBeAssignedTo">If after this function queryHandle variable is going to be calculated, this should be set to true. If you are using query set to return variable to script, please use false. Setting this parameter to false adds advanced result set compatibility. Otherwise UNDO won´t work.</param>
      /// <returns>New query handle</returns>
      public static unsafe IntPtr QueryInitializeNamedSet(IntPtr queryHandle, string setName, bool toBeAssignedTo)
      {
         DTResult resultSet = default(DTResult);
         IntPtr resultObjectHandle;
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iQueryInitializeNamedSet(&resultSet, queryHandle, &resultObjectHandle, setName, toBeAssignedTo);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         return resultObjectHandle;
      }

      /// <summary>
      /// Executes operations detailed in type argument for left and right operand handles given as arguments.
      /// </summary>
      /// <param name="type">Operation type</param>
      /// <param name="queryHandle">Query handle</param>
      /// <param name="target">Query target, if target is not specified, working query handle is used instead.</param>
      /// <param name="leftHs">Left operand handle</param>
      /// <param name="rightHs">Right operand handle</param>
      /// <returns>New query handle</returns>
      public static unsafe IntPtr QueryExecuteObjectOperation(IntPtr queryHandle, BinaryOperationType type, IntPtr target, IntPtr leftHs, IntPtr rightHs)
      {
         IntPtr resultObjectHandle;
         DTResult resultSet = default(DTResult);
         try
         {
            // The enum is passed to the core as its underlying integer value.
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iQueryExecuteObjectOperation(&resultSet, queryHandle, &resultObjectHandle, Convert.ToInt32(type, CultureInfo.InvariantCulture), target, leftHs, rightHs);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         return resultObjectHandle;
      }

      /// <summary>
      /// Evaluates built in and user defined functions.
      /// </summary>
      /// <param name="queryHandle">Query</param>
      /// <param name="handle">Handle to object or set</param>
      /// <param name="functionSymbol">Symbol for function that should be executed</param>
      /// <param name="parameters">Function parameters can be any XML data.</param>
      /// <returns>Result set handle, after the function has been evaluated</returns>
      public static unsafe IntPtr QueryEvaluateFunction(IntPtr queryHandle, IntPtr handle, string functionSymbol, MemoryStream parameters)
      {
         IntPtr resultSetHandle;
         DTResult resultSet = default(DTResult);
         try
         {
            // As with QueryInitializeSet, the whole internal buffer is passed with no length, and
            // it stays pinned only for this call.
            byte[] buffer = parameters.GetBuffer();
            unsafe
            {
               fixed (byte* objectP = buffer)
               {
                  ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iQueryEvaluateFunction(&resultSet, queryHandle, &resultSetHandle, handle, functionSymbol, objectP);
                  HandleWasResult(errorCode, resultSet);
               }
            }
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         return resultSetHandle;
      }

      /// <summary>
      /// Flushes query result to output stream.
      /// </summary>
      /// <param name="queryHandle">Query handle that points to the result set</param>
      /// <param name="criteria">Select criteria</param>
      /// <param name="sortBy">Sort by parameters</param>
      /// <param name="attributes">Returned attributes.</param>
      /// <returns>Result set hierarchy</returns>
      public static unsafe ResultSetHierarchy QueryGetResultAsXml(IntPtr queryHandle, string criteria, string sortBy, string attributes)
      {
         ResultSetHierarchy resultSetHierarchy;
         DTResult resultSet = default(DTResult);
         try
         { 
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iQueryGetResult(&resultSet, queryHandle, criteria, sortBy, attributes);
            HandleWasResult(errorCode, resultSet);
            // The reader is used up while the hierarchy is built, inside the try block, because
            // the finally block frees the data behind it.
            BinaryReader binaryXmlResultReader = resultSet.GetReader();
            resultSetHierarchy = new ResultSetHierarchy(binaryXmlResultReader);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         return resultSetHierarchy;
      }

      /// <summary>
      /// Authenticates a user and returns an unique session id for further use or exception if the authentication fails.
      /// </summary>
      /// <param name="logOnName">User log on name or null in the authentication is done by using single sign on / NTLM authentication</param>
      /// <param name="password">User password or null if unknown</param>
      /// <param name="useSingleSignIn">Use single signin method</param>
      /// <param name="checkPassword">Check password</param>
      /// <returns>Session id</returns>
      public static unsafe string Authenticate(string logOnName, string password, bool useSingleSignIn, bool checkPassword)
      {
         DTResult resultSet = default(DTResult);
         string sessionId;
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iAuthenticate(&resultSet, logOnName, password, useSingleSignIn, checkPassword);
            HandleWasResult(errorCode, resultSet);
            // The session id is the string result of the core. Reading it after HandleWasResult
            // means it is only read on success.
            sessionId = resultSet.ReadSimpleStringResult();
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         return sessionId;
      }

      /// <summary>
      /// Authenticates with single sign on, checks that the API-key is valid and returns an unique session id for further use or an empty string if the user is not licensed.
      /// </summary>
      /// <param name="logOnName">User log on name or null in the authentication is done by using single sign on / NTLM authentication</param>
      /// <param name="password">User password or null if unknown</param>
      /// <param name="useSingleSignIn">Use single signin method</param>
      /// <param name="checkPassword">Check password</param>
      /// <param name="productBitIndex">Feature license index.</param>
      /// <returns>Session id</returns>
      public static unsafe string AuthenticateAndCheckLicense(string logOnName, string password, bool useSingleSignIn, bool checkPassword, int productBitIndex)
      {
         DTResult resultSet = default(DTResult);
         string sessionId;
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iAuthenticateAndCheckLicense(&resultSet, logOnName, password, useSingleSignIn, checkPassword, productBitIndex);
            HandleWasResult(errorCode, resultSet);
            sessionId = resultSet.ReadSimpleStringResult();
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         return sessionId;
      }

      /// <summary>
      /// Logs off the user associated with the given session id.
      /// </summary>
      /// <param name="sessionId">Session id</param>
      public static unsafe void LogOff(string sessionId)
      {
         DTResult resultSet = default(DTResult);
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iLogOff(&resultSet, sessionId);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Set attribute value for a single attribute or for all the attributes of a single object.
      /// </summary>
      /// <param name="sessionId">Session id</param>
      /// <param name="objectIds">Object id or object ids in XML-format</param>
      /// <param name="attribute">Attribute or null, if objectIds is a single id</param>
      /// <param name="value">Value in string format</param>
      /// <param name="options">Operation options</param>
      public static unsafe void SetAttributeValue(string sessionId, string objectIds, string attribute, string value, string options)
      {
         DTResult resultSet = default(DTResult);
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iSetAttributeValue(&resultSet, sessionId, objectIds, attribute,
                                                                                    value, options);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Set binary data for an attribute.
      /// </summary>
      /// <param name="sessionId">Session id</param>
      /// <param name="triggeringUserId">Id of the user triggering this update</param>
      /// <param name="objectIds">Object id or object ids in XML-format</param>
      /// <param name="attribute">Attribute or null, if objectIds is a single id</param>
      /// <param name="value">Binary data</param>
      /// <param name="options">Operation options</param>
      public static unsafe void SetBinaryData(string sessionId, int triggeringUserId, string objectIds, string attribute, BaseInterface.Objects.BinaryData value, string options)
      {
         DTResult resultSet = default(DTResult);
         try
         {
             unsafe
             {
                 // The content stays pinned for the whole transaction scope. Its length is passed
                 // separately because a byte pointer carries no length.
                 fixed (byte* bytesf = value.Content)
                 {
                     // If the core call throws, the proxy is disposed without Commit. Commit is
                     // reached only after HandleWasResult succeeds.
                     using (var transactionProxy = new TransactionProxy(sessionId, options, triggeringUserId))
                     {
                         ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iSetBinaryData(&resultSet, sessionId, objectIds, attribute,
                                                                                             options, value.FileName, value.MimeType, value.Content.Length, bytesf);
                         HandleWasResult(errorCode, resultSet);
                         transactionProxy.Commit();
                     }
                 }
             }
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Starts a user transaction.
      /// </summary>
      /// <param name="sessionId">Session id</param>
      /// <param name="triggeringUserId">Id of the user triggering this transaction, 0 if none</param>
      /// <param name="options">Transaction options</param>
      public static unsafe void StartTransaction(string sessionId, int triggeringUserId, string options)
      {
         DTResult resultSet = default(DTResult);
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iStartTransaction(&resultSet, sessionId, triggeringUserId, options);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Ends a user transaction.
      /// </summary>
      /// <param name="sessionId">Session id</param>
      /// <param name="commit">True for commit, false to rollback</param>
      /// <param name="options">Options to transaction.</param>
      public static unsafe void EndTransaction(string sessionId, bool commit, string options)
      {
         DTResult resultSet = default(DTResult);
         try
         {
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iEndTransaction(&resultSet, sessionId, commit, options);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Creates a single object.
      /// </summary>
      /// <param name="sessionId">Session id</param>
      /// <param name="namespaceId">ID of the namespace where object type is searched for.
      /// If the given namespace or objecttype in that namespace doesn't exist,
      /// a search is made in other namespaces based on the model id in the options parameter.</param>
      /// <param name="objectTypeName">Object type name (string id given in the data model).</param>
      /// <param name="name">Object name.</param>
      /// <param name="parentIds">IDs of the desired parent objects.
      /// An empty string should be given in the case that the object is meant to be an instance.</param>
      /// <param name="options">Optional parameters.</param>
      /// <returns>Id for created object</returns>
      public static unsafe string CreateObject(string sessionId, string namespaceId, string objectTypeName, string name, string parentIds, string options)
      {
         DTResult resultSet = default(DTResult);
         string createdId;
         try
         { 
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iCreateObject(&resultSet, sessionId, namespaceId,
                                                                               objectTypeName, name, parentIds, options);
            HandleWasResult(errorCode, resultSet);
            createdId = resultSet.ReadSimpleStringResult();
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         return createdId;
      }

      /// <summary>
      /// Destroys the object(s) specified in the supplied object id.
      /// </summary>
      /// <param name="sessionId">Session id</param>
      /// <param name="objectIds">Object id string to delete in XML</param>
      /// <param name="options">Options</param>
      public static unsafe void DeleteObject(string sessionId, string objectIds, string options)
      {
         DTResult resultSet = default(DTResult);
         try
         { 
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iDeleteObject(&resultSet, sessionId, objectIds, options);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Modifies one RELATION object type attribute value of the supplied object.
      /// </summary>
      /// <param name="sessionId">Session Id</param>
      /// <param name="objectIds">Object Id string</param>
      /// <param name="referenceAttribute">Attribute name</param>
      /// <param name="targetObjectIds">Target object id string</param>
      /// <param name="options">Options</param>
      public static unsafe void ModifyReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options)
      {
         DTResult resultSet = default(DTResult);
         try
         { 
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iModifyReference(&resultSet, sessionId, objectIds, referenceAttribute,
                                                                                  targetObjectIds, options);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Checks which given features are allowed to use by the current application or site license and returns the allowed ones.
      /// </summary>
      /// <param name="checkedFeatures">Features to be checked</param>
      /// <returns>Allowed features</returns>
      public static unsafe IEnumerable<FeatureLicense> CheckLicenses(IEnumerable<FeatureLicense> checkedFeatures)
      {
         // Each feature value n maps to bit n-1 of the mask, so a feature with value 1 sets bit 0
         // (mask 1) and a feature with value 3 sets bit 2 (mask 4). A feature value of 0 would
         // give a negative shift count, and C# masks that shift count to 31, which sets the sign
         // bit.
         var iCheckMask = checkedFeatures.Aggregate(0, (current, bitIndex) => current | (1 << ((int)bitIndex - 1)));
         DTResult resultSet = default(DTResult);
         try
         { 
            // The mask is passed by ref. The core clears the bits of features the licence does not
            // allow, and the returned mask is read back below.
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iCheckLicenses(&resultSet, ref iCheckMask);
            HandleWasResult(errorCode, resultSet);
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
         // The filter is lazy and runs each time the result is enumerated. It reads the mask
         // written above and enumerates checkedFeatures a second time, so the input must be a
         // sequence that can be enumerated more than once.
         return checkedFeatures.Where(bitIndex => (iCheckMask & (1 << ((int)bitIndex - 1))) > 0);
      }

      /// <summary>
      /// Gets the user id matching with the given session id. Can be used e.g. for setting user localization.
      /// </summary>
      /// <param name="sessionId">session id</param>
      /// <returns>the user id</returns>
      public static unsafe int GetUserIdForSessionId(string sessionId)
      {
         DTResult resultSet = default(DTResult);
         try
         {
            int userId;
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iGetUserIdForSessionId(&resultSet, sessionId, &userId);
            HandleWasResult(errorCode, resultSet);
            return userId;
         }
         finally
         {
            resultSet.FreeExternalResources();
         }
      }

      /// <summary>
      /// Reads an ini setting from the ini file defined on local computer registry.
      /// </summary>
      /// <param name="section">The section</param>
      /// <param name="key">The key</param>
      /// <returns>The value or if it could not be read, null.</returns>
      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exceptions are handled outside.")]
      public static unsafe string GetIniSetting(string section, string key)
      {
         DTResult resultSet = default(DTResult);
         string value = null;
         try
         {
            // HandleWasResult throws on any error, so the check below is always true when it is
            // reached. Null is returned only for a NoError call that reads nothing.
            ErrorCode errorCode = (ErrorCode)UnsafeNativeMethods.iReadIniSetting(&resultSet, section, key);
            HandleWasResult(errorCode, resultSet);
            if (errorCode == ErrorCode.NoError)
            {
                value = resultSet.ReadSimpleStringResult();
            }            
         }
         finally
         {
            resultSet.FreeExternalResources();
         }

         return value;
      }

      #endregion

      #region Private methods

      /// <summary>
      /// Every wrapper calls this with the code returned by the core. Any code other than NoError
      /// becomes an exception, with the message read from the result when a result is passed in. A
      /// null result gives an empty message.
      /// </summary>
      private static void HandleWasResult(ErrorCode errorCode, DTResult? result)
      {
         if(errorCode != ErrorCode.NoError)
         {
            var message = result.HasValue ? result.Value.ReadSimpleStringResult() : string.Empty;
            // Circuit breaker in case of a CorruptedCoreException.
            if(errorCode == ErrorCode.CorruptedCoreException)
            {
               // A corrupted core ends the whole process instead of throwing. The exit code is the
               // numeric value of CorruptedCoreException, so whatever restarts the host can tell
               // this exit apart from others.
               Trace.Write(string.IsNullOrEmpty(message) ? "Critical error occurred in WASCoreDll" : ("Critical error occurred in WASCoreDll: " + message),
                           ErrorCode.WasFixBroken.ToString());
               Environment.Exit((int) ErrorCode.CorruptedCoreException);
            }

            // The message must be read before the caller's finally block frees the result's
            // external resources.
            throw SelvanoException.Make(errorCode, ExceptionModule.Wasif, message, string.Empty);
         }
      }

      /// <summary>
      /// The "WS:" prefix marks entries from this layer in the core's shared log. If the write
      /// fails, the failure is thrown by HandleWasResult with an empty message.
      /// </summary>
      private static void WriteLogEntry(string module, string message, ErrorCode errorCode)
      {
         module = "WS:\t" + module;
         ErrorCode writeResult = (ErrorCode)UnsafeNativeMethods.iWriteLogEntry(module, message, (int)errorCode);
         HandleWasResult(writeResult, null);
      }

      #endregion

      #region Unmanaged function wrappers

      private class WebServiceCallbacks : IWebServiceCallbacks
      {
         /// <summary>
         /// The core pushes its settings into managed code during Initialize through this callback.
         /// </summary>
         public unsafe int OnInitializeSettings(DTSettings* dtSettings)
         {
            Settings.Initialize(*dtSettings);
            return (int)ErrorCode.NoError;
         }

         /// <summary>
         /// The lock lets only one report be generated at a time. The report manager is a single
         /// shared instance that is re-initialised for each session.
         /// </summary>
         private static readonly object GenerateWordReportLock = new Object();
         public int GenerateWordReport(string logOnName, string fullId)
         {
            // The licence is checked before the exception wrapper, so an unlicensed call returns
            // LicenseCheckFailed without writing a log entry.
            if (!Utilities.LicensedFeatures.ContainsKey(FeatureLicense.WordReportManager))
               return (int)ErrorCode.LicenseCheckFailed;

            return CoreEventHandlerExceptionCatcher("GenerateWordReport", () =>
            {
                lock (GenerateWordReportLock)
                {
                    WriteLogEntry("GenerateReport", "Generating word report", ErrorCode.NoError);
                    // The user is signed in without a password or a password check, using only the
                    // logon name passed in by the core.
                    var mainServiceSessionId = Authenticate(logOnName, null, false, false);
                    if (Utilities.WordReportManagerInstance == null)
                    {
                        WriteLogEntry("MainService", "Word report manager is not installed. Unable to create word report.", ErrorCode.LicenseCheckFailed);
                    }
                    else if (!string.IsNullOrEmpty(mainServiceSessionId))
                    {
                        string removablesXml;
                        Dictionary<string, string> publishers;

                        using (var session = new MainService {SessionId = mainServiceSessionId})
                        {
                            Utilities.WordReportManagerInstance.Init(session, session.SessionId, "wordreport.log", fullId);
                            removablesXml = Utilities.WordReportManagerInstance.GetReportsToRemove();
                            publishers = Utilities.WordReportManagerInstance.GetPublishers();
                        }

                        var result = true;
                        // Each publisher is signed in by its logon name and generates its own
                        // reports. One failed publisher makes the overall result false, but the
                        // remaining publishers still run because Generate is evaluated before the
                        // && operator.
                        foreach (var publisher in publishers)
                        {
                            var publisherServiceSessionId = Authenticate(publisher.Key, null, false, false);
                            using (var session = new MainService {SessionId = publisherServiceSessionId})
                            {
                                Utilities.WordReportManagerInstance.Init(session, session.SessionId, "wordreport.log", fullId);
                                result = Utilities.WordReportManagerInstance.Generate(publisher.Value) && result;
                            }
                        }

                        // The user is signed in again, because the first session was disposed. Old
                        // reports are removed only when every publisher succeeded.
                        mainServiceSessionId = Authenticate(logOnName, null, false, false);
                        using (var session = new MainService {SessionId = mainServiceSessionId})
                        {
                            Utilities.WordReportManagerInstance.Init(session, session.SessionId, "wordreport.log", fullId);
                            Utilities.WordReportManagerInstance.UpdateStatus(result);

                            if (result && !string.IsNullOrEmpty(removablesXml))
                            {
                                Utilities.WordReportManagerInstance.RemoveOldReports(removablesXml);
                            }
                        }
                    }

                    // NoError is returned even when the report manager is missing or the sign-in
                    // returned an empty session id. Those cases only write a log entry.
                    return (int)ErrorCode.NoError;
                }
            });
        }

         public int TriggerWorkflow(int triggeringUserId, int ticketId, string parameter)
         {
            if (!Utilities.LicensedFeatures.ContainsKey(FeatureLicense.WorkflowManager))
              return (int)ErrorCode.LicenseCheckFailed;

            return CoreEventHandlerExceptionCatcher("TriggerWorkflow", () =>
            {
               // A missing workflow manager counts as success. An empty or null parameter is
               // normalised to an empty string.
               return Utilities.WorkflowManagerInstance != null ? (int)Utilities.WorkflowManagerInstance.TriggerWorkflow(triggeringUserId, ticketId, string.IsNullOrEmpty(parameter) ? string.Empty : parameter) : (int) ErrorCode.NoError;
            });
         }

         public int OnLoadWorkflowTicket(int ticketId, int workflowId, string targetId, string status, string targetSettings)
         {
            if (!Utilities.LicensedFeatures.ContainsKey(FeatureLicense.WorkflowManager))
               return (int)ErrorCode.LicenseCheckFailed;

            return CoreEventHandlerExceptionCatcher("OnLoadWorkflowTicket", () =>
            {
               if(Utilities.WorkflowManagerInstance != null)
                  Utilities.WorkflowManagerInstance.OnWorkflowTicketLoaded(ticketId, workflowId, targetId, status, targetSettings);

               return (int)ErrorCode.NoError;
            });
         }

         public int OnUnloadWorkflowTicket(int ticketId)
         {
            if (!Utilities.LicensedFeatures.ContainsKey(FeatureLicense.WorkflowManager))
               return (int)ErrorCode.LicenseCheckFailed;

            return CoreEventHandlerExceptionCatcher("OnUnloadWorkflowTicket", () =>
            {
               if (Utilities.WorkflowManagerInstance != null)
                  Utilities.WorkflowManagerInstance.OnWorkflowTicketUnloaded(ticketId);

               return (int)ErrorCode.NoError;
            });
         }

         public int OnLoadWorkflow(int workflowId, string symbol, int flags, string definition, string ticketIds, string boundToTypes, string status, string targetSettings)
         {
            if (!Utilities.LicensedFeatures.ContainsKey(FeatureLicense.WorkflowManager))
               return (int)ErrorCode.LicenseCheckFailed;

            return CoreEventHandlerExceptionCatcher("OnLoadWorkflow", () =>
            {
               if (Utilities.WorkflowManagerInstance != null)
                  Utilities.WorkflowManagerInstance.OnWorkflowLoaded(workflowId, symbol, flags, definition, ticketIds, boundToTypes, status, targetSettings);

               return (int)ErrorCode.NoError;
            });
         }

         public int OnUnloadWorkflow(int workflowId)
         {
            if (!Utilities.LicensedFeatures.ContainsKey(FeatureLicense.WorkflowManager))
               return (int)ErrorCode.LicenseCheckFailed;

            return CoreEventHandlerExceptionCatcher("OnUnloadWorkflow", () =>
            {
               if (Utilities.WorkflowManagerInstance != null)
                  Utilities.WorkflowManagerInstance.OnWorkflowUnloaded(workflowId);

               return (int)ErrorCode.NoError;
            });
         }

         public unsafe int OnObjectsChanged(int userId, string origin,
                                             int productId, int modelId, int subModelId,
                                             int createdCount, int* createdObjectTypeIds, int* createdObjectIds,
                                             int changedCount, int* changedObjectIds, 
                                             int deletedCount, int* deletedObjectIds)
         {
            // The native arrays are copied with their counts before the handler runs. Created type
            // ids and created ids share createdCount and must line up by index.
            return CoreEventHandlerExceptionCatcher("OnObjectsChanged", () => CoreService.TriggerOnObjectsChanged(userId,
                           origin,
                           (ProductId)productId,
                           modelId,
                           subModelId,
                           Functions.IntPtrToArray((IntPtr)createdObjectTypeIds, createdCount),
                           Functions.IntPtrToArray((IntPtr)createdObjectIds, createdCount),
                           Functions.IntPtrToArray((IntPtr)changedObjectIds, changedCount),
                           Functions.IntPtrToArray((IntPtr)deletedObjectIds, deletedCount)));
         }

         public int OnValueChange(int objectProductId, int objectModelId, int objectId,
                                  int attributeModelId, int attributeId,
                                  int userId,
                                  string originalValue, string newValue, string valueChangeEventName)
         {
            return CoreEventHandlerExceptionCatcher("OnValueChange", () => CoreService.TriggerOnAttributeValueChanged((ProductId)objectProductId, objectModelId, objectId,
                                                                                                                       attributeModelId, attributeId, userId,
                                                                                                                       originalValue, newValue, valueChangeEventName));
         }

         public int GetGaugeInstance(out IntPtr gaugeInstance)
         {
            var instanceTmp = IntPtr.Zero;
            var retVal = CoreEventHandlerExceptionCatcher("GetGaugeInstance", () =>
                                                                              {
                                                                                 // The COM pointer is assigned inside the lambda
                                                                                 // through a captured local, because an out parameter
                                                                                 // cannot be used inside a lambda. On an exception
                                                                                 // the caller receives IntPtr.Zero.
                                                                                 instanceTmp = Marshal.GetComInterfaceForObject(Utilities.GaugeInstance, Utilities.GaugeInstanceInterfaceType);                                                                                 
                                                                                 return (int)ErrorCode.NoError;
                                                                              });
            gaugeInstance = instanceTmp;
            return retVal;
         }

         public void FreeGaugeInstance(IntPtr gaugeInstance)
         {
            CoreEventHandlerExceptionCatcher("FreeGaugeInstance", () =>
                                                                  {
                                                                     // This releases the reference that
                                                                     // GetComInterfaceForObject added. A zero pointer,
                                                                     // which is what a failed GetGaugeInstance produces,
                                                                     // is skipped.
                                                                     if (gaugeInstance != IntPtr.Zero)
                                                                        Marshal.Release(gaugeInstance);

                                                                     return (int)ErrorCode.NoError;
                                                                  });
         }
         /// <summary>
         /// This keeps managed exceptions from crossing into native code. Every exception is logged
         /// and reported to the core as LicenseCheckFailed, whatever its real cause.
         /// </summary>
         [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
         private static int CoreEventHandlerExceptionCatcher(string handlerName, Func<int> function)
         {
            try
            {
               return function();
            }
            catch (Exception ex) // Did not find what generic core exceptions could be thrown by TriggerOnObjectsChanged so catching all exceptions.
            {
               Log.WriteLogEntryForException("WASEventHandler", handlerName, ex, ErrorCode.LicenseCheckFailed);
               return (int)ErrorCode.LicenseCheckFailed;
            }
         }
      }
      #endregion
   }
}
