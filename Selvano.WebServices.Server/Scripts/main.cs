// The web service's script: ScriptManager calls these methods at start-up and on object events.
using Selvano.WebServices;
using Selvano.WebServices.BaseInterface.Events;
using Selvano.WebServices.BaseInterface.Objects;

public static class Script
{
    /// <summary>
    /// Null until Initialize runs, so a handler called before it throws NullReferenceException.
    /// </summary>
    private static ScriptManager manager;

    public static void Initialize(ScriptManager scriptManager)
    {
        manager = scriptManager;
        manager.WriteLog("Script initialized.");
    }

    public static void OnObjectCreated(ObjectId id)
    {
        // The concatenation calls ObjectId.ToString, so the log shows the canonical id text.
        manager.WriteLog("Object created: " + id);
    }

    public static void OnObjectChanged(ObjectId id)
    {
        manager.WriteLog("Object changed: " + id);
    }

    public static void OnObjectDeleted(ObjectId id)
    {
        manager.WriteLog("Object deleted: " + id);
    }

    public static void OnAttributeValueChanged(AttributeValueChangedEvent data)
    {
        // A null NewValue or event name is concatenated as empty text.
        manager.WriteLog("Attribute " + data.ValueChangeEventName + " of " + data.ObjectId + " changed to " + data.NewValue);
    }
}
