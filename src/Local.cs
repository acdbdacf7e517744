/*
 * Looks up localized UI strings by key from embedded resources. A single shared ResourceManager is
 * built lazily for the stored language; "default" resolves to the system language when it has
 * resources. If that fails, the full culture tag is tried, and then English. SetCurrentLanguage
 * stores the choice and drops the cached manager, so the next LK call rebuilds it for the new
 * language.
 */
using garteBex;
using System;
using System.Text;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Globalization;

namespace garteBex
{
  public class Local
  {
    public static Local local = new Local();
    private ResourceManager rm = null;
    public static string DefaultLangName = "default";

    public static string LK(string key)
    {
      try
      {
        string ret = null;
        // The manager is cached on the static instance and built at most once until
        // SetCurrentLanguage resets it.
        if (local.rm == null)
        {
          string lang = AppPrivateData.appPrivateData.CurLanguage;
          if (lang == DefaultLangName)
            lang = GetDefaultLang();
          try
          {
            local.rm = new ResourceManager(@"garteBex.Properties.Strings."+lang+".Resources", Assembly.GetExecutingAssembly());
            ret = local.rm.GetString(key);
          }
          catch
          {
            try
            {
              // Builds the name from the full culture tag, so "en-US" becomes "en_us".
              local.rm = new ResourceManager(@"garteBex.Properties.Strings." + CultureInfo.CurrentCulture.IetfLanguageTag.ToLower().Replace('-','_') + ".Resources", Assembly.GetExecutingAssembly());
              ret = local.rm.GetString(key);
            }
            catch
            {
              // The last fallback stores the English manager without a lookup; the shared lookup
              // below then runs against it.
              local.rm = new ResourceManager(@"garteBex.Properties.Strings.en.Resources", Assembly.GetExecutingAssembly());
            }
          }
        }
        ret = local.rm.GetString(key);
        // A missing or empty entry shows as the key plus a marker, e.g. "GlobalClose=?????".
        if (ret == null || ret.Length==0)
          ret = key+"=?????";
        return ret;
      }
      catch
      {
      }
      // Reached only when the final lookup itself throws.
      return "?";
    }

    public static void SetCurrentLanguage(string lang)
    {
      AppPrivateData.appPrivateData.CurLanguage = lang;
      AppPrivateData.SaveAppData();
      local.rm = null;
    }

    public static string GetDefaultLang()
    {
      try
      {
        ResourceManager rmx = new ResourceManager(@"garteBex.Properties.Strings." + CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".Resources", Assembly.GetExecutingAssembly());
        // The constructor finds nothing yet: a language with no resource set throws here.
        rmx.GetString("GlobalClose");
        // A two-letter name such as "de" is returned only if its resource set answered the probe
        // lookup.
        return CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
      }
      catch
      {
      }
      return "en";
    }
  }
}
