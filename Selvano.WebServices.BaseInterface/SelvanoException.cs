/*
 * Holds the enums shared by the contracts, the fault detail type and the event payloads. Every
 * public Make overload funnels into the private five-argument Make. That method fills a
 * SelvanoException and wraps it in a FaultException whose reason is the same message. The public
 * overloads only supply defaults (severity Error, module System, code ErrorCode.Error) and append
 * an inner exception's text to the details. The event constructors turn the core's raw numbers
 * into ObjectIds.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using Selvano.Utils;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// No explicit numbers are given, so these start at 0 in declaration order. The data contract
    /// serializer sends enum members by name, so renaming one changes what clients receive.
    /// </summary>
    public enum ExceptionSeverity
    {
        Normal,
        Warning,
        Error,
        Critical
    }

    public enum ExceptionModule
    {
        System,
        WasCore,
        Wasif
    }

    /// <summary>
    /// Products of the core; the numbers are the core's. Aliases share a value, so the text code of a value
    /// comes from ObjectId.ProductCode, not from ToString().
    /// </summary>
    public enum ProductId
    {
        PO = 1,
        UM = 2,
        SC = 3,
        /// <summary>
        /// Enum.TryParse accepts these alias names too, so ObjectId parses "Workflow.2" as PO model
        /// 2.
        /// </summary>
        DJINNI_CORE = PO,
        Workflow = PO,
        DJINNI_COREPRO = UM
    }

    /// <summary>
    /// Set operations of the query language; the numbers are the core's.
    /// </summary>
    public enum BinaryOperationType
    {
        Assign = 0,
        /// <summary>
        /// An alias of Assign; both names parse to 0.
        /// </summary>
        Assignment = Assign,
        Union = 1,
        Sub = 2,
        OR = 3,
        EOR = 4,
        AND = 5
    }

    /// <summary>
    /// The detail of every fault the service sends. Make builds the fault; its reason is the message.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class SelvanoException
    {
        [DataMember] public ExceptionSeverity Severity { get; set; }
        [DataMember] public ExceptionModule Module { get; set; }
        [DataMember] public ErrorCode ErrorCode { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public string Details { get; set; }

        /// <summary>
        /// Same as Make(ExceptionSeverity.Error, message, details).
        /// </summary>
        public static FaultException<SelvanoException> Make(string message, string details = "")
        {
            return Make(ExceptionSeverity.Error, ExceptionModule.System, message, details);
        }

        public static FaultException<SelvanoException> Make(ExceptionSeverity severity, string message, string details = "")
        {
            return Make(severity, ExceptionModule.System, message, details);
        }

        public static FaultException<SelvanoException> Make(ExceptionSeverity severity, ExceptionModule module, string message, string details = "", Exception inner = null)
        {
            // The concatenation uses the inner exception's ToString, so the details carry its
            // type, message and stack trace after a line break. With empty or null details, the
            // text starts with that line break.
            return Make(severity, module, ErrorCode.Error, message, inner == null ? details : details + "\r\n" + inner);
        }

        public static FaultException<SelvanoException> Make(ErrorCode errorCode, ExceptionModule module, string message, string details)
        {
            // An empty or null message falls back to the error code's name. For example,
            // Make(ErrorCode.Error, module, "", d) sends "Error" as both the reason and Message.
            return Make(ExceptionSeverity.Error, module, errorCode, string.IsNullOrEmpty(message) ? errorCode.ToString() : message, details);
        }

        private static FaultException<SelvanoException> Make(ExceptionSeverity severity, ExceptionModule module, ErrorCode errorCode, string message, string details)
        {
            var detail = new SelvanoException { Severity = severity, Module = module, ErrorCode = errorCode, Message = message, Details = details };
            // The same message becomes the fault reason and the detail's Message, so a client sees
            // it whether it catches FaultException or FaultException<SelvanoException>.
            return new FaultException<SelvanoException>(detail, message);
        }
    }
}

namespace Selvano.WebServices.BaseInterface.Constant
{
    /// <summary>
    /// Licensed features; each value is a bit index from 1, so no two members share a value.
    /// </summary>
    public enum FeatureLicense
    {
        PowerPointGenerator = 1,
        Workflow = 2,
        WorkflowManager = 3,
        WordReportManager = 4
    }

    public enum AccessLevel
    {
        /// <summary>
        /// The numbers rise from no access to Administrator, but SetAccessLevel sends the value by
        /// member name.
        /// </summary>
        NoAccess = 0,
        Read = 1,
        Modify = 2,
        Administrator = 3
    }
}

namespace Selvano.WebServices.BaseInterface.Events
{
    using Selvano.WebServices.BaseInterface.Objects;

    /// <summary>
    /// Objects created, changed and deleted in one committed transaction, all in one product and model.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ObjectsChangedEvent
    {
        public ObjectsChangedEvent(int userId, string origin, ProductId productId, int modelId, int subModelId,
                                   int[] createdObjectTypeIds, int[] createdObjectIds, int[] changedObjectIds, int[] deletedObjectIds)
        {
            // A null array becomes an empty one, so all four id arrays are non-null after
            // construction. Every number, the created object types included, is placed in the
            // event's own product, model and submodel.
            Func<int[], ObjectId[]> ids = numbers => Array.ConvertAll(numbers ?? new int[0], number => new ObjectId(productId, modelId, subModelId, number));
            // The user becomes a UM id with model 0, so userId 42 gives "UM.0.42".
            UserId = new ObjectId(ProductId.UM, 0, 0, userId);
            Origin = origin;
            CreatedObjectTypes = ids(createdObjectTypeIds);
            CreatedObjects = ids(createdObjectIds);
            ChangedObjects = ids(changedObjectIds);
            DeletedObjects = ids(deletedObjectIds);
        }

        [DataMember] public ObjectId UserId { get; set; }
        [DataMember] public string Origin { get; set; }
        [DataMember] public ObjectId[] CreatedObjectTypes { get; set; }
        [DataMember] public ObjectId[] CreatedObjects { get; set; }
        [DataMember] public ObjectId[] ChangedObjects { get; set; }
        [DataMember] public ObjectId[] DeletedObjects { get; set; }
    }

    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class AttributeValueChangedEvent
    {
        public AttributeValueChangedEvent(ProductId objectProductId, int objectModelId, int objectId, int attributeModelId, int attributeId,
                                          int userId, string originalValue, string newValue, string valueChangeEventName)
        {
            // The submodel is always 0 here. UserId stays a plain int, unlike ObjectsChangedEvent,
            // which wraps the user as a UM ObjectId.
            ObjectId = new ObjectId(objectProductId, objectModelId, 0, objectId);
            AttributeModelId = attributeModelId;
            AttributeId = attributeId;
            UserId = userId;
            OriginalValue = originalValue;
            NewValue = newValue;
            ValueChangeEventName = valueChangeEventName;
        }

        [DataMember] public ObjectId ObjectId { get; set; }
        [DataMember] public int AttributeModelId { get; set; }
        [DataMember] public int AttributeId { get; set; }
        [DataMember] public int UserId { get; set; }
        [DataMember] public string OriginalValue { get; set; }
        [DataMember] public string NewValue { get; set; }
        [DataMember] public string ValueChangeEventName { get; set; }
    }
}
