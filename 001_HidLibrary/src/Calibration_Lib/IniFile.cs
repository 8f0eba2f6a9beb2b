/*
 * Reads and writes key/value pairs in an INI file through the Win32 GetPrivateProfileString and
 * WritePrivateProfileString calls, using the path given at construction. The typed readers fetch a
 * string through IniReadValue and convert it with the type's TypeDescriptor converter. Other
 * readers split space-separated lists into arrays, or walk an object's public fields by
 * reflection, using each field name as the key. The writers do the reverse with ToString. Most
 * public methods return true and report failure only by throwing, rewrapping the inner message
 * behind Utility.methodName().
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using System.Reflection;
using System.Globalization;


namespace Calibration_Lib
{
    public class IniFile
    {
        /// <summary>
        /// Public and mutable, so changing it redirects all later reads and writes to another file.
        /// </summary>
        public string path;
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;
        }
        public enum ErrorCode
        {
            WriteError,
            ReadError
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            // WritePrivateProfileString returns zero when the write fails.
            long written = WritePrivateProfileString(Section, Key, Value, this.path);
            if (written == 0)
                new Error<ErrorCode>(ErrorCode.WriteError, "Failed To Write:" + Section + ":" + Key + ":" + Value);
        }
        
        /// <summary>
        /// Reads into a 4096-character buffer. A missing key and a key with an empty value both
        /// come back as the empty default string, so both count as a read failure and throw
        /// Error&lt;ErrorCode&gt;.
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(4096);
            int i = GetPrivateProfileString(Section, Key, "", temp, 4096, this.path);
            if (temp.ToString() == "" || i == 0)
                throw new Error<ErrorCode>(ErrorCode.ReadError, "Failed To Read:" + Section + ":" + Key);
            return temp.ToString();
        }
        /// <summary>
        /// Returns true whenever it returns at all; a failure surfaces only as the rewrapped
        /// exception.
        /// </summary>
        public bool ReadData(string sectionStr, string itemStr, ref string dataStr)
        {
            bool result = true;
            try
            {
                dataStr = IniReadValue(sectionStr, itemStr);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Conversion uses the type's registered TypeConverter, so for an int, "12" becomes 12.
        /// Text that does not parse, or a missing key, throws and is rewrapped.
        /// </summary>
        public bool ReadDataItem<TDataType>(string sectionStr, string itemStr, ref TDataType value)
        {
            bool result = true;
            try
            {
                string content = IniReadValue(sectionStr, itemStr);
                value = (TDataType)TypeDescriptor.GetConverter(typeof(TDataType)).ConvertFromString(content);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Fills at most values.Length elements, into an array the caller has already allocated.
        /// With "1 2 3" and a two-element array, only 1 and 2 are stored. With a four-element
        /// array, the last element keeps its old value.
        /// </summary>
        public bool ReadDataArray<TDataType>(string sectionStr, string itemStr, ref TDataType[] values)
        {
            bool result = true;
            try
            {
                string sContent = IniReadValue(sectionStr, itemStr);
                // Splits on single spaces, the same separator WriteDataArray emits.
                string[] sContentArr = sContent.Split(' ');
                Int32 n = sContentArr.Length;
                if (values.Length < sContentArr.Length)
                    n = values.Length;
                for (Int32 itr = 0; itr < n; ++itr)
                {
                    values[itr] = (TDataType)TypeDescriptor.GetConverter(typeof(TDataType)).ConvertFromString(sContentArr[itr]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return result;
        }
        public bool ReadDataArrayHex<TDataType>(string sectionStr, string itemStr, ref TDataType[] values) where TDataType: IConvertible
        {
            bool result = true;
            try
            {
                string sContent = IniReadValue(sectionStr, itemStr);
                string[] sContentArr = sContent.Split(' ');
                Int32 n = sContentArr.Length;
                Int32 parsedOut;
                if (values.Length < sContentArr.Length)
                    n = values.Length;
                if (values.Length != 0)
                {
                    for (Int32 itr = 0; itr < n; ++itr)
                    {
                        // Each token is parsed as hexadecimal with no 0x prefix, so "1A FF" yields
                        // 26 and 255. A token that fails to parse is skipped, and that element
                        // keeps its old value.
                        if (Int32.TryParse(sContentArr[itr], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsedOut))
                        {
                            // ChangeType throws OverflowException when the value does not fit the
                            // target type. For example, "1FF" (511) into a byte leaves the loop
                            // through the catch, and the exception is rewrapped.
                            values[itr] = (TDataType)Convert.ChangeType(parsedOut, typeof(TDataType));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return result;
        }
        public bool ReadDataStruct<TDataType>(string sectionStr, ref TDataType data) where TDataType : struct
        {
            bool result = true;
            try
            {
                // Boxing gives the reflection-based ReadData one heap copy whose fields
                // FieldInfo.SetValue can change. Unboxing that copy afterwards carries the new
                // values back into the caller's struct.
                object tmpVal = data;
                result = ReadData(sectionStr, ref tmpVal);
                data = (TDataType)tmpVal;
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return result;
        }
        public bool ReadData<TDataType>(string sectionStr, ref TDataType data) where TDataType : class
        {
            bool result = true;
            try
            {
                // Uses the runtime type, which is how a boxed struct passed in from ReadDataStruct
                // exposes its own fields rather than those of object.
                Type objType = data.GetType();
                FieldInfo[] infosField = (objType.GetFields());
                FieldInfo info = infosField[infosField.Length - 1];

                // Fields are read in GetFields order. A missing or unconvertible key throws at
                // once, leaving earlier fields already updated and later ones untouched. Field
                // types other than the nine handled below, such as string or bool, are skipped
                // without a read.
                for (int i = 0; i < infosField.Length; i++)
                {
                    FieldInfo writeItem = infosField[i];
                    Type objFieldType = writeItem.FieldType;


                    if (objFieldType.Equals(typeof(byte)))
                    {
                        byte userData = 0;
                        if (ReadDataItem(sectionStr, writeItem.Name, ref userData))
                            writeItem.SetValue(data, userData);
                    }
                    else if (objFieldType.Equals(typeof(short)))
                    {
                        Int16 userData = 0;
                        if (ReadDataItem(sectionStr, writeItem.Name, ref userData))
                            writeItem.SetValue(data, userData);
                    }
                    else if (objFieldType.Equals(typeof(UInt16)))
                    {
                        UInt16 userData = 0;
                        if (ReadDataItem(sectionStr, writeItem.Name, ref userData))
                            writeItem.SetValue(data, userData);
                    }
                    else if (objFieldType.Equals(typeof(int)))
                    {
                        Int32 userData = 0;
                        if (ReadDataItem(sectionStr, writeItem.Name, ref userData))
                            writeItem.SetValue(data, userData);
                    }
                    else if (objFieldType.Equals(typeof(UInt32)))
                    {
                        UInt32 userData = 0;
                        if (ReadDataItem(sectionStr, writeItem.Name, ref userData))
                            writeItem.SetValue(data, userData);
                    }
                    else if (objFieldType.Equals(typeof(long)))
                    {
                        Int64 userData = 0;
                        if (ReadDataItem(sectionStr, writeItem.Name, ref userData))
                            writeItem.SetValue(data, userData);
                    }
                    else if (objFieldType.Equals(typeof(UInt64)))
                    {
                        UInt64 userData = 0;
                        if (ReadDataItem(sectionStr, writeItem.Name, ref userData))
                            writeItem.SetValue(data, userData);
                    }
                    else if (objFieldType.Equals(typeof(float)))
                    {
                        float userData = 0;
                        if (ReadDataItem(sectionStr, writeItem.Name, ref userData))
                            writeItem.SetValue(data, userData);
                    }
                    else if (objFieldType.Equals(typeof(Double)))
                    {
                        Double userData = 0;
                        if (ReadDataItem(sectionStr, writeItem.Name, ref userData))
                            writeItem.SetValue(data, userData);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return result;
        }
        //Write functions here
        public bool WriteData(string sectionStr, string itemStr, string dataStr)
        {
            bool result = true;
            try
            {
                IniWriteValue(sectionStr, itemStr, dataStr);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return result;
        }
        public bool WriteData<TDataType>(string sectionStr,TDataType data)
        {
            bool result = true;
            try
            {
                Type objType = data.GetType();
                FieldInfo[] infosField = (objType.GetFields());
                FieldInfo info = infosField[infosField.Length - 1];
                // Writes each public field as Name=value using ToString, which is the layout
                // ReadData expects. A null field value throws and is rewrapped.
                foreach (FieldInfo writeItem in infosField)
                    IniWriteValue(sectionStr, writeItem.Name, writeItem.GetValue(data).ToString());
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return result;
        }
        public bool WriteDataItem<TDataType>(string sectionStr, string itemStr, TDataType data)
        {
            bool result = true;
            try
            {
                IniWriteValue(sectionStr, itemStr, data.ToString());
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return result;
        }
        public bool WriteDataArray<TDataType>(string sectionStr, string itemStr, TDataType[] data)
        {
            bool result = true;
            string outStr = "";
            int length = data.Length;
            try
            {
                // Joins the elements with single spaces and no trailing separator, so {1, 2, 3}
                // becomes "1 2 3". An empty array writes an empty value, which IniReadValue would
                // later reject.
                for (int k = 0; k < length - 1; k++)
                {
                    outStr += data[k].ToString() + " ";
                }
                if (length > 0)
                    outStr += data[length - 1].ToString();
                IniWriteValue(sectionStr, itemStr, outStr);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            
            return result;
        }


        /// <summary>
        /// This reader does not throw on a missing or empty key: it returns true and leaves value
        /// unchanged. It returns false after converting a value that is present. A conversion
        /// failure still throws, and nothing here catches it.
        /// </summary>
        public bool ReadDataItem2<TDataType>(string sectionStr, string itemStr, ref TDataType value)
        {
            StringBuilder temp = new StringBuilder(4096);
            int i = GetPrivateProfileString(sectionStr, itemStr, "", temp, 4096, this.path);
            if (temp.ToString() == "" || i == 0)
                return true;
            value = (TDataType)TypeDescriptor.GetConverter(typeof(TDataType)).ConvertFromString(temp.ToString());
            return false;
        }
    }
}
