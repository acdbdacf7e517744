/*
 * Stores the current user's login details on disk. UserProfile is the XML-serialized record.
 * UserPrivateData keeps one profile in a static field and saves it to a file in the app data
 * folder named after the normalized user name. Restore picks that file by the current user name
 * held in AppPrivateData. EncodePassword and DecodePassword rewrite userProf.Password in place, so
 * Save must encode, write and decode in that order, or the in-memory password stays encoded.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;

namespace garteBex
{
  public class UserProfile
  {
    public UserProfile()
    {
      Name = "";
      Password = "";
      Server = "";
      RememberMe = true;
    }

    public string Name { get; set; }
    public string Password { get; set; }
    public string Server { get; set; }
    public bool RememberMe { get; set; }
  }

  public class UserPrivateData
  {
    private static string passSalt = "PLACEHOLDER_PASSWORD_SALT";
    private const string hashString = "PLACEHOLDER_HASH_KEY";
    public static string masterFileName = "XMaster19gvxKeyXzV2";

    public static bool Init()
    {
      Restore();
      return true;
    }

    static UserProfile userProf = new UserProfile();
    public static UserProfile UserProfile
    {
      get { return userProf; }
      set { userProf = value; }
    }

    public static string UserNameNormalize(string name) {
      return name.Replace('@', '-').Replace(':','-').Replace('.','-');
    }

    public static void Save()
    {
      try
      {
        // Encodes in place for the write only; DecodePassword restores the plain value afterwards.
        EncodePassword();
        string filePath = Path.GetFullPath(Path.Combine(App.appDataFolder, UserNameNormalize(userProf.Name)));
        XmlSerializer serializer = new XmlSerializer(typeof(UserProfile));
        using (StreamWriter writer = new StreamWriter(filePath))
        {
          serializer.Serialize(writer, userProf);
        }
        DecodePassword();
      }
      catch (Exception)
      {
        // Not written: the password is kept as typed and the user is not recorded as current.
        DecodePassword();
        return;
      }
      // The user is recorded as current, and the app data saved, only after the profile file was
      // written.
      AppPrivateData.appPrivateData.CurrentUserName = userProf.Name;
      AppPrivateData.SaveAppData();
    }

    /// <summary>
    /// Appends the salt, takes the UTF-8 bytes and adds the key characters to them cyclically,
    /// wrapping within a byte, e.g. 250 + 10 gives 4. The result is stored as Base64.
    /// </summary>
    public static void EncodePassword()
    {
      int curChar = 0;
      var x = Encoding.UTF8.GetBytes(userProf.Password + passSalt);
      for (int i = 0; i < x.Length; i++)
      {
        x[i] += (byte)hashString[curChar];
        curChar++;
        if (curChar >= hashString.Length)
          curChar = 0;
      }
      userProf.Password = System.Convert.ToBase64String(x);
    }

    public static void DecodePassword()
    {
      char[] chars = Encoding.UTF8.GetChars(Encoding.UTF8.GetBytes(userProf.Password));
      // Reverses EncodePassword: it Base64-decodes the value and subtracts the same cycling key
      // characters, wrapping the same way.
      byte[] x = System.Convert.FromBase64CharArray(chars, 0, chars.Length);
      int curChar = 0;
      try
      {
        for (int i = 0; i < x.Length; i++)
        {
          x[i] -= (byte)hashString[curChar];
          curChar++;
          if (curChar >= hashString.Length)
            curChar = 0;
        }
      }
      catch
      {
      }
      userProf.Password = Encoding.UTF8.GetString(x, 0, x.Length);
      // Removes the salt by cutting passSalt.Length characters from the end of the decoded text.
      userProf.Password = userProf.Password.Substring(0, userProf.Password.Length - passSalt.Length);
    }

    public static bool Restore()
    {
      try
      {
        // The file is chosen by the current user name from AppPrivateData. If the file is missing
        // or cannot be read, the method returns false and the in-memory profile is left as it was.
        string filePath = Path.GetFullPath(Path.Combine(App.appDataFolder, UserNameNormalize(AppPrivateData.appPrivateData.CurrentUserName)));
        XmlSerializer serializer = new XmlSerializer(typeof(UserProfile));
        if (File.Exists(filePath))
        {
          using (StreamReader reader = new StreamReader(filePath))
          {
            userProf = serializer.Deserialize(reader) as UserProfile;
          }
          // Decodes at once, so the in-memory profile always holds the plain password after a
          // successful restore.
          DecodePassword();
          return true;
        }
      }
      catch
      {
      }
      return false;
    }
  }
}
