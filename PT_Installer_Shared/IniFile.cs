/*
 * Reads and writes single keys of an INI file through the Win32 private profile functions. The
 * file path is fixed at construction and is the only state kept.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PT_Installer_Shared
{
    /// <summary>
    /// Example: 
    /// 1) Instance: var iniFile = new IniFile("C:\TEST.ini"); 
    /// 2) Write/Overwrite: iniFile.WriteValue("Section name", "Key name", "Value");
    /// 3) Read: iniFile.ReadValue("Section name", "Key name");
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void WriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, path);
        }

        public string ReadValue(string Section, string Key)
        {
            // Values longer than 254 characters come back cut short, since the buffer holds 255
            // including the terminator. A missing key or file returns the empty default.
            var temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return temp.ToString();
        }
    }
}
