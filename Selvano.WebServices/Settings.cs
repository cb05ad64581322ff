using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Selvano.WebServices
{
  /// <summary>
  /// Settings are shared between different threads.
  /// </summary>
  public sealed class Settings
  {
    private static Settings instance;

    String _SelvanoDLLURL;
    IPAddress _IWACGIBinaryIP;

    /// <summary>
    /// This method gets a setting from the ini file that is cached on first access, with interlocked double checking for validity.
    /// </summary>
    /// <typeparam name="T">The setting value type. These are stored in the settings object.</typeparam>
    /// <param name="sectionName">Section name in the ini file.</param>
    /// <param name="settingKey">Setting key in the ini file.</param>
    /// <param name="settingStore">Stored value for the setting. This is stored as a parameter to be less confusing. This has to be a reference.</param>
    /// <param name="typeConverter">If the setting has a specific type it can be converted here using lambda-expression.</param>
    /// <returns>A cached setting of appropriate type.</returns>
    internal T GetCachedIniSetting<T>(string sectionName, string settingKey, ref T settingStore, Func<string, T> typeConverter = null) where T : class
    {
      //  Lazy-load
      if (settingStore == null)
      {
        //  Lock
        lock (this)
        {
          // Checked again inside the lock so only one thread reads the ini value; later callers
          // see the cached reference.
          if (settingStore == null) //  Double locking
          {
            var iniValue = WasCoreInterface.GetIniSetting(sectionName, settingKey);
            if (typeConverter != null)
              settingStore = typeConverter(iniValue);
            else
              settingStore = iniValue as T;
          }
        }
      }
      return settingStore;
    }

    /// <summary>
    /// A single implicit cast is not possible because the cast for the generic constraint
    /// has to be first defined before use (See GetCachedIniSetting). This makes it convenient
    /// to convert the ini values to bools.
    /// </summary>
    internal SettingBool ConvertIniSettingToBool(string settingValue)
    {
      // Only the exact text "1" is true; "true", "yes" and empty are false.
      return (SettingBool) (settingValue == "1");
    }

    /// <summary>
    /// Add a type as desired.
    /// </summary>
    internal IPAddress ConvertIniSettingToIPAddress(string settingValue)
    {
      IPAddress output;
      // Gives null on a parse failure, and that null is not cached, so an unparsable address is
      // read again on each access.
      IPAddress.TryParse(settingValue, out output);
      return output;
    }

    private Settings(DTSettings settings)
    {
      ProgramDataFilePath = Marshal.PtrToStringUni(settings.xcProgramDataFilePath);
      WebServiceDataFilePath = Marshal.PtrToStringUni(settings.xcWebServiceDataFilePath);
      

      SmtpServerAddress = WasCoreInterface.GetIniSetting("SELVANO E-Mail", "SMTPServer");

      Int32 intTryParse;
      // Falls back to port 25 when the value is missing or not a number.
      SmtpServerPort = Int32.TryParse(WasCoreInterface.GetIniSetting("SELVANO E-Mail", "SMTPServerPort"), out intTryParse) ? intTryParse : 25;

      SmtpUsername = WasCoreInterface.GetIniSetting("SELVANO E-Mail", "SMTPLogin");
      SmtpPassword = WasCoreInterface.GetIniSetting("SELVANO E-Mail", "SMTPPassword");
      SmtpMessageReplyAddress = WasCoreInterface.GetIniSetting("SELVANO E-Mail", "ReplyAddress");
    }

    internal static void Initialize(DTSettings dtSettings)
    {
      instance = new Settings(dtSettings);
    }

    public static Settings Instance
    {
      get
      {
        return instance;
      }
    }

    public String ProgramDataFilePath { get; set; }

    public String WebServiceDataFilePath { get; set; }

    /// <summary>
    /// Uses lowercase "scripts", while ScriptManager builds "Scripts"; paths match only on a
    /// case-insensitive file system.
    /// </summary>
    public String ScriptFilePath
    {
      get { return WebServiceDataFilePath + "scripts\\"; }
    }
    
    public String SmtpServerAddress {get; private set;}
    
    public Int32 SmtpServerPort {get; private set;}

    public String SmtpUsername {get; private set;}

    public String SmtpPassword {get; private set;}
    
    public String SmtpMessageReplyAddress {get; private set;}

    public String SelvanoDLLURL
    {
      get
      {
        return GetCachedIniSetting("WAS Settings", "HostScriptLocation", ref _SelvanoDLLURL);
      }
    }

    public IPAddress IWACGIBinaryIP
    {
      get
      {
        return GetCachedIniSetting("WAS Settings", "IWACGIBinaryIP", ref _IWACGIBinaryIP, ConvertIniSettingToIPAddress);
      }
    }
  }
}
