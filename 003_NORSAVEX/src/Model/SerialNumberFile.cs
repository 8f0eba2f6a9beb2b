/*
 * Loads a CSV file of serial numbers in which each column is a separate group named by the header
 * row, then answers whether a number appears in any group. Initialize reads the file once; later
 * calls return true without reading it again, while a missing file or a parse error returns false.
 * Each group keeps its numbers without duplicates or empty entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using NORSAVEX.Utility;
using Microsoft.VisualBasic.FileIO;

namespace NORSAVEX.Model
{
    public class SerialNumberFile
    {
        private readonly string _path;

        /// <summary>
        /// A null or empty path reads as missing without touching the disk.
        /// </summary>
        public bool IsExist => string.IsNullOrEmpty(_path) ? false : File.Exists(_path);

        public SerialNumberFile(string path)
        {
            _path = path;
        }

        public bool IsInitialized { get; private set; }

        private SerialNumberGroup[] Groups { get; set; }

        /// <summary>
        /// Has to succeed before Contain is called, because Groups is set only here.
        /// </summary>
        public bool Initialize()
        {
            // Existence is checked before the initialized flag, so a file removed after loading
            // makes later calls return false.
            if (!IsExist) return false;

            if (IsInitialized) return true;

            try
            {
                var parser = new TextFieldParser(_path, Encoding.UTF8);
                parser.Delimiters = new[] { "," };
                parser.TextFieldType = FieldType.Delimited;

                using (parser)
                {
                    try
                    {
                        //第一行是title，作為Group的title用
                        //一行行的讀取csv的內容
                        string[] headerArray = parser.ReadFields();

                        //尋找出有幾個Group，並且設置好各個Title的資料
                        Groups = ParseSerialNumberGroups(headerArray);

                        // Cell i of each data row goes to group i: with headers A,B and the row
                        // x,y,z, x joins A, y joins B, and z is logged and skipped; empty cells
                        // are ignored.
                        while (!parser.EndOfData)
                        {
                            string[] eachLineArray = parser.ReadFields();
                            for (int i = 0; i < eachLineArray.Length; i++)
                            {
                                if(!string.IsNullOrEmpty(eachLineArray[i]))
                                {
                                    if(i >= Groups.Length)
                                    {
                                        LoggerHost.Current.Logger.Warn($"The serial number record is out of range. index:{i}, groups length:{Groups.Length}, path:{_path}");
                                        continue;
                                    }

                                    Groups[i].AddSerialNumber(eachLineArray[i]);
                                }
                            }
                        }

                        var groupsCount = GetGroupsCount();
                        // An empty result is only logged; Initialize still succeeds and
                        // IsInitialized becomes true.
                        if(groupsCount == 0)
                        {
                            LoggerHost.Current.Logger.Warn($"This serial number groups is empty. path:{_path}");
                        }
                        else
                        {
                            LoggerHost.Current.Logger.Info($"Success to Initialize {nameof(SerialNumberFile)}. count:{groupsCount} path:{_path}");
                        }

                        IsInitialized = true;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // A malformed row stops loading; the parser's error line number and text
                        // are logged, and Initialize returns false with IsInitialized still false.
                        LoggerHost.Current.Logger.Error($"Fail to parse csv. error line number:{parser.ErrorLineNumber}, error line message:{parser.ErrorLine}, path:{_path}",ex);
                    }
                }
                
            }
            catch(Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to  Initialize. path:{_path}", ex);
            }

            return false;
        }

        public bool Contain(string number)
        {
            // A number counts as present when any column holds it; the comparison is exact and
            // case-sensitive.
            return Groups.Any(p => p.Contain(number));
        }

        /// <summary>
        /// Builds one group per header column with 1-based indexes, naming an empty header after
        /// its index, so an empty second header becomes Index_2; on an exception the groups built
        /// so far are returned.
        /// </summary>
        private SerialNumberGroup[] ParseSerialNumberGroups(string[] headerArray)
        {
            List<SerialNumberGroup> groupList = new List<SerialNumberGroup>();
            try
            {
                for (int i = 0; i < headerArray.Length; i++)
                {
                    var index = i + 1;

                    string header;
                    if (string.IsNullOrEmpty(headerArray[i]))
                    {
                        LoggerHost.Current.Logger.Warn($"The header of serial number group is empty. index: {index}, path: {_path}");
                        header = $"Index_{index}";
                    }
                    else
                    {
                        header = headerArray[i];
                    }

                    SerialNumberGroup group = new SerialNumberGroup(header, index);
                    groupList.Add(group);
                }
            }
            catch(Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to ParseSerialNumberGroups. path:{_path}", ex);
            }

            return groupList.ToArray();
        }

        /// <summary>
        /// Total entries across all groups; a number listed in two columns counts twice.
        /// </summary>
        private int GetGroupsCount() => Groups.Sum(p => p.Length);
    }

    /// <summary>
    /// One column of serial numbers with its header and 1-based column index.
    /// </summary>
    internal class SerialNumberGroup
    {
        public int Index { get; }

        public string Header { get; }

        public int Length => _serialNumberList.Count;

        private readonly List<string> _serialNumberList = new List<string>();

        public SerialNumberGroup(string header,int index)
        {
            Index = index;
            Header = header;
        }

        internal void AddSerialNumber(string number)
        {
            // Empty values and repeats are dropped, so a group holds distinct numbers; each add
            // scans the whole list first.
            if (string.IsNullOrEmpty(number) || _serialNumberList.Any(p => p == number)) return;

            _serialNumberList.Add(number);
        }

        public bool Contain(string number)
        {
            // Empty input never matches.
            if (string.IsNullOrEmpty(number)) return false;

            return _serialNumberList.Contains(number);
        }
    }
}
