using System.Globalization;
using System.Configuration;

using CSScriptLibrary;

using Selvano.Utils;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Events;

namespace Selvano.WebServices
{
  public class ScriptManager : IServiceCallback
  {
    private class Method
    {
      public MethodDelegate Delegate { get; set; }
    }

    private static ScriptManager instance;
    
    private AsmHelper mainScript;
    private Method initializeMethod;
    private Method onObjectCreatedMethod;
    private Method onObjectChangedMethod;
    private Method onObjectDeletedMethod;
    private Method onAttributeValueChangedMethod;

    internal string SessionId
    {
      get
      {
        return WebServiceCore.Instance.ScriptingSessionId;
      }
    }

    internal static bool Initialize()
    {
      instance = new ScriptManager();
      instance.InitializeScriptFile();
      return true;
    }

    /// <summary>
    /// Lookup is done once per method slot; a failed lookup leaves an empty Method behind, so later
    /// calls skip it rather than retry. The slot is filled only after the lookup, so a concurrent
    /// call never finds it without its delegate.
    /// </summary>
    private void InvokeScriptMethod(ref Method method, string methodName, params object[] parameters)
    {
      if (method == null)
      {
        // Note, that if this method cannot be preloaded while initializing, this method is disabled permanently.
        Method found = new Method();
        try
        {
          // Lookup is by the runtime types of the arguments, so a script method with another
          // signature counts as missing.
          found.Delegate = mainScript.GetStaticMethod(methodName, parameters);
        }
        #pragma warning disable EmptyGeneralCatchClause
        catch (System.ApplicationException)
        {
          WriteLog(string.Format(CultureInfo.InvariantCulture, "Method \"{0}\" not found in script. Method disabled.", methodName));
        }
        #pragma warning restore EmptyGeneralCatchClause
        method = found;
      }

      if (method.Delegate != null) // Note: This is class object of type Method, that is preloaded above. Or its default null, if method doesn't exist in the script.
      {
        method.Delegate(parameters);
      }
    }

    private ScriptManager()
    {
    }

    private void InitializeScriptFile()
    {
      if (!WebServiceCore.Instance.IsScriptingEnabled())
      {
        return;
      }

      // Defaults to main.cs under the Scripts folder of the web service data path.
      string scriptFile = ConfigurationManager.AppSettings["ScriptFile"] ?? "main.cs";
      scriptFile = Settings.Instance.WebServiceDataFilePath + "Scripts\\" + scriptFile;

      WriteLog(string.Format(CultureInfo.InvariantCulture, "Reading main script from {0}.", scriptFile));

      try
      {
        mainScript = new AsmHelper(CSScript.Load(scriptFile));
      }
      #pragma warning disable GeneralCatchClause
      catch (System.Exception exception)
      {
        // A load failure returns before subscribing, so the script gets no events.
        WriteLog(string.Format(CultureInfo.InvariantCulture, "Error reading main script {0}. Scripting disabled.", exception), ErrorCode.Unspecified);
        return;
      }
      #pragma warning restore GeneralCatchClause

      // Subscribes before calling Script.Initialize, so events may reach the script before
      // Initialize has finished.
      CoreService.AddSubscriber(this);

      InvokeScriptMethod(ref initializeMethod, "Script.Initialize", this);

      WriteLog("Script manager initialized.");
    }

    // Note, that some script part outside the initialization can replace this
    // callback type or remove this as a callback object.
    public void OnObjectsChangedEvent(ObjectsChangedEvent data)
    {
      // Object events run on the thread pool so the notifying call is not blocked by script code;
      // attribute events below run on the caller's thread. An exception of the script is logged
      // there, since nothing else catches it on a pool thread.
      ExceptionHandlers.QueueWorkItemWithExceptionCatching("ScriptManager.OnObjectsChangedEvent", delegate
        {
          if (data.CreatedObjects != null)
          {
            foreach (BaseInterface.Objects.ObjectId id in data.CreatedObjects)
            {
              InvokeScriptMethod(ref onObjectCreatedMethod, "Script.OnObjectCreated", id);
            }
          }
          if (data.ChangedObjects != null)
          {
            foreach (BaseInterface.Objects.ObjectId id in data.ChangedObjects)
            {
              InvokeScriptMethod(ref onObjectChangedMethod, "Script.OnObjectChanged", id);
            }
          }
          if (data.DeletedObjects != null)
          {
            foreach (BaseInterface.Objects.ObjectId id in data.DeletedObjects)
            {
              InvokeScriptMethod(ref onObjectDeletedMethod, "Script.OnObjectDeleted", id);
            }
          }
        });
    }

    public void OnAttributeValueChangedEvent(AttributeValueChangedEvent data)
    {
      InvokeScriptMethod(ref onAttributeValueChangedMethod, "Script.OnAttributeValueChanged", data);
    }
    
    public static ScriptManager Instance
    {
      get
      {
        return instance;
      }
    }

    public IService Client
    {
      get
      {
        return WebServiceCore.Instance.ScriptingClient;
      }
    }

    public void WriteLog(string message, ErrorCode errorCode = ErrorCode.None)
    {
      Log.WriteLogEntry("Script", message, errorCode);
    }

    public bool SendMail(string to, string subject, string body)
    {
      string lFrom = Settings.Instance.SmtpMessageReplyAddress;
      // The configured reply address is used as both sender and reply-to.
      return SendMail(lFrom, lFrom, to, "", "", subject, body);
    }

    public bool SendMail(string from, string replyTo, string to, string toCc, string toBcc,
                         string subject, string body)
    {
      return WebServiceCore.Instance.SendEmail(from, replyTo, to, toCc, toBcc, subject, body, true, null);
    }
  }
}
