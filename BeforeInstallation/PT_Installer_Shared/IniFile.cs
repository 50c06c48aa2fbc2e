/*
 * Wraps the Windows private-profile API so an INI file at one path, stored at construction and
 * passed to every call, can be read and written by section and key.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace PT_Installer_Shared
{
    public class IniFile
    {
        readonly string path;

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        static extern long WritePrivateProfileString(string section,
            string key, string val, string filePath);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        static extern int GetPrivateProfileString(string section,
                 string key, string def, StringBuilder retVal,
            int size, string filePath);

        public IniFile(string INIPath)
        {
            this.path = INIPath;
        }

        public void WriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path);
        }

        public string ReadValue(string Section, string Key)
        {
            // A missing file, section or key yields the empty default passed below, and longer
            // values are cut to fit the 255-character buffer.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp,
                                            255, this.path);
            return temp.ToString();
        }
    }
}
