/*
 * Declares the WCF contracts between the service, its clients and its server-side plug-ins.
 * Clients call IService: most operations take a session id first and declare SelvanoException as
 * their typed fault, and the Stream operations carry WebGet or WebInvoke attributes instead.
 * IDuplexService adds the IServiceCallback events on a sessionful channel. Plug-ins are handed an
 * IWebServiceCore, whose write members repeat the client ones with a triggering user id.
 * IWorkflowManager gets that core through Initialize, while IPowerPointGenerator and
 * IWordReportManager receive an IService as an argument and work through it.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using Selvano.Utils;
using Selvano.WebServices.BaseInterface.Constant;
using Selvano.WebServices.BaseInterface.Events;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// The web service contract: every public operation of CoreService. The Stream operations are also
    /// served over webHttp (GET, and a multipart POST for SetBinaryDataAsStream).
    /// </summary>
    [ServiceContract(Namespace = "http://www.selvano.com/ns/")]
    public interface IService
    {
        /// <summary>The WAS session used when a call passes no session id; not an operation.</summary>
        string SessionId { get; set; }

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void LogOff(string sessionId);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        BinaryData GetBinaryData(string sessionId, string objectId, string attribute, string options);

        /// <summary>
        /// With no UriTemplate, WebGet maps this to the operation name, with each parameter read
        /// from a query-string value of the same name. The default for options is a C# compile-time
        /// default only: it helps callers using this interface type, but it is not carried in the
        /// service metadata. Unlike GetBinaryData, this operation declares no FaultContract.
        /// </summary>
        [OperationContract, WebGet(BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetBinaryDataAsStream(string sessionId, string objectId, string attribute, string options = "");

        [OperationContract, FaultContract(typeof(SelvanoException))]
        BinaryData GetGraph(string sessionId, string objectId, string options);

        /// <summary>
        /// Uses the same query-string mapping, but options has no default here, so a C# caller must
        /// pass it. A web request that omits it gets null.
        /// </summary>
        [OperationContract, WebGet(BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetGraphAsStream(string sessionId, string objectId, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        string[] PowerPointGetObjectIds(string sessionId);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void PowerPointAddSlides(string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        bool PowerPointIsBinaryValidFile(string sessionId, string slideshowId);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        int PowerPointGetSlideAmount(string sessionId, string slideshowId);

        /// <summary>
        /// WCF converts slideIndex from the query string. A missing value arrives as 0, and text
        /// that is not an integer fails conversion before the method runs.
        /// </summary>
        [OperationContract, WebGet(BodyStyle = WebMessageBodyStyle.Bare)]
        Stream PowerPointGetPreviewImageAsStream(string sessionId, string slideshowId, int slideIndex);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void PowerPointEmptySlideshow(string sessionId, string slideshowId);

        [OperationContract, WebGet(BodyStyle = WebMessageBodyStyle.Bare)]
        Stream PowerPointGetSlideshowAsStream(string sessionId, string slideshowId);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void PowerPointRemoveSlides(string sessionId, string slideshowId, int[] slideList);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void PowerPointMoveSlides(string sessionId, string slideshowId, int[] slideList, int targetIdx);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void PowerPointAppendSlideshows(string sessionId, string toSlideshowId, string fromSlideshowId);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        string GetAttributeAsString(string sessionId, string objectId, string attribute, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        string PerformObjectOperation(string sessionId, string objectId, string operation, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        IEnumerable<KeyValuePair<string, string>> GetAttributesAsStringDictionary(string sessionId, string objectId, string attributes, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        string GetPortalUrl(string sessionId, string objectId, string viewName, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        string QueryObjectsAsXml(string sessionId, string query, string criteria, string sortBy, string attributes, string options);

        /// <summary>
        /// This is the only operation that returns the typed result tree. ResultSet's KnownType
        /// list is what lets its ChildElements carry ResultObject, Property and the other
        /// GenericElement subclasses. QueryObjectsAsXml takes the same query arguments and returns
        /// text instead.
        /// </summary>
        [OperationContract, FaultContract(typeof(SelvanoException))]
        ResultSet QueryObjects(string sessionId, string query, string criteria = "", string sortBy = "", string attributes = "", string options = "");

        [OperationContract, FaultContract(typeof(SelvanoException))]
        IEnumerable<string> QueryObjectIds(string sessionId, string query, string criteria, string sortBy, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        string CreateObject(string sessionId, string namespaceId, string objectTypeName, string name, string parentIds, string[][] attributes, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        string CreateCopy(string sessionId, string objectIds, string parentIds, string[][] attributes, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        string CreateWorkflowTicket(string sessionId, string targetId, string workflowId, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void DeleteObject(string sessionId, string objectIds, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void AddReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void RemoveReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void SetAttribute(string sessionId, string objectIds, string attribute, string value, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void SetAttributes(string sessionId, string objectIds, string[][] attributes, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void SetSCMeasureValuesForModel(string sessionId, string model, string[][] values, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void SetSCMeasureValuesForMeasure(string sessionId, string measureId, string[][] values, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void SetAccessLevel(string sessionId, string objectIds, string userIds, AccessLevel accessLevel, bool removeAccess, string options);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void SetBinaryData(string sessionId, string objectIds, string attribute, BinaryData value, string options = "");

        /// <summary>
        /// A bare WebInvoke whose only parameter is a Stream receives the raw request body
        /// unparsed. The session id, target objects, attribute and file content therefore all have
        /// to be read out of that body by the implementation. With no UriTemplate, the POST goes to
        /// the operation name, and no FaultContract is declared.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        string SetBinaryDataAsStream(Stream stream);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        string Authenticate(string logOnName, string password);

        /// <summary>
        /// Takes the licence as a raw int, whereas CheckLicense takes a FeatureLicense, so a
        /// FeatureLicense value must be cast to int to be passed here. CheckLicense has no session
        /// or credential parameters at all.
        /// </summary>
        [OperationContract, FaultContract(typeof(SelvanoException))]
        string AuthenticateAndCheckLicense(string logOnName, string password, int productBitIndex);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        bool CheckLicense(FeatureLicense productIndex);

        [OperationContract, FaultContract(typeof(SelvanoException))]
        void GenerateWordReport(string sessionId, string templateId);
    }

    /// <summary>
    /// The events that the service sends to its subscribers.
    /// </summary>
    public interface IServiceCallback
    {
        /// <summary>
        /// One-way: the service's call returns once the message is sent, without waiting for the
        /// client's handler. An exception inside that handler never reaches the service, and
        /// one-way operations must return void.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnObjectsChangedEvent(ObjectsChangedEvent data);

        /// <summary>
        /// These callbacks reach a remote client only through IDuplexService. Its
        /// SessionMode.Required makes WCF refuse to open an endpoint whose binding does not support
        /// sessions.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnAttributeValueChangedEvent(AttributeValueChangedEvent data);
    }

    /// <summary>
    /// The service with event callbacks, over a duplex (NetTcp) channel.
    /// </summary>
    [ServiceContract(Namespace = "http://www.selvano.com/ns/", CallbackContract = typeof(IServiceCallback), SessionMode = SessionMode.Required)]
    public interface IDuplexService : IService
    {
    }

    /// <summary>
    /// The service core as the workflow manager and its activities call it; an empty session id means the script user's.
    /// </summary>
    public interface IWebServiceCore
    {
        /// <summary>
        /// Returns an IService, so code that holds only the core can still call the client-facing
        /// operations.
        /// </summary>
        IService GetClient();
        /// <summary>
        /// Subscribers are the same IServiceCallback that duplex clients implement, so an
        /// in-process object can receive the same ObjectsChangedEvent and
        /// AttributeValueChangedEvent calls.
        /// </summary>
        void AddEventSubscriber(IServiceCallback callback);
        void RemoveEventSubscriber(IServiceCallback callback);
        /// <summary>
        /// Reports its outcome as a bool. isBodyHtml defaults to true, so a plain-text body must
        /// pass false explicitly, and extraHeaders may be left null.
        /// </summary>
        bool SendEmail(string from, string replyTo, string to, string toCc, string toBcc, string subject, string body, bool isBodyHtml = true, StringDictionary extraHeaders = null);
        /// <summary>
        /// Each write member mirrors its IService counterpart with triggeringUserId inserted after
        /// the session id. GetUserIdForSessionId returns the int user id for a session id, the same
        /// type these members take as triggeringUserId.
        /// </summary>
        string CreateObject(string sessionId, int triggeringUserId, string namespaceId, string objectTypeName, string name, string parentIds, string[][] attributes, string options);
        string CreateCopy(string sessionId, int triggeringUserId, string objectIds, string parentIds, string[][] attributes, string options);
        void SetAttributes(string sessionId, int triggeringUserId, string objectIds, string[][] attributes, string options);
        void SetBinaryData(string sessionId, int triggeringUserId, string objectIds, string attribute, BinaryData value, string options);
        void ModifyReference(string sessionId, int triggeringUserId, string objectIds, string referenceAttribute, string targetObjectIds, string options);
        string PerformObjectOperation(string sessionId, int triggeringUserId, string objectId, string operation, string options);
        void DeleteObject(string sessionId, int triggeringUserId, string objectIds, string options);
        int GetUserIdForSessionId(string sessionId);
    }

    public interface IWorkflowManager
    {
        /// <summary>
        /// Receives the IWebServiceCore. The manager's own write members below drop the session id
        /// that the core's versions take, and take attributes as a string dictionary instead of a
        /// jagged string array.
        /// </summary>
        bool Initialize(IWebServiceCore service);
        IService GetWebServiceClient();
        IWebServiceCore GetWebServiceCore();
        string CreateWorkflowTicket(string sessionId, int triggeringUserId, string targetId, string workflowId, string options);
        /// <summary>
        /// These members report their outcome as an ErrorCode value rather than by fault. Here
        /// ticket and workflow ids are ints, while CreateWorkflowTicket and the style members use
        /// string ticket ids.
        /// </summary>
        ErrorCode TriggerWorkflow(int triggeringUserId, int ticketId, string parameter);
        ErrorCode OnWorkflowLoaded(int workflowId, string symbol, int flags, string definition, string ticketIds, string boundToTypes, string status, string targetSettings);
        ErrorCode OnWorkflowUnloaded(int workflowId);
        ErrorCode OnWorkflowTicketLoaded(int ticketId, int workflowId, string targetId, string status, string targetSettings);
        ErrorCode OnWorkflowTicketUnloaded(int ticketId);
        void AddStyleForAttribute(int triggeringUserId, string ticketId, string attribute, string styleName);
        void RemoveStyleForAttribute(int triggeringUserId, string ticketId, string attribute, string styleName);
        IEnumerable<string> GetActiveStylesForAttribute(string ticketId, string attribute);
        string GetWorkflowTicketForObject(int triggeringUserId, string objectId, string workflowSymbol, bool createIfNotFound);
        void SetAttributeValues(int triggeringUserId, string objectId, IDictionary<string, string> values, string options);
        string CreateObject(int triggeringUserId, string namespaceId, string objectTypeName, string name, string parentIds, IDictionary<string, string> attributes, string options);
        string CreateCopy(int triggeringUserId, string objectIds, string parentIds, IDictionary<string, string> attributes, string options);
        void DeleteObject(int triggeringUserId, string objectIds, string options);
        void SetBinaryData(int triggeringUserId, string objectIds, string attribute, BinaryData value, string options);
        void ModifyReference(int triggeringUserId, string objectIds, string referenceAttribute, string targetObjectIds, string options);
    }

    /// <summary>
    /// What a running workflow hands its activities as the argument "Context".
    /// </summary>
    public interface IWorkflowContext
    {
        IWorkflowManager GetManager();
        int GetUserId();
        string GetTicketId();
        /// <summary>
        /// Takes options by ref, so the caller's own variable is replaced with the amended text.
        /// The caller must pass a variable, not a literal.
        /// </summary>
        void AddOriginToOptions(ref string options);
    }

    public interface IPowerPointGenerator
    {
        /// <summary>
        /// Every member mirrors a PowerPoint operation of IService, with the service and session
        /// passed in explicitly. PreviewImage corresponds to PowerPointGetPreviewImageAsStream, and
        /// SlideAmount to PowerPointGetSlideAmount.
        /// </summary>
        string[] GetObjectIds(IService svc, string sessionId);
        void AddSlides(IService svc, string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options);
        bool IsBinaryValidFile(IService svc, string sessionId, string slideshowId);
        int SlideAmount(IService svc, string sessionId, string slideshowId);
        Stream PreviewImage(IService svc, string sessionId, string slideshowId, int slideIdx);
        void EmptySlideshow(IService svc, string sessionId, string slideshowId);
        void RemoveSlides(IService svc, string sessionId, string slideshowId, int[] slideList);
        void MoveSlides(IService svc, string sessionId, string slideshowId, int[] slideList, int targetIdx);
        void AppendSlideshows(IService svc, string sessionId, string toSlideshowId, string fromSlideshowId);
    }
}

namespace Selvano.WebServices.BaseInterface.Model
{
    using System;
    using System.ServiceModel;

    public interface IWordReportManager
    {
        /// <summary>
        /// Init is the only member that receives the service, session, log file name and template.
        /// IService.GenerateWordReport takes the same session and template ids.
        /// </summary>
        void Init(IService service, string sessionId, string logFileName, string templateId);
        Tuple<string, string> GetAuthor();
        Dictionary<string, string> GetPublishers();
        /// <summary>
        /// Returns the same string type that RemoveOldReports takes, so the value can be passed on
        /// unchanged.
        /// </summary>
        string GetReportsToRemove();
        bool GetIsPublishedForEachUserSeparately();
        /// <summary>
        /// Generates for one publisher per call and reports success as a bool, the same type that
        /// UpdateStatus takes.
        /// </summary>
        bool Generate(string publisher);
        void UpdateStatus(bool success);
        void RemoveOldReports(string reportsToRemove);
    }

    public interface IServiceHostRegistration
    {
        /// <summary>
        /// Takes ServiceHostBase rather than ServiceHost, so any WCF host type can be registered.
        /// </summary>
        void RegisterServiceHost(ServiceHostBase host);
    }
}
