namespace Selvano.WebServices
{
  /// <summary>
  /// A class for integration with the settings class. Many settings are the same type, 
  /// making it useful to alias those types. But references to the setting objects
  /// are already used in code and the type changes need to be trackable. This means 
  /// a new type is created, but doesn't actually bring any new functions.
  /// </summary>
  class SettingBool
  {
    private static readonly SettingBool SBTrue = new SettingBool(true);
    private static readonly SettingBool SBFalse = new SettingBool(false);
    bool Value;

    private SettingBool(bool value)
    {
      Value = value;
    }

    public static implicit operator bool(SettingBool sb)
    {
      // A null SettingBool throws on conversion.
      return sb.Value;
    }
    public static implicit operator SettingBool(bool b)
    {
      return (b ? SBTrue : SBFalse);
    }
  }
}
