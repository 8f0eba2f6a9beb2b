/*
 * Turns command-line arguments into run flags, schedule times, a log path and a serial number.
 * TryParse offers each argument to a list of parsers in order; the first one that accepts it
 * applies its setting, and an argument that no parser accepts makes the whole parse fail with a
 * null result. After a successful parse, stage mode adjusts silent mode. Plain switches use fully
 * anchored patterns, while switches that take a value check their format and range in their own
 * parser classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NORSAVEX.Model
{
    public class ParameterInfo
    {
        public bool IsStage { get; private set; } = false;

        public bool IsDisableLogger { get; private set; } = false;

        public bool IsDebug { get; private set; } = false;

        public string SerialNumber { get; private set; } = null;

        public bool IsHelp { get; private set; } = false;

        public bool IsSilentMode { get; private set; } = false;

        public bool IsFoceAll { get; private set; } = false;

        public bool IsAutoInstall { get; private set; } = false;

        public bool IsCheckVersion { get; private set; } = false;

        public bool IsChangeLogPath { get; private set; } = false;

        public bool IsBreakOff { get; private set; } = false;

        public string LogPath { get; private set; }

        public int? ScheduleUpdateTime { get; private set; }

        public int? ScheduleDetectTime { get; private set; }

        /// <summary>
        /// The UI is hidden for check-version or silent runs; automation additionally covers
        /// noninteractive install.
        /// </summary>
        public bool IsUIHidden => IsCheckVersion || IsSilentMode;

        public bool EnableAutomation => IsCheckVersion || IsSilentMode || IsAutoInstall;

        private readonly string[] _argArray;

        /// <summary>
        /// Any stops at the first parser that returns true. Plain switch patterns are anchored at
        /// both ends, so -s does not take -sd=5 or -sn=AB1, which reach the value parsers further
        /// down the list.
        /// </summary>
        private readonly List<IParameterParser> _parseList = new List<IParameterParser>()
        {
            new ParameterParser("^-disableLog$", p => p.IsDisableLogger = true),
            new ParameterParser(@"^(-stage|-st|\/st)$", p => p.IsStage = true),
            new ParameterParser("^(-s|-silent|\\/s)$", p => p.IsSilentMode = true),
            new ParameterParser("^(-f|-force|\\/f)$", p => p.IsFoceAll = true),
            new ParameterParser("^(-ni|-noninteractive|\\/ni)$", p => p.IsAutoInstall = true),
            new ParameterParser("^(-c|-check|\\/c)$", p => p.IsCheckVersion = true),
            new ParameterParser("^(-h|-help|\\/h)$", p => p.IsHelp = true),
            new ParameterParser("^-debug$", p=>p.IsDebug =true),
            new ParameterParser("^-skipcheck$", p =>{ }),
            new ParameterParser("^-bo$",p => p.IsBreakOff = true),
            new SetDetectParameterParser(),
            new SetUpdateParameterParser(),
            new InstallLogPathParameterParser(),
            new SerialNumberParameterParser()
        };

        /// <summary>
        /// A null argument array is stored as empty, so ToString can always join it.
        /// </summary>
        private ParameterInfo(string[] args)
        {
            _argArray = args ?? new string[] { };
            LogPath = string.Empty;
        }

        public static bool TryParse(string[] args, out ParameterInfo info)
        {
            info = null;

            // No arguments at all is a valid run with every default.
            if (args == null || args.Length == 0)
            {
                info = new ParameterInfo(args);
                return true;
            }

            ParameterInfo parameter = new ParameterInfo(args);
            Boolean isPass = true;

            // Every argument is checked even after one has failed; with -su=2000 the update parser
            // rejects the range, no other parser matches, and TryParse returns false with info
            // null.
            foreach (var arg in args)
            {
                if (!parameter._parseList.Any(p => p.Parse(arg, ref parameter)))
                    isPass = false;
            }

            if (isPass)
            {
                info = parameter;
                CheckParameter(info);
            }

            return isPass;

            //檢查參數的設定是否合理，不合理的要再重新設定。
            void CheckParameter(ParameterInfo param)
            {
                // Stage mode sets silent to the opposite of noninteractive: -stage alone turns
                // silent on, while -stage -ni turns it off even when -s was also given.
                if (param?.IsStage == true)
                    param.IsSilentMode = !param.IsAutoInstall;
            }
        }

        public override string ToString()
        {
            // Shows the raw arguments joined by spaces, or N/A when there were none.
            var parameter = _argArray.Any() ? string.Join(" ",_argArray) : "N/A";

            return $"Get the parameter of App: {parameter}";
        }

        #region For parsers

        internal class SetUpdateParameterParser : IParameterParser
        {
            public bool Parse(string arg, ref ParameterInfo info)
            {
                // Takes -setupdate= or -su= followed by digits at the end of the argument; 0 to
                // 1440 passes, so -su=90 sets 90, and -su=1500 is stored on an instance that
                // TryParse then discards.
                var match = Regex.Match(arg, @"-(setupdate|su)=(?<update>\d+)$");
                if (match.Success)
                {
                    info.ScheduleUpdateTime = int.Parse(match.Groups["update"].Value);
                    if (info.ScheduleUpdateTime < 0 || info.ScheduleUpdateTime > 1440)
                        return false;

                    return true;
                }

                return false;
            }
        }

        internal class SetDetectParameterParser : IParameterParser
        {
            public bool Parse(string arg, ref ParameterInfo info)
            {
                // Takes -sd, /sd or -setdetect with a number from 1 to 60; -sd=0 and -sd=61 are
                // rejected.
                var match = Regex.Match(arg, @"((([-\/]sd)|(-setdetect))=(?<detect>\d+))$");
                if(match.Success)
                {
                    info.ScheduleDetectTime = int.Parse(match.Groups["detect"].Value);
                    if (info.ScheduleDetectTime < 1 || info.ScheduleDetectTime >60)
                        return false;

                    return true;
                }

                return false;
            }
        }

        internal class InstallLogPathParameterParser : IParameterParser
        {
            public bool Parse(string arg, ref ParameterInfo info)
            {
                // The path must start with a word character and colon or with a backslash, then
                // have backslash-separated segments of letters, digits, underscore, hyphen, dot or
                // whitespace; -installLogPath=C:\Logs\Tool passes, while a bare C: or forward
                // slashes fail.
                var match = Regex.Match(arg, @"(-installLogPath=(?<path>((?:[\w]\:|\\)(\\[a-zA-Z_\-\s0-9\.]+)+)))$");
                if(match.Success)
                {
                    info.IsChangeLogPath = true;
                    info.LogPath = match.Groups["path"].Value;
                    return true;
                }

                return false;
            }
        }

        internal class SerialNumberParameterParser : IParameterParser
        {
            public bool Parse(string arg, ref ParameterInfo info)
            {
                // The value must be one or more word characters, so -sn=AB12 sets AB12, while a
                // value containing a hyphen is rejected.
                var match = Regex.Match(arg, @"((([-\/]sn)|(-serialnumber))=(?<sn>\w+))$");
                if(match.Success)
                {
                    info.SerialNumber = match.Groups["sn"].Value;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Plain switch parser: a pattern and the action applied to the instance when the argument
        /// matches it.
        /// </summary>
        internal class ParameterParser : IParameterParser
        {
            private readonly string _matchPattern;

            private readonly Action<ParameterInfo> _applyAction;

            public ParameterParser(string matchPattern, Action<ParameterInfo> applyAction)
            {
                _matchPattern = matchPattern;
                _applyAction = applyAction;
            }

            public bool Parse(string arg, ref ParameterInfo info)
            {
                if(Regex.IsMatch(arg, _matchPattern))
                {
                    _applyAction(info);
                    return true;
                }

                return false;
            }
        }

        #endregion
    }
}
