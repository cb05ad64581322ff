/*
 * Exposes the back-end object store, query engine, slideshow generator, workflow and report
 * managers as service operations. Each public operation wraps its work in
 * ExceptionHandlers.ExceptionCatcher under a "CoreService.<name>" label and forwards to
 * WasCoreInterface, Query.Manager, WebServiceCore.Instance or a Utilities manager instance.
 * Session handling is shared state: ValidateSessionId caches the first non-empty session in
 * wasSessionId and reuses it for later calls. If no session was supplied, it authenticates from
 * the caller's identity, which GetUserLogon reads from the request. Authenticate and
 * AuthenticateAndCheckLicense replace that cached session, and LogOff and Dispose release it. A
 * static subscriber list lets TriggerOnObjectsChanged and TriggerOnAttributeValueChanged fan
 * events out to registered callbacks on thread-pool threads.
 */
namespace Selvano.WebServices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;
    using System.Xml;
    using System.Xml.Linq;
    using System.IO;
    using System.Globalization;
    using System.Collections.Specialized;
    using System.Web;
    using System.Threading;
    using System.Net;
    using Selvano.Utils;
    using Selvano.WebServices.BaseInterface;
    using Selvano.WebServices.BaseInterface.Objects;
    using Selvano.WebServices.BaseInterface.Constant;
    using Selvano.WebServices.BaseInterface.Events;
    using Selvano.WebServices.Query;

    /// <summary>
    /// Instance fields bind one service object to one back-end session across its calls, while the
    /// static Subscribers list is shared by every instance in the process.
    /// </summary>
    public class CoreService : IDisposable, IService
    {
        /// <summary>
        /// Every read and write of this list takes a lock on the list itself, in AddSubscriber,
        /// RemoveSubscriber and TriggerEvent. Entries leave it when a callback throws or its
        /// channel is no longer Opened.
        /// </summary>
        protected static readonly List<IServiceCallback> Subscribers = new List<IServiceCallback>();
        /// <summary>
        /// Keep track of the state for the session which called this service object.
        /// We'll dispose the session object on service object dispose.
        /// </summary>
        private readonly string serviceSessionId;
        /// <summary>
        /// Keep track of the session Id being used within this service.
        /// If it wasn't set at the call of the service method, use the
        /// session ID of the service object.
        /// </summary>
        private string wasSessionId;

        /// <summary>
        /// Protected, so only derived service classes construct it. Outside a WCF operation
        /// serviceSessionId stays null, and Dispose then never calls LogOff.
        /// </summary>
        protected CoreService()
        {
            // Keep track of the session context Id
            if (OperationContext.Current != null)
                this.serviceSessionId = OperationContext.Current.SessionId;
        }

        /// <summary>
        /// Setting this before any operation pre-seeds the session: ValidateSessionId takes a
        /// caller's sessionId only while wasSessionId is empty, so a value set here wins over later
        /// arguments.
        /// </summary>
        public string SessionId { get { return this.wasSessionId; } set { this.wasSessionId = value; } }

        /// <summary>
        /// Release object resources.
        /// </summary>
        public void Dispose()
        {
            // LogOff runs only when both a WCF session was captured at construction and a back-end
            // session exists. LogOff clears wasSessionId, so a second Dispose finds it empty and
            // skips the call.
            ExceptionHandlers.ExceptionCatcher("CoreService.Dispose", delegate
            {
                /*
                 * Note that WCF doesn't call dispose or concurrent calls
                 * might occur.
                 */
                // Log off session
                if (!string.IsNullOrEmpty(this.serviceSessionId) && !string.IsNullOrEmpty(this.wasSessionId))
                {
                    // The back-end session, not the WCF session id, is what gets logged off;
                    // serviceSessionId only acts as a flag that the object lived inside a WCF
                    // session.
                    this.LogOff(this.wasSessionId);
                }
                // Suppress any finalise call
                GC.SuppressFinalize(this);
            });
        }

        #region Public Methods

        /// <summary>
        /// Release the authentication for the session.
        /// </summary>
        public virtual void LogOff(string sessionId)
        {
            // ValidateSessionId prefers the cached session, so with wasSessionId "A" a call
            // LogOff("B") logs off "A". With both empty, it first authenticates from the request
            // identity and then logs that session off.
            ExceptionHandlers.ExceptionCatcher("CoreService.LogOff", delegate
            {
                WasCoreInterface.LogOff(this.ValidateSessionId(sessionId));
                // Clearing the cache lets the next call re-validate with its own argument.
                // GenerateWordReport relies on this to log off one temporary session after
                // another, and Dispose relies on it to skip a session already released.
                this.wasSessionId = null;
            });
        }

        /// <summary>
        /// Return type contains the string content and MIME content type.
        /// </summary>
        /// <remarks>
        /// This method is useful when the consumer handles the content.
        /// <para>The call for the attribute is in the format getattrvalueasxml(in <paramref name="options"/>.</para>
        /// </remarks>
        public BinaryData GetBinaryData(string sessionId, string objectId, string attribute, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.GetBinaryData", delegate
            {
                // The attribute and options strings go through to Query.Manager unchanged. Only
                // the session is resolved here.
                return Query.Manager.GetBinaryData(this.ValidateSessionId(sessionId), objectId, attribute, options);
            });
        }

        /// <summary>
        /// Return type contains the binary content. Content type is set in the
        /// <see cref="WebOperationContext"/>.
        /// </summary>
        /// <remarks>
        /// This method is useful when the service itself outputs the content in HTML.
        /// <para>The call for the attribute is in the format getattrvalueasxml(in <paramref name="options"/>.</para>
        /// </remarks>
        public Stream GetBinaryDataAsStream(string sessionId, string objectId, string attribute, string options)
        {
            // Session validation and the query happen inside GetBinaryData, so this method only
            // adapts the result to a stream.
            return ExceptionHandlers.ExceptionCatcher("CoreService.GetBinaryDataAsStream", delegate
            {
                BinaryData result = this.GetBinaryData(sessionId, objectId, attribute, options);
                // The header is set only when running under a web endpoint; other bindings get the
                // bytes without a content type.
                if (WebOperationContext.Current != null)
                    WebOperationContext.Current.OutgoingResponse.ContentType = result.MimeType;
                // The stream wraps the result's byte array and starts at position zero, so the
                // framework can write it out without rewinding.
                return new MemoryStream(result.Content);
            });
        }

        /// <summary>
        /// Return type contains the string content and MIME content type.
        /// </summary>
        /// <remarks>
        /// This method is useful when the consumer handles the content.
        /// </remarks>
        public BinaryData GetGraph(string sessionId, string objectId, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.GetGraph", delegate
            {
                // The options string is both embedded in the call and passed on as options. For
                // example, options "width=400" gives the attribute "graph(width=400)".
                string attribute = "graph(" + options + ")";
                return this.GetBinaryData(sessionId, objectId, attribute, options);
            });
        }

        /// <summary>
        /// Return type contains the binary content. Content type is set in the
        /// <see cref="WebOperationContext"/>.
        /// </summary>
        /// <remarks>
        /// This method is useful when the service itself outputs the content in HTML.
        /// </remarks>
        public Stream GetGraphAsStream(string sessionId, string objectId, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.GetGraphAsStream", delegate
            {
                // GetGraph builds the graph attribute and validates the session. This method only
                // sets the MIME type and wraps the bytes.
                BinaryData result = this.GetGraph(sessionId, objectId, options);
                if (WebOperationContext.Current != null)
                    WebOperationContext.Current.OutgoingResponse.ContentType = result.MimeType;
                return new MemoryStream(result.Content);
            });
        }

        /// <summary>
        /// Throws faultcontract if PowerPoint is not licensed.
        /// </summary>
        private static void CheckPowerPointLicense()
        {
            // Every slideshow operation below calls this first, so nothing reaches
            // Utilities.PowerPointGeneratorInstance when the FeatureLicense.PowerPointGenerator
            // key is missing from Utilities.LicensedFeatures.
            if (!Utilities.LicensedFeatures.ContainsKey(FeatureLicense.PowerPointGenerator))
            {
                // The failure is raised with Warning severity rather than as an error.
                throw SelvanoException.Make(ExceptionSeverity.Warning, "PowerPoint export not licensed");
            }
        }

        /// <summary>
        /// Get valid IDs for SELVANO WAS objects which can currently be added as slides.
        /// </summary>
        public string[] PowerPointGetObjectIds(string sessionId)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointGetObjectIds", delegate
            {
                CheckPowerPointLicense();
                // This service instance is passed along with the raw sessionId, so the generator
                // can call back into it and share its cached session state.
                return Utilities.PowerPointGeneratorInstance.GetObjectIds(this, sessionId);
            });
        }

        /// <summary>
        /// Add slides to a slideshow
        /// Objects must be in a format accepted by PowerPointGetObjectIds
        /// Types are the type of representation to be generated
        /// Accepted values: 'graph_ppt' = graph in ppt format
        ///                  'graph_img' = graph in image format
        ///                  'editabletable' = editable table
        /// Options vary by representation. Accepted options:
        ///   Graph:
        ///     Navigator=On/off
        ///     VisibleTags= (comma-separated list of numeric object type codes)
        ///     NumberOfElements=X,Y where X=column and Y=row
        ///     NamedParameters= ([NAME]VALUE);[NAME]VALUE...;[NAME]VALUE True/False indicating if navigator or other objects shouldn't be shown
        ///     
        /// </summary>
        public void PowerPointAddSlides(string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointAddSlides", delegate
            {
                CheckPowerPointLicense();
                // objects, types and options are parallel arrays as described in the summary; they
                // go to the generator as given.
                Utilities.PowerPointGeneratorInstance.AddSlides(this, sessionId, slideshowId, templateId, objects, types, options);
            });
        }

        /// <summary>
        /// Check that the powerpoint is valid.
        /// </summary>
        public bool PowerPointIsBinaryValidFile(string sessionId, string slideshowId)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointIsBinaryValidFile", delegate
            {
                CheckPowerPointLicense();
                // Only the licence is checked here. Session handling is left to the generator
                // through the passed service instance.
                return Utilities.PowerPointGeneratorInstance.IsBinaryValidFile(this, sessionId, slideshowId);
            });
        }

        /// <summary>
        /// Get amount of slides in a SELVANO WAS powerpoint
        /// </summary>
        public int PowerPointGetSlideAmount(string sessionId, string slideshowId)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointGetSlideAmount", delegate
            {
                CheckPowerPointLicense();
                // Returns the generator's count as is.
                return Utilities.PowerPointGeneratorInstance.SlideAmount(this, sessionId, slideshowId);
            });
        }

        /// <summary>
        /// Return type contains the binary content. Content type is set in the
        /// <see cref="WebOperationContext"/>.
        /// </summary>
        public Stream PowerPointGetPreviewImageAsStream(string sessionId, string slideshowId, int slideIndex)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointGetPreviewImageAsStream", delegate
            {
                CheckPowerPointLicense();
                // The PNG content type is set before the generator runs, whatever the generator
                // then returns.
                if (WebOperationContext.Current != null)
                    WebOperationContext.Current.OutgoingResponse.ContentType = "image/png";
                return Utilities.PowerPointGeneratorInstance.PreviewImage(this, sessionId, slideshowId, slideIndex);
            });
        }

        /// <summary>
        /// Empty slideshow.
        /// </summary>
        public void PowerPointEmptySlideshow(string sessionId, string slideshowId)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointEmptySlideshow", delegate
            {
                CheckPowerPointLicense();
                // Clears the slideshow through the generator after the licence check.
                Utilities.PowerPointGeneratorInstance.EmptySlideshow(this, sessionId, slideshowId);
            });
        }

        /// <summary>
        /// Get pptx binary data as stream directly from wbsummary file.
        /// </summary>
        public Stream PowerPointGetSlideshowAsStream(string sessionId, string slideshowId)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointGetSlideshowAsStream", delegate
            {
                CheckPowerPointLicense();

                // The MIME type and download flag are chosen below from whether the stored
                // slideshow has any content.
                string mimeType;
                bool download = false;
                // The "slideshow" attribute is read through GetBinaryDataAsStream, which already
                // sets the content type to the stored MIME type. The assignment further down
                // overwrites it.
                Stream ms = this.GetBinaryDataAsStream(sessionId, slideshowId, "slideshow", string.Empty);
                // Zero length means there is no stored presentation, so a small XML error document
                // is returned in its place.
                if (ms.Length == 0)
                {
                    ms = new MemoryStream();
                    string error = "<error><message>Presentation not generated or generated presentation timed out.</message></error>";
                    // The literal holds only ASCII characters, so casting each char to one byte
                    // reproduces the text exactly.
                    foreach (char b in error)
                        ms.WriteByte((byte)b);
                    // The stream is rewound after writing; without this the response body would be
                    // read from the end and come out empty.
                    ms.Seek(0, SeekOrigin.Begin);
                    mimeType = "text/xml";
                }
                else
                {
                    // A non-empty result is served as a presentation file and marked for download.
                    mimeType = "application/vnd.ms-powerpoint.presentation.12";
                    download = true;
                }

                if (WebOperationContext.Current != null)
                {
                    WebOperationContext.Current.OutgoingResponse.ContentType = mimeType;
                    // The single-string Add overload of the header collection parses "name:
                    // value", so the attachment header and file name go out as written.
                    if (download)
                        WebOperationContext.Current.OutgoingResponse.Headers.Add("Content-Disposition: attachment; filename=selvano.pptx");
                }
                return ms;
            });
        }


        /// <summary>
        /// Remove slides in range from slideshow
        /// Index starts from 0
        /// </summary>
        public void PowerPointRemoveSlides(string sessionId, string slideshowId, int[] slideList)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointRemoveSlides", delegate
            {
                CheckPowerPointLicense();
                // slideList holds zero-based slide indexes, passed unchanged.
                Utilities.PowerPointGeneratorInstance.RemoveSlides(this, sessionId, slideshowId, slideList);
            });
        }

        /// <summary>
        /// Move slides in range from slideshow
        ///   Index starts from 0
        ///   targetIdx is index for first removed slide
        /// </summary>
        public void PowerPointMoveSlides(string sessionId, string slideshowId, int[] slideList, int targetIdx)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointMoveSlides", delegate
            {
                CheckPowerPointLicense();
                // targetIdx and slideList are zero-based and interpreted by the generator.
                Utilities.PowerPointGeneratorInstance.MoveSlides(this, sessionId, slideshowId, slideList, targetIdx);
            });
        }

        /// <summary>
        /// Append slides from fromSlideshowId to to toSlideshowId.
        /// </summary>
        public void PowerPointAppendSlideshows(string sessionId, string toSlideshowId, string fromSlideshowId)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.PowerPointAppendSlideshows", delegate
            {
                CheckPowerPointLicense();
                // The order of the two slideshow ids matters: slides from fromSlideshowId are
                // appended to toSlideshowId.
                Utilities.PowerPointGeneratorInstance.AppendSlideshows(this, sessionId, toSlideshowId, fromSlideshowId);
            });
        }

        /// <summary>
        /// Returns no BinaryData type if attribute value isn't binary.
        /// Value is returned in string using standard .Net
        /// formatting (culture = neutral, seperators are '.', time is
        /// rounded at seconds).
        /// </summary>
        /// <remarks>
        /// Call must reference an attribute value which returns typecode
        /// "s" in stored format.
        /// <para>The call for the attribute is in the format getattrvaluestring(in <paramref name="options"/>.</para>
        /// </remarks>
        public string GetAttributeAsString(string sessionId, string objectId, string attribute, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.GetAttributeAsString", delegate
            {
                // Formatting and the typecode requirement are handled by Query.Manager; this
                // method resolves the session.
                return Query.Manager.GetAttributeAsString(this.ValidateSessionId(sessionId), objectId, attribute, options);
            });
        }

        /// <summary>
        /// Calls Scripting ObjectMethod_PerformOperation in a transactional context.
        /// </summary>
        /// <param name="sessionId">The <paramref name="options"/> must contain a valid, logged session ID.</param>
        public string PerformObjectOperation(string sessionId, string objectId, string operation, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.PerformObjectOperation", delegate
            {
                // The operation name and options go to WebServiceCore unchanged, with the
                // validated session.
                return WebServiceCore.Instance.PerformObjectOperation(this.ValidateSessionId(sessionId), 0, objectId, operation, options);
            });
        }

        /// <summary>
        /// Returns no BinaryData type if attribute value isn't binary.
        /// Value is returned in string using standard .Net
        /// formatting (culture = neutral, seperators are '.', time is
        /// rounded at seconds). Note that the replyvalues option is always
        /// set in addition to <paramref name="options"/>.
        /// </summary>
        /// <remarks>
        /// The <paramref name="attributes"/> must be a set of comma/space separated calls
        /// as such that could be passed to calls GetAttributesAsString
        /// <para>Call must reference an attribute value which returns typecode
        /// "s" in stored format. You can request multiple attributes
        /// by separating the calls with comma or space.</para>
        /// <para>The call for the attribute is in the format getattrvaluestring(in <paramref name="options"/>.</para>
        /// </remarks>
        public IEnumerable<KeyValuePair<string, string>> GetAttributesAsStringDictionary(string sessionId, string objectId, string attributes, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.GetAttributesAsStringDictionary", delegate
            {
                // The attributes string may hold several calls separated by commas or spaces, and
                // it is passed as one string.
                return Query.Manager.GetAttributesAsStringDictionary(this.ValidateSessionId(sessionId), objectId, attributes, options);
            });
        }

        /// <summary>
        /// Returns portal url address for the given object.
        /// </summary>
        public string GetPortalUrl(string sessionId, string objectId, string viewName, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.GetPortalUrl", delegate
            {
                // The view name is placed inside quotes unchanged. For example, viewName Main
                // gives portalurl(viewname="Main").
                string attribute = string.Format(CultureInfo.InvariantCulture, "portalurl(viewname=\"{0}\")", viewName);
                // The URL is read as a string attribute of the object through the same query path
                // as GetAttributeAsString.
                return Query.Manager.GetAttributeAsString(this.ValidateSessionId(sessionId), objectId, attribute, options);
            });
        }

        /// <summary>
        /// Queries objects from a root query and returns result set as xml string.
        /// </summary>
        /// <remarks>
        /// Criteria can be used to evaluate additional conditions for the objects
        /// returned
        /// <para>if the criteria isn't valid, all objects are returned</para>
        /// <para>The query and criteria is in the format 
        /// [number/code]:[expression]. <c>code/number</c> is a typecode code or 
        /// SelvanoObject Id (a literal number which wasn't a code) and expression is
        /// a valid child calls for the root call. The root call is set in the
        /// <paramref name="query"/> or, if the query is empty and the service
        /// is able to verify, the sessionId instancequery call.</para>
        /// </remarks>
        public string QueryObjectsAsXml(string sessionId, string query, string criteria, string sortBy, string attributes, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.QueryObjectsAsXml", delegate
            {
                // Query, criteria, sort and attribute lists are all interpreted by Query.Manager;
                // the result is serialised below.
                ResultSetHierarchy result = Query.Manager.QueryObjects(this.ValidateSessionId(sessionId), query, criteria, sortBy, attributes, options);

                // The XML is built in memory in an XDocument and returned as text.
                XDocument retDoc = new XDocument();
                // The using block matters: an XDocument writer commits its content when closed, so
                // ToString before disposal could miss nodes.
                using (System.Xml.XmlWriter writer = retDoc.CreateWriter())
                {
                    // This XmlWriter is the wrapper type built over the System.Xml writer, which
                    // is why the inner writer is spelled out with its full name.
                    XmlWriter ew = new XmlWriter(writer);
                    ew.WriteStartDocument();
                    // The root element is named ResultSetHierarchy; WriteToWriter writes the
                    // result beneath it.
                    ew.WriteStartElement("ResultSetHierarchy");
                    result.WriteToWriter(ew);
                    // WriteEndDocument closes the root element and any elements still open.
                    ew.WriteEndDocument();
		        }

                // XDocument.ToString emits the indented element tree without an XML declaration.
                return retDoc.ToString();
            });
        }

        /// <summary>
        /// Queries objects from a root query and returns result set as
        /// SELVANO object specified result set. The XML from the Query.Manager
        /// is parsed into the method return variable using ElementWriter.
        /// </summary>
        /// <remarks>
        /// Criteria can be used to evaluate additional conditions for the objects
        /// returned
        /// <para>if the criteria isn't valid, all objects are returned</para>
        /// <para>The query and criteria is in the format 
        /// [number/code]:[expression]. <c>code/number</c> is a typecode code or 
        /// SelvanoObject Id (a literal number which wasn't a code) and expression is
        /// a valid child calls for the root call. The root call is set in the
        /// <paramref name="query"/> or, if the query is empty and the service
        /// is able to verify, the sessionId instancequery call.</para>
        /// </remarks>
        public ResultSet QueryObjects(string sessionId, string query, string criteria, string sortBy, string attributes, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.QueryObjects", delegate
            {
                // The query runs exactly as in QueryObjectsAsXml; only the writer differs.
                ResultSetHierarchy result = Query.Manager.QueryObjects(this.ValidateSessionId(sessionId), query, criteria, sortBy, attributes, options);

                // ElementWriter receives the same write sequence as the XML writer but builds a
                // ResultSet object, so both methods give the same data in two shapes.
                ElementWriter ew = new ElementWriter();
                ew.WriteStartDocument();
                ew.WriteStartElement("ResultSetHierarchy");
                result.WriteToWriter(ew);
                ew.WriteEndDocument();

                // ResultSet is read only after WriteEndDocument, once every element has been
                // closed.
                return ew.ResultSet;
            });
        }

        /// <summary>
        /// Queries objects from a root query and returns result set.
        /// </summary>
        /// <remarks>
        /// Criteria can be used to evaluate additional conditions for the objects
        /// returned
        /// <para>if the criteria isn't valid, all objects are returned</para>
        /// <para>The query and criteria is in the format 
        /// [number/code]:[expression]. <c>code/number</c> is a typecode code or 
        /// SelvanoObject Id (a literal number which wasn't a code) and expression is
        /// a valid child calls for the root call. The root call is set in the
        /// <paramref name="query"/> or, if the query is empty and the service
        /// is able to verify, the sessionId instancequery call.</para>
        /// </remarks>
        public IEnumerable<string> QueryObjectIds(string sessionId, string query, string criteria, string sortBy, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.QueryObjectIds", delegate
            {
                // Returns only the ids, without writing the result hierarchy.
                return Query.Manager.QueryObjectIds(this.ValidateSessionId(sessionId), query, criteria, sortBy, options);
            });
        }

        /// <summary>
        /// Create an object with the given type under the given parent objects.
        /// If new, non-blank, name isn't passed it is passed in parent call
        /// </summary>
        /// <remarks>
        /// Could not automate this call like the others.
        /// </remarks>
        public string CreateObject(string sessionId, string namespaceId, string objectTypeName, string name, string parentIds, string[][] attributes, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.CreateObject", delegate
            {
                // The name, parent ids and attribute rows are forwarded to WebServiceCore.Instance
                // after session validation.
                return WebServiceCore.Instance.CreateObject(this.ValidateSessionId(sessionId), 0, namespaceId, objectTypeName, name, parentIds, attributes, options);
            });
        }

        /// <summary>
        /// Create copy of existing objects to given parent objects.
        /// Attributes are set for the objects from Attributes parameter and from
        /// options if some options are defined.
        /// </summary>
        /// <remarks>
        /// New object is returned.
        /// </remarks>
        public string CreateCopy(string sessionId, string objectIds, string parentIds, string[][] attributes, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.CreateCopy", delegate
            {
                // objectIds and parentIds are forwarded as single strings; WebServiceCore
                // interprets them.
                return WebServiceCore.Instance.CreateCopy(this.ValidateSessionId(sessionId), 0, objectIds, parentIds, attributes, options);
            });
        }

        /// <summary>
        /// Create a workflow ticket from target objects
        /// </summary>
        public string CreateWorkflowTicket(string sessionId, string targetId, string workflowId, string options)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.CreateObject", delegate
            {
                // The licence is checked before the manager's presence, so an unlicensed
                // installation always gets the licence warning, even when the manager is not
                // initialised.
                if (!Utilities.LicensedFeatures.ContainsKey(FeatureLicense.Workflow))
                    throw SelvanoException.Make(ExceptionSeverity.Warning, "Workflow not licensed");

                // The session is validated only once a manager exists; otherwise the call fails
                // without touching session state.
                if (Utilities.WorkflowManagerInstance != null)
                    return Utilities.WorkflowManagerInstance.CreateWorkflowTicket(this.ValidateSessionId(sessionId), 0, targetId, workflowId, options);
                else
                    throw SelvanoException.Make("Unable to create workflow ticket since workflow manager is not initialized.");
            });
        }

        /// <summary>
        /// Delete object(s) as identified by a valid delete operation.
        /// </summary>
        public void DeleteObject(string sessionId, string objectIds, string options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.DeleteObject", delegate
            {
                // Deletion goes through WebServiceCore with the validated session.
                WebServiceCore.Instance.DeleteObject(this.ValidateSessionId(sessionId), 0, objectIds, options);
            });
        }

        /// <summary>
        /// Add one or more target objects to objects o given reference attribute.
        /// </summary>
        public void AddReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.AddReference", delegate
            {
                // The flag is appended to the caller's options. "x=1" becomes
                // "x=1,AddReference=true", and null or empty options become just
                // "AddReference=true".
                if (!string.IsNullOrEmpty(options))
                    options += ",";
                options += "AddReference=true";
                // Adding and removing share ModifyReference; only the appended flag tells them
                // apart.
                WebServiceCore.Instance.ModifyReference(this.ValidateSessionId(sessionId), 0, objectIds, referenceAttribute, targetObjectIds, options);
            });
        }

        /// <summary>
        /// Remove one or more target objects from objects o given reference attribute.
        /// </summary>
        public void RemoveReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.RemoveReference", delegate
            {
                // Same appending as AddReference. "x=1" becomes "x=1,RemoveReference=true".
                if (!string.IsNullOrEmpty(options))
                    options += ",";
                options += "RemoveReference=true";
                // Identical to AddReference except for the flag.
                WebServiceCore.Instance.ModifyReference(this.ValidateSessionId(sessionId), 0, objectIds, referenceAttribute, targetObjectIds, options);
            });
        }

        /// <summary>
        /// Returns false if the attribute value is binary.
        /// With strings it returns true if the value is successfully set.
        /// </summary>
        /// <remarks>
        /// <para>The value which is set is in the format setattrvaluexml(in <paramref name="options"/>.</para>
        /// </remarks>
        public void SetAttribute(string sessionId, string objectIds, string attribute, string value, string options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.SetAttribute", delegate
            {
                // The validated session replaces the argument so that the transaction and the
                // write below use the same session.
                sessionId = this.ValidateSessionId(sessionId);

                // The write runs inside a transaction proxy opened with the caller's options.
                using (TransactionProxy tp = new TransactionProxy(sessionId, options, 0))
                {
                    WasCoreInterface.SetAttributeValue(sessionId, objectIds, attribute, value, options);
                    // Commit is reached only after SetAttributeValue returns. If it throws, the
                    // proxy is disposed without Commit.
                    tp.Commit();
                }
            });
        }

        /// <summary>
        /// Returns false if the attribute value is binary.
        /// With strings it returns true if the value is successfully set.
        /// </summary>
        /// <remarks>
        /// <para>The value which is set is in the format setattrvaluexml(in <paramref name="options"/>
        /// for the given attribute.</para>
        /// </remarks>
        public void SetAttributes(string sessionId, string objectIds, string[][] attributes, string options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.SetAttributes", delegate
            {
                // Each attribute row is applied by WebServiceCore under the validated session.
                WebServiceCore.Instance.SetAttributes(this.ValidateSessionId(sessionId), 0, objectIds, attributes, options);
            });
        }

        /// <summary>
        /// Method to set scorecard measure values for a model
        /// which id's are specified by ScorecardSymbol, MeasureSymbol
        /// and Date of the period.
        /// </summary>
        /// <remarks>
        /// values (string[]) must be in
        /// 1. measure symbol
        /// 2. scorecard symbol
        /// 3. series symbol
        /// 4. date of the period in short format (yyyy-MM-dd HH).
        /// 5. the actual value to set
        /// </remarks>
        public void SetSCMeasureValuesForModel(string sessionId, string model, string[][] values, string options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.SetSCMeasureValuesForModel", delegate
            {
                // The session is resolved even when there are no rows, so an empty call still
                // authenticates or reuses the cached session.
                sessionId = this.ValidateSessionId(sessionId);
                // An empty array returns before any model lookup or transaction is opened.
                if (values.Length == 0)
                    return;

                // The model is looked up by name on the "SC" object. For example, model Sales
                // gives model(name="Sales").
                string attribute = string.Format(CultureInfo.InvariantCulture, "model(name=\"{0}\")", model);
                string modelId = Query.Manager.GetAttributeAsString(sessionId, "SC", attribute, options);
                // An empty id means no model matched, and the whole call fails before any
                // transaction is opened.
                if (string.IsNullOrEmpty(modelId))
                    throw SelvanoException.Make(string.Format(CultureInfo.InvariantCulture, "Unable to find model with name: {0}", model));

                // All rows share one transaction. Commit is reached only after every row is
                // written, and any invalid row throws out of the using block first.
                using (TransactionProxy tp = new TransactionProxy(sessionId, options, 0))
                {
                    foreach (string[] row in values)
                    {
                        // Each row must have exactly five columns: [0] measure symbol, [1]
                        // scorecard symbol, [2] series symbol, [3] period date, [4] value.
                        if (row.Length != 5)
                            throw SelvanoException.Make(string.Format(CultureInfo.InvariantCulture, "Illegal number of columns ({0}, expected 5) in a value row.", row.Length));

                        // The scorecard symbol comes from column 1 and the measure symbol from
                        // column 0. Row {"M1","SC1","Actual",d,"42"} gives
                        // measure(scorecardsymbol="SC1", measuresymbol="M1").
                        attribute = string.Format(CultureInfo.InvariantCulture, "measure(scorecardsymbol=\"{0}\", measuresymbol=\"{1}\")", row[1], row[0]);
                        string measureId = Query.Manager.GetAttributeAsString(sessionId, modelId, attribute, options);
                        if (string.IsNullOrEmpty(measureId))
                            throw SelvanoException.Make(string.Format(CultureInfo.InvariantCulture, "Unable to find measure with scorecard symbol {0} and measure symbol {1}.", row[1], row[0]));

                        // The date string from column 3 is inserted as given; no parsing or
                        // reformatting happens here.
                        attribute = string.Format(CultureInfo.InvariantCulture, "measure.periodlevel.period(date=\"{0}\")", row[3]);
                        string periodId = Query.Manager.GetAttributeAsString(sessionId, measureId, attribute, options);
                        if (string.IsNullOrEmpty(periodId))
                            throw SelvanoException.Make(string.Format(CultureInfo.InvariantCulture, "Unable to find period for date {0}.", row[3]));

                        // The value attribute combines the series symbol with the resolved period
                        // id, not the date. The value from column 4 is then written on the
                        // measure.
                        attribute = string.Format(CultureInfo.InvariantCulture, "measure.value(series=\"{0}\", period=\"{1}\")", row[2], periodId);
                        WasCoreInterface.SetAttributeValue(sessionId, measureId, attribute, row[4], options);
                    }
                    tp.Commit();
                }
            });
        }

        /// <summary>
        /// Method to set scorecard measure values to a measure
        /// which id's are specified by Series Symbol and Date of the period.
        /// </summary>
        /// <remarks>
        /// values (string[]) must be in
        /// 1. series symbol
        /// 2. date of the period in short format (yyyy-MM-dd HH).
        /// 3. the actual value to set
        /// </remarks>
        public void SetSCMeasureValuesForMeasure(string sessionId, string measureId, string[][] values, string options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.SetSCMeasureValuesForMeasure", delegate
            {
                // The session is validated before the empty check, as in
                // SetSCMeasureValuesForModel.
                sessionId = this.ValidateSessionId(sessionId);
                if (values.Length == 0)
                    return;

                // One transaction covers every row, and Commit follows only when all rows succeed.
                using (TransactionProxy tp = new TransactionProxy(sessionId, options, 0))
                {
                    foreach (string[] row in values)
                    {
                        // Rows must have exactly three columns: [0] series symbol, [1] period
                        // date, [2] value.
                        if (row.Length != 3)
                            throw SelvanoException.Make(string.Format(CultureInfo.InvariantCulture, "Illegal number of columns ({0}, expected 3) in a value row.", row.Length));

                        // The period is resolved on the given measure from the date in column 1.
                        string attribute = string.Format(CultureInfo.InvariantCulture, "measure.periodlevel.period(date=\"{0}\")", row[1]);
                        string periodId = Query.Manager.GetAttributeAsString(sessionId, measureId, attribute, options);
                        if (string.IsNullOrEmpty(periodId))
                            throw SelvanoException.Make(string.Format(CultureInfo.InvariantCulture, "Unable to find period for date {0}.", row[1]));

                        // For example, row {"Actual", d, "42"} with period id 17 writes "42" to
                        // measure.value(series="Actual", period="17").
                        attribute = string.Format(CultureInfo.InvariantCulture, "measure.value(series=\"{0}\", period=\"{1}\")", row[0], periodId);
                        WasCoreInterface.SetAttributeValue(sessionId, measureId, attribute, row[2], options);
                    }
                    tp.Commit();
                }
            });
        }

        /// <summary>
        /// Set access level to one or more users.
        /// </summary>
        public void SetAccessLevel(string sessionId, string objectIds, string userIds, AccessLevel accessLevel, bool removeAccess, string options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.SetAccessLevel", delegate
            {
                // With removeAccess set, the flag is placed first inside the call's parentheses.
                string param = removeAccess ? "RemoveAccess=true," : string.Empty;
                // For example, removeAccess true and userIds "5,6" give
                // AccessLevel(RemoveAccess=true,userids="5,6"); without the flag it is
                // AccessLevel(userids="5,6").
                param = string.Format(CultureInfo.InvariantCulture, "AccessLevel(" + param + "userids=\"{0}\")", userIds);
                // The enum's integer value is written as text through SetAttribute, so the change
                // gets that method's session validation and transaction.
                SetAttribute(sessionId, objectIds, param, ((int)accessLevel).ToString(), options);
            });
        }

        /// <summary>
        /// Set binary data value.
        /// </summary>
        /// <remarks>
        /// <para>
        /// No return value.
        /// </para>
        /// <para>
        /// The call for the value is in the format setattrvalueasblob(in <paramref name="options"/>.
        /// <example>
        /// <para>GIFsetblobvalue(attribute=&quot;GIF&quot;, format=GIF)</para>
        /// </example>
        /// </para>
        /// </remarks>
        public void SetBinaryData(string sessionId, string objectIds, string attribute, BinaryData value, string options)
        {
            ExceptionHandlers.ExceptionCatcher("CoreService.SetBinaryData", delegate
            {
                // BinaryData is forwarded whole to WebServiceCore.
                WebServiceCore.Instance.SetBinaryData(this.ValidateSessionId(sessionId), 0, objectIds, attribute, value, options);
            });
        }

        /// <summary>
        /// Set binary data value.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Return empty string if data setting was successful. Error message
        /// if setting wasn't successful.
        /// </para>
        /// </remarks>
        public string SetBinaryDataAsStream(Stream stream)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.SetBinaryDataAsStream", delegate
            {
                // Get QueryString parameters passed in the HTTP POST request
                NameValueCollection queryString = HttpUtility.ParseQueryString(OperationContext.Current.RequestContext.RequestMessage.Properties.Via.Query);
                // The file is read from the multipart body, while every other parameter comes from
                // the request URL's query string.
                BinaryData data = Utilities.ParseFileFromHttpMultipartStream(stream);

                string sessionId = queryString["sessionId"];
                string objectIds = queryString["objectIds"];
                string attribute = queryString["attribute"];
                string options = queryString["options"];

                // If no file has been uploaded
                if (data == null)
                {
                    // Send response that no file has been uploaded
                    return string.Format(CultureInfo.InvariantCulture, "No file uploaded");
                }

                // Store the file content in the attribute
                try
                {
                    // SetBinaryData runs its own exception wrapper. Whatever still escapes is
                    // caught here and turned into a message instead of a fault.
                    this.SetBinaryData(sessionId, objectIds, attribute, data, options);
                }
                catch (Exception e)
                {
                    // Service faults return their message as is; any other exception gets a fixed
                    // prefix. An empty string below signals success.
                    if (e is FaultException<SelvanoException>)
                        return e.Message;
                    else
                        return "Unhandled system exception: " + e.Message;
                }

                // Send OK response
                return "";
            });
        }

        /// <summary>
        /// Tries to authenticate the service user for the session.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Return empty if failed. Otherwise return session ID.
        /// </para>
        /// </remarks>
        public string Authenticate(string logOnName, string password)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.Authenticate", delegate
            {
                // Action to notify that the attempt is for web service user which is not allowed.
                Action onRestrictedUserAuthenticationAttempt = delegate
                {
                    // Logon name is equal to the restricted user name
                    throw SelvanoException.Make(String.Format(CultureInfo.InvariantCulture, "Script user {0} isn't allowed to use web service as web service client.", WebServiceCore.Instance.ScriptUser));
                };
                // Action to check authentication and handle script user check
                Func<string> returnSessionAction = delegate
                {
                    // Check if service user is attempting to authenticate
                    if (!string.IsNullOrEmpty(this.wasSessionId) && this.wasSessionId == WebServiceCore.Instance.ScriptingSessionId)
                        onRestrictedUserAuthenticationAttempt();
                    return this.wasSessionId;
                };
                // The script user is rejected by logon name before any authentication is
                // attempted. String.Compare here is culture-sensitive and case-sensitive.
                if (String.Compare(WebServiceCore.Instance.ScriptUser, logOnName) == 0)
                    onRestrictedUserAuthenticationAttempt();

                // If impersonating context isn't available or the password is supplied, don't try to
                // impersonate but fallback to normal authentication with logon name and
                // password. Impersonation isn't needed in count for password is checked in the
                // authentication, but for consistency in case impersonation isn't available and
                // we have to handle this.
                if (OperationContext.Current != null && string.IsNullOrEmpty(password))
                {
                    // Inside a WCF call with no password, the logon name is first tried on its
                    // own. Success returns at once through the script-session check.
                    try
                    {
                        // Try just to validate session ID of a WAS user
                        this.wasSessionId = WasCoreInterface.Authenticate(logOnName, String.Empty, false, true);
                        // returnSessionAction also rejects the case where the resulting session is
                        // the scripting session.
                        return returnSessionAction();
                    }
                    catch (FaultException<SelvanoException>)
                    { }
                    // Validate that there is an user authenticated in current context and get user logon name
                    if (string.IsNullOrEmpty(this.wasSessionId))
                        this.ValidateSessionId(string.Empty);
                    // User logon name is USERNAME\COMPUTERNAME if Windows accounts are mapped for WAS
                    // Get session ID with validated windows credentials
                    string accessLevel = Query.Manager.GetAttributeAsString(this.wasSessionId, "UM", "AccessLevel", "EnumAsNumber=1");
                    // Reached only when the direct attempt failed with a service fault, which is
                    // swallowed. The session is then taken from the cached value or, via
                    // ValidateSessionId with an empty id, from the caller's request identity. The
                    // "UM" object's AccessLevel, read as a number, decides whether that session
                    // may switch to logOnName.
                    int accessLevelNumber;
                    // A non-numeric reply fails TryParse and falls to the exception, as does any
                    // level below AccessLevel.Modify.
                    if (Int32.TryParse(accessLevel, out accessLevelNumber) && accessLevelNumber >= (int)AccessLevel.Modify)
                    {
                        // Before the new logon, the current session is logged off. LogOff clears
                        // wasSessionId, and the following Authenticate assigns it again; with an
                        // empty password its last argument is false.
                        Log.WriteLogEntry("MainService", String.Format("Transferring authentication from session: {0} to logon: {1}", this.wasSessionId, logOnName), ErrorCode.Information);
                        // Close and dispose current WAS session
                        if (!string.IsNullOrEmpty(this.wasSessionId))
                            this.LogOff(this.wasSessionId);
                        // Get new WAS session
                        this.wasSessionId = WasCoreInterface.Authenticate(logOnName, password, false, !String.IsNullOrEmpty(password));
                    }
                    else
                        throw SelvanoException.Make(String.Format(CultureInfo.InvariantCulture, "Unable to transfer authentication from session {0} to logon: {1}.", this.wasSessionId, logOnName));

                    // The new session also passes the script-session check before being returned.
                    return returnSessionAction();
                }
                // With a password, or outside WCF, a normal logon with the given credentials is
                // done directly.
                this.wasSessionId = WasCoreInterface.Authenticate(logOnName, password, false, true);
                return returnSessionAction();
            });
        }

        /// <summary>
        /// Tries to authenticate the service user for the session and checks specified license bit.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Return empty if failed. Otherwise return session ID.
        /// </para>
        /// </remarks>
        public string AuthenticateAndCheckLicense(string logOnName, string password, int productBitIndex)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.AuthenticateAndCheckLicense", delegate
            {
                // Action to notify that the attempt is for web service user which is not allowed.
                Action onRestrictedUserAuthenticationAttempt = delegate
                {
                    // Logon name is equal to the restricted user name
                    throw SelvanoException.Make(String.Format(CultureInfo.InvariantCulture, "Script user {0} isn't allowed to use web service as web service client.", WebServiceCore.Instance.ScriptUser));
                };
                // Action to check authentication and handle script user check
                Func<string> returnSessionAction = delegate
                {
                    // Check if service user is attempting to authenticate
                    if (!string.IsNullOrEmpty(this.wasSessionId) && this.wasSessionId == WebServiceCore.Instance.ScriptingSessionId)
                        onRestrictedUserAuthenticationAttempt();
                    return this.wasSessionId;
                };

                // Same script-user rejection as in Authenticate, before any session work.
                if (String.Compare(WebServiceCore.Instance.ScriptUser, logOnName) == 0)
                    onRestrictedUserAuthenticationAttempt();

                // If impersonating context isn't available or the password is supplied, don't try to
                // impersonate but fallback to normal authentication with logon name and
                // password. Impersonation isn't needed in count for password is checked in the
                // authentication, but for consistency in case impersonation isn't available and
                // we have to handle this.
                if (OperationContext.Current != null && String.IsNullOrEmpty(password))
                {
                    // Validate that there is an user authenticated in current context and get user logon name
                    if (string.IsNullOrEmpty(this.wasSessionId))
                    {
                        // Resolves a session from the caller's request identity, the same way
                        // other operations do when no session is given.
                        this.ValidateSessionId(string.Empty);
                        // Couldn't resolve WAS session with the Windows Authentication
                        if (string.IsNullOrEmpty(this.wasSessionId))
                        {
                            this.wasSessionId = WasCoreInterface.AuthenticateAndCheckLicense(logOnName, password, false, true, productBitIndex);
                            return returnSessionAction();
                        }
                    }
                    // Windows mapped account => get new session ID with mapped account
                    string accessLevel = Query.Manager.GetAttributeAsString(this.wasSessionId, "UM", "AccessLevel", "EnumAsNumber=1");
                    int accessLevelNumber;
                    if (Int32.TryParse(accessLevel, out accessLevelNumber) && accessLevelNumber >= (int)AccessLevel.Modify)
                    {
                        // The switch is logged, the old session is released, and a new one is
                        // opened with the product bit check.
                        Log.WriteLogEntry("CoreService.AuthenticateAndCheckLicense", String.Format("Transferring authentication from session: {0} to logon: {1}", this.wasSessionId, logOnName), ErrorCode.Information);
                        // Close and dispose current WAS session
                        if (!string.IsNullOrEmpty(this.wasSessionId))
                            this.LogOff(this.wasSessionId);
                        // Get new WAS session
                        this.wasSessionId = WasCoreInterface.AuthenticateAndCheckLicense(logOnName, password, false, !String.IsNullOrEmpty(password), productBitIndex);
                    }
                    else
                        throw SelvanoException.Make(String.Format(CultureInfo.InvariantCulture, "Unable to transfer authentication from session {0} to logon: {1}.", this.wasSessionId, logOnName));

                    // The result passes through the script-session check before being returned.
                    return returnSessionAction();
                }
                // The product bit index is forwarded to the back-end along with the credentials.
                this.wasSessionId = WasCoreInterface.AuthenticateAndCheckLicense(logOnName, password, false, true, productBitIndex);
                return returnSessionAction();
            });
        }

        /// <summary>
        /// Checks if the given product is in licensed products list.
        /// </summary>
        public bool CheckLicense(FeatureLicense productIndex)
        {
            return ExceptionHandlers.ExceptionCatcher("CoreService.CheckLicense", delegate
            {
                // A local lookup in Utilities.LicensedFeatures; no session is needed or validated.
                return Utilities.LicensedFeatures.ContainsKey(productIndex);
            });
        }

        /// <summary>
        /// Generates Word report(s) and publishes if does.
        /// </summary>
        public void GenerateWordReport(string sessionId, string templateId)
        {
            // modify the objectId based on installation
            templateId = "PO.0." + templateId;
            // The "PO.0." prefix is added before the exception wrapper, so templateId already
            // carries it in every Init call below.
            ExceptionHandlers.ExceptionCatcher("CoreService.GenerateWordReport", delegate
            {
                // Starts false so only an explicit answer from the manager switches to
                // per-publisher generation.
                bool isPublishedForEachUserSeparately = false;
                

                string reportsToRemove;
                Dictionary<string, string> publishers;
                Tuple<string, string> author;
                // One shared WordReportManagerInstance is re-initialised for each session used
                // here, so Init must always come before Generate, UpdateStatus or
                // RemoveOldReports.
                try
                {
                    // The first Init uses the caller's session to read the template's author,
                    // publishers, reports to remove and publishing mode.
                    Utilities.WordReportManagerInstance.Init(this, sessionId, "wordreport.log", templateId);

                    // Find out author and publishers
                    author = Utilities.WordReportManagerInstance.GetAuthor();
                    // Publisher keys are used as logon names below, and the values are passed to
                    // Generate.
                    publishers = Utilities.WordReportManagerInstance.GetPublishers();
                    reportsToRemove = Utilities.WordReportManagerInstance.GetReportsToRemove();
                    isPublishedForEachUserSeparately = Utilities.WordReportManagerInstance.GetIsPublishedForEachUserSeparately();

                    // Generate report for own user either if it's not published for each user or no that user is not a publisher
                    if (!isPublishedForEachUserSeparately)
                    {
                        // In single-report mode, one report is generated with the author's second
                        // item.
                        bool generationSuccessful = Utilities.WordReportManagerInstance.Generate(author.Item2);
                        // The status is updated with the outcome. Old reports are removed only
                        // after a successful generation and only when there is a list to remove.
                        Utilities.WordReportManagerInstance.UpdateStatus(generationSuccessful);

                        if (generationSuccessful && !String.IsNullOrEmpty(reportsToRemove))
                            Utilities.WordReportManagerInstance.RemoveOldReports(reportsToRemove);
                    }
                }
                finally
                {
                    // The caller's session is always released here, even when generation throws.
                    // LogOff then clears wasSessionId, which lets the per-publisher sessions below
                    // be logged off one by one.
                    this.LogOff(sessionId);
                }

                if(isPublishedForEachUserSeparately)
                {
                    // Starts true and, through the ternary below, can only turn false. Generation
                    // results true, false, true end as false.
                    bool successfulGeneration = true;
                    string newSessionId = String.Empty;

                    foreach (KeyValuePair<string, string> pub in publishers)
                    {
                        try
                        {
                            // Each publisher gets its own session by logon name with a null
                            // password.
                            newSessionId = WasCoreInterface.Authenticate(pub.Key, null, false, false);
                            Utilities.WordReportManagerInstance.Init(this, newSessionId, "wordreport.log", templateId);

                            // A failed generation sets the flag to false; a successful one keeps
                            // its current value.
                            successfulGeneration = !Utilities.WordReportManagerInstance.Generate(pub.Value) ? false : successfulGeneration;
                        }
                        finally
                        {
                            // Each publisher session is released after its report, success or not.
                            // Since wasSessionId was cleared by the previous LogOff,
                            // ValidateSessionId takes newSessionId and LogOff releases it.
                            this.LogOff(newSessionId);
                        }
                    }

                    // Generate report for own user if it's a publisher
                    try
                    {
                        // After all publishers, the author's first item is used as a logon name to
                        // record the combined status.
                        newSessionId = WasCoreInterface.Authenticate(author.Item1, null, false, false);
                        Utilities.WordReportManagerInstance.Init(this, newSessionId, "wordreport.log", templateId);
                        // The status update and old-report removal run once for the whole batch,
                        // based on whether every publisher's report succeeded.
                        Utilities.WordReportManagerInstance.UpdateStatus(successfulGeneration);

                        if (successfulGeneration && !String.IsNullOrEmpty(reportsToRemove))
                            Utilities.WordReportManagerInstance.RemoveOldReports(reportsToRemove);
                    }
                    finally
                    {
                        // The author session is released the same way as the publisher sessions.
                        this.LogOff(newSessionId);
                    }
                }
            });
        }

        #endregion Public Methods
        #region Private Methods

        /// <summary>
        /// Contains uses Equals, so a callback equal to one already registered is not added a
        /// second time.
        /// </summary>
        internal static void AddSubscriber(IServiceCallback callback)
        {
            lock (Subscribers)
                if (!Subscribers.Contains(callback))
                    Subscribers.Add(callback);
        }

        /// <summary>
        /// Removes every entry that is this exact instance. The lock keeps removals from running
        /// during TriggerEvent's iteration.
        /// </summary>
        internal static void RemoveSubscriber(IServiceCallback callback)
        {
            // By reference: a callback proxy need not even equal itself.
            lock (Subscribers)
                Subscribers.RemoveAll(subscriber => ReferenceEquals(subscriber, callback));
        }

        /// <summary>
        /// A helper method to get a user logon name from the request context.
        /// </summary>
        private static string GetUserLogon(string sessionId)
        {
            // Without a request message there is nothing to inspect, and an empty logon name is
            // returned.
            if (OperationContext.Current.RequestContext != null &&
                OperationContext.Current.RequestContext.RequestMessage != null)
            {
                // Null when the request did not come over HTTP; the header checks below then do
                // not apply.
                HttpRequestMessageProperty httpProp = OperationContext.Current.RequestContext.RequestMessage.Properties["httpRequest"] as HttpRequestMessageProperty;
                RemoteEndpointMessageProperty remoteEndPoint = OperationContext.Current.RequestContext.RequestMessage.Properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

                IPAddress remoteIP;
                // The identity headers are honoured only for HTTP requests whose remote address
                // parses as an IP equal to Settings.Instance.IWACGIBinaryIP. A request from any
                // other address skips both header checks.
                bool fromIwaBinary = httpProp != null && remoteEndPoint != null && Settings.Instance.IWACGIBinaryIP != null && IPAddress.TryParse(remoteEndPoint.Address, out remoteIP) && Settings.Instance.IWACGIBinaryIP.Equals(remoteIP);
                // X-SELVANO-IWA-User takes precedence over X-SELVANO-Identified-User. Header names
                // are matched exactly against AllKeys.
                if (fromIwaBinary && Array.IndexOf<string>(httpProp.Headers.AllKeys, "X-SELVANO-IWA-User") != -1)
                {
                    return httpProp.Headers["X-SELVANO-IWA-User"];
                }

                // Checked only when the first header is absent. If neither header applies, the
                // Windows identity is used for a native TCP duplex request with an empty remote
                // address, or for an HTTP request that carries X-SELVANO-Windows-Auth.
                if (fromIwaBinary && Array.IndexOf<string>(httpProp.Headers.AllKeys, "X-SELVANO-Identified-User") != -1)
                {
                    return httpProp.Headers["X-SELVANO-Identified-User"];
                }

                //Native TCP has no remote address so we must use security context.
                if ((remoteEndPoint.Address == "" && OperationContext.Current.RequestContext.GetType().ToString() == "System.ServiceModel.Dispatcher.DuplexChannelBinder+DuplexRequestContext")
                    || (httpProp != null && Array.IndexOf<string>(httpProp.Headers.AllKeys, "X-SELVANO-Windows-Auth") != -1))
                {
                    // Gets the user's Windows identity. This is the Windows identity of the user who is connecting to this service, which is the SELVANO Auth ClickOnce executable since it impersonates the current user (=authenticated)
                    ServiceSecurityContext ssc = OperationContext.Current.ServiceSecurityContext;
                    // With no security context, the call fails only when there is also no session
                    // id. With a session id it returns an empty logon name.
                    if (ssc == null && string.IsNullOrEmpty(sessionId))
                    {
                        throw SelvanoException.Make(ExceptionSeverity.Error, String.Format(CultureInfo.InvariantCulture, "No security context found. Verify that Windows Authentication is enabled."));
                    }
                    if (ssc == null)
                    {
                        return "";
                    }

                    // The Windows account name from the security context becomes the logon passed
                    // to authentication.
                    return ssc.PrimaryIdentity.Name;

                }

            }
            // Any request matching none of the rules yields an empty logon name.
            return string.Empty;
        }

        /// <summary>
        /// Start Authentication session if user isn't logged in.
        /// </summary>
        private string ValidateSessionId(string sessionId)
        {
            // The first non-empty session wins. After a call with "S1", a later call with "S2"
            // still returns "S1" until LogOff or Authenticate replaces the cached value.
            if (string.IsNullOrEmpty(this.wasSessionId))
                this.wasSessionId = sessionId;
            // When neither the cache nor the argument holds a session, the caller is identified
            // from the request instead.
            if (string.IsNullOrEmpty(this.wasSessionId))
            {
                string userLogon = GetUserLogon(sessionId);
                // The request-derived logon is authenticated with an empty password and both flags
                // set.
                this.wasSessionId = WasCoreInterface.Authenticate(userLogon, string.Empty, true, true);
                // An empty result is turned into an explicit failure, so callers never receive an
                // empty session from this method.
                if (string.IsNullOrEmpty(this.wasSessionId))
                    throw SelvanoException.Make(String.Format(CultureInfo.InvariantCulture, "Authentication failed."));
            }
            return this.wasSessionId;
        }

        /// <summary>
        /// Runs on the thread-pool thread of a failed delivery. It logs the exception and drops the
        /// subscriber, so later events skip it.
        /// </summary>
        private static void HandleCallbackException(Exception e, IServiceCallback callback)
        {
            Log.WriteLogEntryForException("MainService", "HandleCallbackException", e, ErrorCode.Information);
            // Remove from subscribers
            RemoveSubscriber(callback);
        }

        private static int TriggerEvent(Action<IServiceCallback> action)
        {
            // The lock covers only queuing. Each subscriber gets its own work item, so a slow or
            // failing callback does not hold up the others or the lock.
            lock (Subscribers) Subscribers.ForEach(delegate(IServiceCallback callback)
            {
                // The callback is passed as the work item's state, so each item delivers to the
                // subscriber it was queued for.
                ThreadPool.QueueUserWorkItem(delegate(object subscriberObj)
                {
                    // The state object is the same callback queued below.
                    IServiceCallback subscriber = subscriberObj as IServiceCallback;
                    // Callbacks that are not communication objects are always invoked.
                    // Channel-based ones are invoked only while Opened and are otherwise removed
                    // from the list.
                    try
                    {
                        //fix to do not send anymore if communication object is not in opened state
                        if (!(callback is ICommunicationObject) || ((ICommunicationObject)callback).State == CommunicationState.Opened)
                            action(subscriber);
                        else
                            RemoveSubscriber(subscriber);
                    }
                    catch (Exception e)
                    {
                        // Any exception from the delivery is logged and the subscriber is removed.
                        HandleCallbackException(e, subscriber);
                    }
                }, callback);
            });
            // Returns as soon as the work is queued, before any delivery has run, so the result
            // never reflects delivery failures.
            return (int)ErrorCode.NoError;
        }

        internal static int TriggerOnObjectsChanged(int userId, string origin, ProductId productId, int modelId, int subModelId, int[] createdObjectTypeIds, int[] createdObjectIds, int[] changedObjectIds, int[] deletedObjectIds)
        {
            // The event object is built inside the delegate, so each subscriber receives its own
            // instance. The id arrays are shared by reference among them.
            return TriggerEvent(delegate(IServiceCallback subscriber)
            {
                subscriber.OnObjectsChangedEvent(new ObjectsChangedEvent(userId, origin, productId, modelId, subModelId, createdObjectTypeIds, createdObjectIds, changedObjectIds, deletedObjectIds));
            });
        }

        internal static int TriggerOnAttributeValueChanged(ProductId objectProductId, int objectModelId, int objectId, int attributeModelId, int attributeId, int userId, string originalValue, string newValue, string valueChangeEventName)
        {
            // As with object changes, a fresh event is created for each subscriber and delivered
            // on its own thread-pool item.
            return TriggerEvent(delegate(IServiceCallback subscriber)
            {
                subscriber.OnAttributeValueChangedEvent(new AttributeValueChangedEvent(objectProductId, objectModelId, objectId, attributeModelId, attributeId, userId, originalValue, newValue, valueChangeEventName));
            });
        }
        #endregion Private Methods
    }
}
