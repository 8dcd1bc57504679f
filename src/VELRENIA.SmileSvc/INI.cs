using System;
using System.Text;
using System.Runtime.InteropServices;

namespace VELRENIA.SmileSvc
{
	/// <summary>
	/// Summary description for INI.
	/// </summary>
	public class INI
	{
		private string _FileName;

    /// <summary>
    /// The ANSI entry points are bound, so characters outside the system code page are not kept.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "WritePrivateProfileStringA")]
    private static extern int WritePrivateProfileString(
      string lpApplicationName,  // pointer to section name
      string lpKeyName,          // pointer to key name
      string lpString,           // pointer to string to add
      string lpFileName          // pointer to initialization filename
      );

    [DllImport("kernel32", EntryPoint = "GetPrivateProfileStringA")]
    private static extern int GetPrivateProfileString(
      string lpApplicationName,          // pointer to section name
      string lpKeyName,                  // pointer to key name
      string lpDefault,                  // pointer to default string
      [MarshalAs(UnmanagedType.LPStr)] StringBuilder lpReturnedString, // pointer to destination buffer
      int nSize,                         // size of destination buffer
      string lpFileName                  // pointer to initialization filename
      );

    public INI(string FileName) {
      _FileName = FileName;
    }

    public string FileName {
      get {
        return _FileName;
      }
    }

    /// <summary>
    /// Only "true", in any case, counts as true. A missing key reads as "" and so as false.
    /// </summary>
    public bool GetIniSettingBool(string Section, string Key) {
      return GetIniSetting(_FileName, Section, Key).ToLower() == "true";
    }

    public void SetIniSettingBool(string Section, string Key, bool Value) {
      SetIniSetting(_FileName , Section, Key, Value ? "true" : "false");
    }

    public string GetIniSetting(string Section, string Key) {
      return GetIniSetting(_FileName, Section, Key);
    }

    public void SetIniSetting(string Section, string Key, string Value) {
      SetIniSetting(_FileName, Section, Key, Value);
    }

    public static string GetIniSetting(string FileName, string Section, string Key) {
      // The buffer holds 1024 characters, so longer values come back cut to 1023. A missing key
      // returns the "" default. A file name without a path is looked up in the Windows directory.
      StringBuilder sb = new StringBuilder(new string(' ', 1024));
      GetPrivateProfileString(Section, Key, "", sb, sb.Length, FileName);
      return sb.ToString();      
    }

    public static void SetIniSetting(string FileName, string Section, string Key, string Value) {
      // A null Value removes the key, and a null Key removes the whole section.
      WritePrivateProfileString(Section, Key, Value, FileName);           
    }    
	}
}
