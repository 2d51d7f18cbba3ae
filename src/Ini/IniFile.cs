/*
 * Reads and writes keys of one INI file through the Windows private-profile functions, using the
 * path fixed at construction.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ini
{
    public class IniFile
    {
        public string path;

		/// <summary>
		/// Default handed to GetPrivateProfileString, so a missing key reads back as this text
		/// rather than an empty string.
		/// </summary>
		public static string undefined = "__undefined__";

		[DllImport("kernel32")]
		private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
		
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
		{
			path = INIPath;
		}
		
		public void IniWriteValue(string Section, string Key, string Value)
		{
			WritePrivateProfileString(Section, Key, Value, this.path);
		}
		
		public string IniReadValue(string Section, string Key, bool trowExceptions){
			string ret = IniReadValue(Section, Key);
			// A key whose stored value is literally this text also throws.
			if(trowExceptions && ret == undefined){
				throw new System.Exception("No match found for key \""+Key+"\" in section \""+Section+"\"");
			}

			return ret;
		}
		
		public string IniReadValue(string Section, string Key)
		{
			// Values longer than 254 characters are cut off, since the buffer holds 255 including
			// the terminator.
			StringBuilder temp = new StringBuilder(255);
			GetPrivateProfileString(Section, Key, undefined, temp, 255, this.path);
			return temp.ToString();

        }
    }
}
