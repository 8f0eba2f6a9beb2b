/*
 * Writes CSV rows from arbitrary objects: addHeading emits one column name per public field and
 * addData the matching values. Both walk fields by reflection and call themselves again through
 * MakeGenericMethod for nested structs, classes and composite array elements, so one call flattens
 * a nested object into one line. A file must first be opened with one of the open overloads; every
 * write checks isOpen and does nothing otherwise. Writers use AutoFlush, and one static lock
 * shared by all instances serialises writes, closes and clears.
 */
using System;
using System.IO;
using System.Globalization;
using System.Reflection;

namespace Calibration_Lib
{
    public class DataLog
    {
        /// <summary>
        /// Static, so two DataLog objects writing to different files still wait on each other.
        /// </summary>
        protected static object m_locker = new object();
        protected StreamWriter m_outputFile;
        protected string m_path;
        protected string m_title;
        protected string m_filename;

        protected bool m_headingsWritten = false;

        /// <summary>
        /// DataLog constructor
        /// </summary>
        /// <param name="path">the location the datalog file will be saved</param>
        /// <param name="title">the start of the filename</param>
        public DataLog(string path, string title)
        {
            // Only stores the folder and title; no file exists until open is called.
            m_path = path + "\\DataLog\\";
            m_title = title;
        }

        public DataLog()
        {
            m_path = "";
            m_title = "";
        }

        /// <summary>
        /// Opens a datalogging file
        /// </summary>
        public void open()
        {
            // The timestamp runs down to milliseconds, so two opens in the same second get
            // different names; the month abbreviation follows the current culture.
            string fileName = m_path + "\\" + m_title + "_"
                + DateTime.Now.ToString("dd_MMM_yyyy_HH_mm_ss_fff")
                + ".csv";

            if (!Directory.Exists(m_path))
            {
                Directory.CreateDirectory(m_path);
            }

            // Closing first releases any writer from an earlier open before the new one replaces
            // it.
            close();

            m_outputFile = new StreamWriter(fileName, true);
            // AutoFlush pushes each write to the file at once, so rows already written are kept
            // without an explicit close.
            m_outputFile.AutoFlush = true;

            m_headingsWritten = false;
            m_filename = fileName;
        }

        /// <summary>
        /// Uses the given folder and name directly, ignoring the constructor's folder and title;
        /// with append false an existing file is truncated.
        /// </summary>
        public void open(string path, string fileName, bool append = true)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            close();

            m_outputFile = new StreamWriter(path + "\\" + fileName, append);
            m_outputFile.AutoFlush = true;

            m_headingsWritten = false;
            m_filename = path + "\\" + fileName;
        }
        public bool isOpen()
        {
            bool status = false;

            if(m_outputFile != null)
            {
                // A closed StreamWriter reports a null BaseStream, so a log that was closed and
                // not reopened counts as not open.
                status = (m_outputFile.BaseStream != null);
            }

            return status;
        }

        public virtual void close()
        {
            lock (m_locker)
            {
                // The writer reference is kept after Close; isOpen detects the closed state
                // through its stream.
                if (m_outputFile != null)
                {
                    m_outputFile.Close();
                    m_headingsWritten = false;
                }
            }
        }

        /// <summary>A class or struct is written field by field; strings, decimals, dates, enums
        /// and primitives are written as one value.</summary>
        private static bool IsWrittenByFields(Type type)
        {
            return (type.IsClass || (type.IsValueType && !type.IsEnum && !type.IsPrimitive))
                && type != typeof(string) && type != typeof(decimal) && type != typeof(DateTime);
        }

        /// <summary>
        /// Column names are field names: a nested field's names get the prefix "Field.", composite
        /// array elements get the suffix "_index", and simple array elements become "Field[index]",
        /// so an int[12] field named bin_data yields bin_data[0] to bin_data[11]. start, newLine,
        /// preTag and postTag serve these recursive calls.
        /// </summary>
        public void addHeading<T>(T data, bool start = true, bool newLine = true, string preTag ="", string postTag ="")
        {
            if (data == null) return;
            lock (m_locker)
            {
                if (isOpen())
                {
                    Type dataType = data.GetType();
                    FieldInfo[] fieldInfos = dataType.GetFields();
                    // Only the last field of a call with newLine true is left without a trailing
                    // comma; recursive calls pass newLine false, so each name they write is
                    // followed by a comma and the parent's next column lines up.
                    FieldInfo lastField = fieldInfos.Length > 0 ? fieldInfos[fieldInfos.Length - 1] : null;

                    foreach (FieldInfo field in fieldInfos)
                    {
                        if (field.FieldType.IsArray)
                        {
                            var arr = (Array)field.GetValue(data);
                            if (arr != null)
                            {
                                {
                                    int length = arr.Length - 1;
                                    int subIdx = 0;
                                    foreach (var subItem in arr)
                                    {
                                        Type subItemType = subItem == null ? field.FieldType.GetElementType() : subItem.GetType();
                                        if (IsWrittenByFields(subItemType))
                                        {
                                            Type datalogType = GetType();

                                            // GetMethod finds addHeading by name, and
                                            // MakeGenericMethod closes it over the element's
                                            // runtime type so that type's own fields are
                                            // reflected.
                                            MethodInfo mi = datalogType.GetMethod("addHeading");
                                            MethodInfo generaddData = mi.MakeGenericMethod(subItemType);
                                            var subData = subItem;

                                            object[] args = { subData, false, false, "", String.Format("_{0}",subIdx++)};

                                            generaddData.Invoke(this, args);
                                            
                                        }
                                        else
                                        {
                                            m_outputFile.Write("{0}[{1}]", preTag + field.Name + postTag, subIdx);
                                            if((subIdx >= length) && (field == lastField) && newLine)
                                            {
                                            }
                                            else
                                            {
                                                m_outputFile.Write(",");
                                                subIdx++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (field.FieldType.Name == "String")
                        {
                            if (!start)
                            {
                                m_outputFile.Write(",");
                            }
                            m_outputFile.Write(preTag + field.Name + postTag);

                            if ((field == lastField) && newLine)
                            {
                            }
                            else
                            {
                                m_outputFile.Write(",");
                            }

                        }
                        else if (IsWrittenByFields(field.FieldType))
                        {
                            Type datalogType = GetType();

                            MethodInfo mi = datalogType.GetMethod("addHeading");
                            MethodInfo generaddData = mi.MakeGenericMethod(field.FieldType);
                            var subData = field.GetValue(data);

                            object[] args = { subData, false, false, String.Format("{0}.",field.Name), postTag};

                            generaddData.Invoke(this, args);
                        }
                        else
                        {
                            m_outputFile.Write(preTag + field.Name + postTag);
                            if ((field == lastField) && newLine)
                            {
                            }
                            else
                            {
                                m_outputFile.Write(",");
                            }
                        }
                    }

                    // Only the top-level call ends the line; nested calls keep writing into the
                    // same row.
                    if (newLine)
                    {
                        m_outputFile.WriteLine();
                    }

                }
            }
        }

        /// <summary>
        /// Mirrors addHeading field for field, so values line up with the headings written for the
        /// same type; arrays, nested types and the final-comma rule follow the same paths.
        /// </summary>
        public void addData<T>(T data, bool start = true, bool newLine = true)
        {
            if (data == null) return;
            lock (m_locker)
            {
                if (isOpen())
                {
                    // A fixed en-US culture keeps a dot as the decimal separator, so a machine
                    // culture using a decimal comma cannot split one value into two CSV columns.
                    CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");

                    Type dataType = data.GetType();
                    FieldInfo[] fieldInfos = dataType.GetFields();
                    FieldInfo lastField = fieldInfos.Length > 0 ? fieldInfos[fieldInfos.Length - 1] : null;

                    foreach (FieldInfo field in fieldInfos)
                    {
                        if (field.FieldType.IsArray)
                        {
                            var arr = (Array)field.GetValue(data);
                            if (arr != null)
                            {
                                {
                                    int length = arr.Length - 1;
                                    int idx = 0;
                                    foreach (var item in arr)
                                    {
                                        Type itemType = item == null ? field.FieldType.GetElementType() : item.GetType();
                                        if (IsWrittenByFields(itemType))
                                        {
                                            Type datalogType = GetType();

                                            MethodInfo mi = datalogType.GetMethod("addData");
                                            MethodInfo generaddData = mi.MakeGenericMethod(itemType);
                                            var subData = item;

                                            object[] args = { subData, false, false };

                                            generaddData.Invoke(this, args);

                                        }
                                        else
                                        {
                                            m_outputFile.Write(formatData(item, culture));
                                            if ((idx >= length) && (field == lastField) && newLine)
                                            {
                                            }
                                            else
                                            {
                                                m_outputFile.Write(",");
                                                idx++;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        else if (field.FieldType.Name == "String")
                        {
                            if (!start)
                            {
                                m_outputFile.Write(",");
                            }
                            m_outputFile.Write(field.GetValue(data));

                            if ((field == lastField) && newLine)
                            {
                            }
                            else
                            {
                                m_outputFile.Write(",");
                            }

                        }
                        else if (IsWrittenByFields(field.FieldType))
                        {
                            Type datalogType = GetType();

                            MethodInfo mi = datalogType.GetMethod("addData");
                            MethodInfo generaddData = mi.MakeGenericMethod(field.FieldType);
                            var subData = field.GetValue(data);

                            object[] args = { subData, false, false};

                            generaddData.Invoke(this, args);
                        }
                        else
                        {
                            m_outputFile.Write(formatData(field.GetValue(data), culture));
                            if ((field == lastField) && newLine)
                            {
                            }
                            else
                            {
                                m_outputFile.Write(",");
                            }
                        }
                    }

                    if (newLine)
                    {
                        m_outputFile.WriteLine();
                    }
                }
            }
        }

        private string formatData<T>(T data, CultureInfo culture)
        {
            string ret = "";
            // Only float, double and decimal go through the culture; the empty format string
            // selects the general format, so 1.5f is written as 1.5. Null gives an empty field,
            // and other values use ToString.
            if ((data is float) || (data is double) || (data is decimal))
            {
                ret = ((IFormattable)data).ToString("", culture);
            }
            else if (data != null)
            {
                ret = data.ToString();
            }

            return ret;
        }
        /// <summary>
        /// Truncates the current file by reopening it under the same name with append false;
        /// headings are not rewritten, and nothing happens when the log is not open.
        /// </summary>
        public void clear()
        {
            lock (m_locker)
            {
                if (isOpen())
                {
                    if (m_outputFile != null)
                    {
                        m_outputFile.Close();
                        m_outputFile = new StreamWriter(m_filename, false);
                        m_outputFile.AutoFlush = true;
                    }
                }
            }
        }
    }
}
