/*
 * Runs calibration and check commands against a Calibration_Lib setting object, and reports each
 * outcome on the console and in a result file. The constructor fetches that object, copies its
 * settings and resets the pass flags. After that, ProcessCmd runs the one command chosen by
 * CalCmd, or Process reads command names from standard input until quit or end of input. Each
 * calibration step calls RunCommand, treats zero as pass, and records a per-step flag, result
 * string and measured values; non-zero codes are decoded by MessageShow. After every step the
 * seven pass flags are ANDed into an overall PASS or FAIL that goes to CreateResultFile, and
 * ConsoleOutputResult prints the step's line by matching its name string.
 */
using System;
using Calibration_Lib; 


    
namespace CalibrationTool
{
    /// <summary>
    /// One instance serves one run. The command given to the constructor, the pass flags and the
    /// measured values all live in fields. The flags are reset to true only by the constructor's
    /// SetCalStatus(Initial) call, so they carry over between commands typed into Process.
    /// </summary>
    class CalibrationCmd
    {
        /// <summary>
        /// Numeric command codes that ProcessCmd switches on. Accuracy64 reaches a case with no
        /// body. invalidCmd, like any value without a case, makes ProcessCmd do nothing at all.
        /// </summary>
        public enum CalCmd
        {
            refspad_nvm = 1,           
            offset_nvm = 2,
            Refspad = 3,
            CrossTalk64 = 4,
            CrossTalk16 = 5,
            Offset64 = 6,
            Offset16  = 7,
            Calibrateall = 8,    
            Accuracy16   = 9,
            Accuracy64   = 10,
            Version      = 11,
            HWCheck      = 12,
            ChangeMode   = 13,
            invalidCmd = 99,
        };
        // status of the cmdline
        private enum CalState
        {
            /// <summary>
            /// Only Initial and CalxTalkDone make SetCalStatus do more than store the state in
            /// m_CalStatus.
            /// </summary>
            Initial,
            CalOffsetSel,
            CalOffsetDone,
            CalxTalkSel,
            CalxTalkDone
        };
        private int m_OffsetInnerVal;  
        private int m_OffsetOuterVal;
        private CalState m_CalStatus = CalState.Initial;
        /// <summary>
        /// Set true or false after each RunCommand result and reset to false by
        /// SetCalStatus(Initial), so it reflects only the most recent step.
        /// </summary>
        private bool m_bCalPass = false;
        CalCmd m_cmd;
        /// <summary>
        /// Both this and m_offsetReflectence are copied from the setting object's OffsetHeight and
        /// Offset_Reflectence in the constructor.
        /// </summary>
        uint m_offsetheight = 0; 
        uint m_offsetReflectence=0;
        /// <summary>
        /// Starts from the setting object's WriteToISS and is replaced by the constructor argument
        /// when the two differ. ConsoleOutputResult uses it to decide whether to print the ISS save
        /// notices.
        /// </summary>
        bool m_writetoiss = false;
        /// ///////////////////////////////////////////////////////////////////
        ///    ConsoleOutputResult() will be used to show all the result to cmd
        ///    And it will be very useful when using cmdline          
        /// ///////////////////////////////////////////////////////////////////
      
        bool m_funcstatus = false;
        /// <summary>
        /// Per-step pass flags that are ANDed into the overall verdict. m_funcstatus covers the
        /// refspad NVM read, then 1 the offset NVM read, 2 refspad calibration, 3 xtalk16, 4
        /// xtalk64, 5 offset16 and 6 offset64. CmdCalibrateAll and Process set the matching
        /// numbered flag, while the single-command Cmd* methods set only m_funcstatus. All flags
        /// start true, so a single false flag keeps every later verdict at FAIL until that same
        /// step passes again.
        /// </summary>
        bool m_funcstatus1 = false;
        bool m_funcstatus2 = false;
        bool m_funcstatus3 = false;
        bool m_funcstatus4 = false;
        bool m_funcstatus5 = false;
        bool m_funcstatus6 = false;

        protected System.IO.FileStream m_DebugFile1;
        /// <summary>
        /// Taken from the setting object's m_DebugStreamWriter1 in the constructor; this class only
        /// holds the reference.
        /// </summary>
        protected System.IO.StreamWriter m_debugStreamer1;

        //run report string

        private string finalres = "";
        /// <summary>
        /// Per-step PASS or FAIL text, numbered like the flags: m_CalResult for the refspad NVM
        /// read through m_CalResult6 for offset64. Each step overwrites only its own string.
        /// </summary>
        private string m_CalResult = "";
        private string m_CalResult1 = "";
        private string m_CalResult2 = "";
        private string m_CalResult3 = "";
        private string m_CalResult4 = "";
        private string m_CalResult5 = "";
        private string m_CalResult6 = "";
        private string m_ErrorCode = "";
        private string m_ErrorCode1 = "";
        private string m_ErrorCode2 = "";
        private string m_ErrorCode3 = "";
        private string m_ErrorCode4 = "";
        private string m_ErrorCode5 = "";
        private string m_ErrorCode6 = "";
        string key = "";
        /// <summary>
        /// Distance and signal rate copied from DistanceL5 and SignalRateL5 after a passing step.
        /// Slot 1 is filled by the offset NVM read, 2 by xtalk16, 3 by xtalk64, 4 by offset16 and 5
        /// by offset64. A failing step leaves the previous values in place, but ConsoleOutputResult
        /// prints them only when iPass is zero, so stale numbers never appear next to a FAIL line.
        /// </summary>
        int m_Distance1;
        float m_SignalRate1;


        int m_Distance2;
        float m_SignalRate2;

        int m_Distance3;
        float m_SignalRate3;

        int m_Distance4;
        float m_SignalRate4;

        int m_Distance5;
        float m_SignalRate5;

        /// <summary>
        /// Overwritten in the constructor from the setting object's LogEnable.
        /// </summary>
        bool m_logEnable = true;

        /// <summary>
        /// Replaced by the setting object's xTalkThreshold in the constructor, so this initializer
        /// holds only until then.
        /// </summary>
        float m_xTalkThreshold = 4.65f;
        /// <summary>
        /// Printed by SetCalStatus when the state becomes CalxTalkDone; nothing in this class
        /// changes it after initialization.
        /// </summary>
        float m_xTalkCalVal = 11.2f;

        /// <summary>
        /// Every command goes through this setting object. It is assigned in the constructor, and
        /// every other method dereferences it without a null check. RunCommand returns 0 on pass
        /// and a packed non-zero code on failure, which MessageShow splits into a source and a
        /// detail code.
        /// </summary>
        Calibration_Lib.ISHSetting m_dataset = null;
        ///////////////////////////////////////////////////////////////////
        /////       CmdCaldataRefspadNvm() will do get_caldata_refspad_nvm
        ///////////////////////////////////////////////////////////////////
       
        private void CmdCaldataRefspadNvm(string value)
        {
            // Runs the refspad NVM read and records it in m_funcstatus. On failure this step does
            // not close the output file or data log, and it does not call MessageShow, so only
            // ConsoleOutputResult reports the raw code.
            int iPass = 0;
            SetCalStatus(CalState.CalOffsetSel);          
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_NVM_REFSPAD);                              
            if (iPass == 0)
            {
                m_bCalPass = true;
                m_CalResult = "PASS";
                m_funcstatus = true;
            }
            else
            {
                m_bCalPass = false;                
                m_CalResult = "FAIL";
                m_funcstatus = false;
            }
                     
            SetCalStatus(CalState.CalOffsetDone);

            // run report code begin 

            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                // The verdict is PASS only when all seven flags are true. CreateResultFile is
                // called after every command, so the file always holds the combined state of all
                // steps so far, not just this one. For example, right after construction all flags
                // are true, so this step's own result decides the verdict.
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            // Zero rate and distance are passed because the refspad read captures no measurement;
            // the matching branch in ConsoleOutputResult does not print them.
            ConsoleOutputResult(value, iPass,0,0, m_writetoiss);
            // run report code end

        }
       
        ///////////////////////////////////////////////////////////////////
        //      CmdCaldataOffsetNvm() will do get_caldata_offset_nvm        
        /////////////////////////////////////////////////////////////////// 
        private void CmdCaldataOffsetNvm(string value)
        {
            int iPass = 0;
            SetCalStatus(CalState.CalOffsetSel);            
            // Runs CMD_NVM16_OFFSET. On pass the measured distance and rate go into slot 1 and
            // m_CalResult1, and the flag set is m_funcstatus.
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_NVM16_OFFSET);                        
            if (iPass == 0)
            {
                m_bCalPass = true;

                m_Distance1 = m_dataset.DistanceL5;
                m_SignalRate1 = m_dataset.SignalRateL5;
                m_funcstatus = true;
                m_CalResult1 = "PASS";
            }
            else
            {
                m_bCalPass = false;
                m_CalResult1 = "FAIL";
                m_funcstatus = false;
                // On failure the output file (closed with argument false) and the data log are
                // closed first. The FAIL verdict is still written by CreateResultFile below.
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
             
            }
            
            SetCalStatus(CalState.CalOffsetDone);
            // MessageShow returns at once for zero; for a non-zero code it prints a decoded
            // description before the summary line.
            MessageShow(iPass);
            // run report code begin          
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            // Slot-1 values are passed so the pass line can show the rate in kcps/SPAD and the
            // distance in mm.
            ConsoleOutputResult(value, iPass, m_SignalRate1, m_Distance1, m_writetoiss);
            // run report code end
           
        }
        ///////////////////////////////////////////////////////////////////
        //  CmdCalibrateRefspad() will do calibrate_refspad  
        /////////////////////////////////////////////////////////////////// 
        private void CmdCalibrateRefspad(string value)
        {
            int iPass = 0;
            SetCalStatus(CalState.CalOffsetSel);            
            // Runs CMD_REFSPAD_CAL. The result text goes to m_CalResult2 and the pass flag to
            // m_funcstatus, which leaves m_funcstatus2 at the value it already had.
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_REFSPAD_CAL);                        
            // Check Command ans set variable to result screen --------------------------
            if (iPass == 0)
            {
                m_bCalPass = true;
                m_CalResult2 = "PASS";
                m_funcstatus = true;
            }
            else
            {
                m_bCalPass = false;
                m_CalResult2 = "FAIL";
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
                m_funcstatus = false;
            }
                     
            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(iPass);
            // run report code begin           
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            // Refspad calibration stores no measurement, so zeros are passed and not printed.
            ConsoleOutputResult(value, iPass,0,0, m_writetoiss);
            // run report code end
        }
        ///////////////////////////////////////////////////////////////////
        //  CmdCalibrateXtalk16() will do calibrate_xtalk16  
        /////////////////////////////////////////////////////////////////// 
        private void CmdCalibrateXtalk16(string value)
        {
            int iPass = 0;
            SetCalStatus(CalState.CalOffsetSel);           
            // Runs CMD_XTALK16_CAL. On pass the values go into slot 2 and the text into
            // m_CalResult3. Slot numbers trail result numbers by one because the two refspad steps
            // store no measurements.
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_XTALK16_CAL);                        
            if (iPass == 0)
            {
                m_bCalPass = true;
                
                m_Distance2 = m_dataset.DistanceL5;
                m_SignalRate2 = m_dataset.SignalRateL5;
                m_CalResult3 = "PASS";
                m_funcstatus = true;                
                
            }
            else
            {
                m_bCalPass = false;
                m_CalResult3 = "FAIL"; 
                m_funcstatus = false;
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
            }
            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(iPass);
            // run report code begin           
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            ConsoleOutputResult(value, iPass, m_SignalRate2, m_Distance2, m_writetoiss);
            // run report code end

        }
        ///////////////////////////////////////////////////////////////////
        //  CmdCalibrateXtalk64() will do calibrate_xtalk64    
        /////////////////////////////////////////////////////////////////// 
        private void CmdCalibrateXtalk64(string value)
        {
            int iPass = 0;
            SetCalStatus(CalState.CalOffsetSel);            
            // Runs CMD_XTALK64_CAL. On pass the values go into slot 3 and the text into
            // m_CalResult4.
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_XTALK64_CAL);                       
            if (iPass == 0)
            {
                m_bCalPass = true;

                m_Distance3 = m_dataset.DistanceL5;
                m_SignalRate3 = m_dataset.SignalRateL5;
                m_funcstatus = true;
                m_CalResult4 = "PASS";

            }
            else
            {
                m_bCalPass = false;
                m_CalResult4 = "FAIL";
                m_funcstatus = false;
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
            }
            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(iPass);
            // run report code begin            
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            ConsoleOutputResult(value, iPass, m_SignalRate3, m_Distance3, m_writetoiss);
            // run report code end
        }
        ///////////////////////////////////////////////////////////////////
        //  CmdCalibrateOffset16() will do calibrate_offset16    
        /////////////////////////////////////////////////////////////////// 
        private void CmdCalibrateOffset16(string value)
        {
            // Unlike the other calibration methods, this one does not set CalOffsetSel before
            // running, though it still sets CalOffsetDone afterwards. On pass the values go into
            // slot 4 and the text into m_CalResult5.
            int iPass = 0;  
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_OFFSET16_CAL);                            
            // Check Command ans set variable to result screen --------------------------
            if (iPass == 0)
            {
                m_bCalPass = true;

                m_Distance4 = m_dataset.DistanceL5;
                m_SignalRate4 = m_dataset.SignalRateL5;

                m_CalResult5 = "PASS";
                m_funcstatus = true;


            }
            else
            {
                m_bCalPass = false;                
                m_CalResult5 = "FAIL";   
                m_funcstatus = false;
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
            }
            
            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(iPass);
            // run report code begin           
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            ConsoleOutputResult(value, iPass, m_SignalRate4, m_Distance4, m_writetoiss);
            // run report code end

        }
        ///////////////////////////////////////////////////////////////////
        //  CmdCalibrateOffset64() will do calibrate_offset64    
        /////////////////////////////////////////////////////////////////// 
        private void CmdCalibrateOffset64(string value)
        {
            int iPass = 0;  
            SetCalStatus(CalState.CalOffsetSel);  
            // Runs CMD_OFFSET64_CAL. On pass the values go into slot 5 and the text into
            // m_CalResult6.
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_OFFSET64_CAL);                            
            // Check Command ans set variable to result screen --------------------------
            if (iPass == 0)
            {
                m_bCalPass = true;

                m_Distance5 = m_dataset.DistanceL5;
                m_SignalRate5 = m_dataset.SignalRateL5;
                m_CalResult6 = "PASS";
                m_funcstatus = true;
                m_CalResult6 = "PASS";
            }
            else
            {
                m_bCalPass = false;                
                m_CalResult6 = "FAIL"; 
                m_funcstatus = false;
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
            }
           
         
            SetCalStatus(CalState.CalOffsetDone);
            MessageShow(iPass);
            // run report code begin
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            ConsoleOutputResult(value, iPass, m_SignalRate5, m_Distance5, m_writetoiss);
            // run report code end

        }

        ///////////////////////////////////////////////////////////////////
        ///             CmdVersion() will show the version
        /////////////////////////////////////////////////////////////////// 
        private void CmdVersion(string value)
        {
            // No device command runs here, so iPass stays 0. ConsoleOutputResult's version branch
            // prints the setting object's AppVersion and FwVersion, and the rate and distance
            // arguments are not printed.
            int iPass = 0;
            ConsoleOutputResult(value, iPass,m_SignalRate5,m_Distance5, m_writetoiss);

        }
        /// <summary>
        /// Runs CMD_ChangeMode and prints its return code. On pass it waits 2000 ms before
        /// returning; on failure it returns at once. No flag, result string, result file or
        /// ConsoleOutputResult call is involved.
        /// </summary>
        private void CmdChangeMode(string value)
        {
            int iPass = 0;

            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_ChangeMode);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_ChangeMode ret-1={0}PASS", iPass);
                System.Threading.Thread.Sleep(2000);
            }
            else
            {
                System.Console.WriteLine("CMD_ChangeMode ret={0}fail", iPass);
            }
        }
        ///////////////////////////////////////////////////////////////////
        //             CmdHWCheck() will do hardware check
        /////////////////////////////////////////////////////////////////// 
        private void CmdHWCheck(string value)
        {
            int iPass = 0;
            
            // Sets the setting object's m_skiprangecheck before the version query and leaves it
            // set, so later RunCommand calls through m_dataset also see it as true.
            m_dataset.m_skiprangecheck = true;
            // A failed CMD_VERSION ends the check before any ranging run and before the final
            // report.
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_VERSION);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_VERSION ret={0}PASS", iPass);
            }
            else
            {
                System.Console.WriteLine("CMD_VERSION ret={0}fail", iPass);
                return;
            }

            // Three CMD_RANGING_16 runs follow, with a 100 ms pause before the first and 200 ms
            // before each later one. A failure of the first run is printed and the sequence
            // continues. A failure of the second or third returns at once, skipping the final
            // report.
            System.Threading.Thread.Sleep(100);
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_RANGING_16);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_HWCheck ret={0}", iPass);
            }
            else
            {
                System.Console.WriteLine("CMD_HWCheck ret={0}fail", iPass);
            }
            System.Threading.Thread.Sleep(200);
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_RANGING_16);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_HWCheck ret={0}", iPass);
            }
            else
            {
                System.Console.WriteLine("CMD_HWCheck ret={0}fail", iPass);
                return;
            }

            System.Threading.Thread.Sleep(200);
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_RANGING_16);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_HWCheck ret={0}", iPass);
            }
            else
            {
                System.Console.WriteLine("CMD_HWCheck ret={0}fail", iPass);
                return;
            }

            System.Threading.Thread.Sleep(200);
            System.Console.WriteLine("CMD_HWCheck Done");

            // Reached only when the second and third ranging runs passed, so iPass is 0 here. The
            // name "hw" matches no branch of ConsoleOutputResult, so only the leading blank line
            // is printed.
            ConsoleOutputResult(value, iPass,m_SignalRate5,m_Distance5, m_writetoiss);
        }
        /// <summary>
        /// Runs a version query, four CMD_RANGING_16 runs and then CMD_XTALK64_CAL, printing each
        /// return code. Any failure before the crosstalk step returns at once. Nothing is stored in
        /// the flags, slots or result file. ConsoleOutputResult is not called here, so its acc16
        /// branch is not reached from this method.
        /// </summary>
        private void CmdAcc16(string value)
        {

            int iPass = 0;
          
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_VERSION);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_VERSION-A ret={0}PASS", iPass);
            }
            else
            {
                System.Console.WriteLine("CMD_VERSION ret={0}fail", iPass);
                return ;
            }
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_RANGING_16);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_RANGING_16 ret={0}", iPass);
               
            }
            else
            {
                System.Console.WriteLine("CMD_RANGING_16 ret={0}fail", iPass);
                return ;
            }

            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_RANGING_16);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_RANGING_16 ret={0}", iPass);
                
            }
            else
            {
                System.Console.WriteLine("CMD_RANGING_16 ret={0}fail", iPass);
                return ;
            }

            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_RANGING_16);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_RANGING_16 ret={0}", iPass);
            }
            else
            {
                System.Console.WriteLine("CMD_RANGING_16 ret={0}fail", iPass);
                return ;
            }

            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_RANGING_16);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_RANGING_16 ret={0}", iPass);              
            }
            else
            {
                System.Console.WriteLine("CMD_RANGING_16 ret={0}fail", iPass);
                return;
            }
            // Waits 100 ms after the last ranging run, before the crosstalk calibration starts.
            System.Threading.Thread.Sleep(100);
            System.Console.WriteLine("CMD_RANGING_16 Done");


            // The crosstalk result is only printed; its distance and rate are not copied into slot
            // 3, and a failure does not close any file.
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_XTALK64_CAL);
            if (iPass == 0)
            {
                System.Console.WriteLine("CMD_XTALK64_CAL ret={0}", iPass);
            }
            else
            {
                System.Console.WriteLine("CMD_XTALK64_CAL ret={0}fail", iPass);
           
            }

        }
        ///////////////////////////////////////////////////////////////////
        //  CmdCalibrateAll() will do all of the calibration      
        /////////////////////////////////////////////////////////////////// 
        private void CmdCalibrateAll(string value)
        {
            // Runs the six steps in a fixed order: refspad NVM read, offset NVM read, refspad
            // calibration, xtalk16, xtalk64, offset16, then offset64. Each step sets its own
            // numbered flag, result string and slot, recomputes the overall verdict, writes it
            // with CreateResultFile, and prints its line. A failing step does not stop the
            // sequence; the later steps still run after the output file and data log have been
            // closed.
            int iPass;
            /////////////////////////////////////////////////////////////////
            //calibrateall setting start
         
            SetCalStatus(CalState.CalOffsetSel);            
            // No step in this sequence calls MessageShow, so a failure shows only the raw return
            // code in the summary line.
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_NVM_REFSPAD);            
            if (iPass == 0)
            {
                m_bCalPass = true;
                m_CalResult = "PASS";
                m_funcstatus = true;
            }
            else
            {
                m_bCalPass = false;
             
                m_CalResult = "FAIL";
                m_funcstatus = false;
            }
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            // Each step's name is written into value before printing so that ConsoleOutputResult
            // picks the matching branch. Whatever the caller passed in is replaced.
            value = "get_caldata_refspad_nvm";
            ConsoleOutputResult(value, iPass, 0, 0, m_writetoiss);
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_NVM16_OFFSET);            
            if (iPass == 0)
            {
                m_bCalPass = true;
                m_Distance1 = m_dataset.DistanceL5;
                m_SignalRate1 = m_dataset.SignalRateL5;
                // Here the step sets its own flag, m_funcstatus1, rather than m_funcstatus, so a
                // pass cannot hide an earlier refspad NVM failure.
                m_funcstatus1 = true;
                m_CalResult1 = "PASS";




            }
            else
            {
                m_bCalPass = false;
                m_CalResult1 = "FAIL";
                m_funcstatus1 = false;
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
            }
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            value = "get_caldata_offset_nvm";
            ConsoleOutputResult(value, iPass, m_SignalRate1, m_Distance1, m_writetoiss);
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_REFSPAD_CAL);            

            if (iPass == 0)
            {
                m_bCalPass = true;


                m_CalResult2 = "PASS";
                // m_funcstatus2 is set only on this path and in Process, which keeps the refspad
                // calibration result separate in the verdict.
                m_funcstatus2 = true;


            }
            else
            {
                m_bCalPass = false;

                m_CalResult2 = "FAIL";
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
                m_funcstatus2 = false;
            }
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            value = "calibrate_refspad";
            ConsoleOutputResult(value, iPass, 0, 0, m_writetoiss);
            
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_XTALK16_CAL);            
            if (iPass == 0)
            {
                m_bCalPass = true;

                m_Distance2 = m_dataset.DistanceL5;
                m_SignalRate2 = m_dataset.SignalRateL5;

                m_CalResult3 = "PASS";
                m_funcstatus3 = true;
               


            }
            else
            {
                m_bCalPass = false;

                m_CalResult3 = "FAIL";
                m_funcstatus3 = false;
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();

            }
            // Worked example: if only CMD_XTALK16_CAL returns non-zero, m_funcstatus3 becomes
            // false. The verdicts written after the xtalk16, xtalk64, offset16 and offset64 steps
            // are then all FAIL, even when those later steps pass.
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            value = "calibrate_xtalk16";
            ConsoleOutputResult(value, iPass, m_SignalRate2, m_Distance2, m_writetoiss);
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_XTALK64_CAL);            
            if (iPass == 0)
            {
                m_bCalPass = true;

                m_Distance3 = m_dataset.DistanceL5;
                m_SignalRate3 = m_dataset.SignalRateL5;
                m_funcstatus4 = true;
                m_CalResult4 = "PASS";

            }
            else
            {
                m_bCalPass = false;
                m_CalResult4 = "FAIL";
                m_funcstatus4 = false;
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
            }
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            value = "calibrate_xtalk64";
            ConsoleOutputResult(value, iPass, m_SignalRate3, m_Distance3, m_writetoiss);
            
            // Offset16 stores into slot 4 and m_funcstatus5, and offset64 below stores into slot 5
            // and m_funcstatus6, matching the numbering used in Process.
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_OFFSET16_CAL);                            
            // Check Command ans set variable to result screen --------------------------
            if (iPass == 0)
            {
                m_bCalPass = true;

                m_Distance4 = m_dataset.DistanceL5;
                m_SignalRate4 = m_dataset.SignalRateL5;
                m_CalResult5 = "PASS";
                m_funcstatus5 = true;


            }
            else
            {
                m_bCalPass = false;

                m_CalResult5 = "FAIL";
                m_funcstatus5 = false;
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
            }
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            value = "calibrate_offset16";
            ConsoleOutputResult(value, iPass, m_SignalRate4, m_Distance4, m_writetoiss);
            iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_OFFSET64_CAL);                            
            // Check Command ans set variable to result screen --------------------------
            if (iPass == 0)
            {
                m_bCalPass = true;

                m_Distance5 = m_dataset.DistanceL5;
                m_SignalRate5 = m_dataset.SignalRateL5;
                m_CalResult6 = "PASS";
                m_funcstatus6 = true;
                m_CalResult6 = "PASS";
            }
            else
            {
                m_bCalPass = false;
                
                m_CalResult6 = "FAIL";
                m_funcstatus6 = false;
                m_dataset.CloseOutputFile(false);
                m_dataset.CloseDataLog();
            }
            

            // The state moves to CalOffsetDone only once the whole sequence has run; it was set to
            // CalOffsetSel at the start.
            SetCalStatus(CalState.CalOffsetDone);
            // run report code begin
            if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
            {
                finalres = "PASS";
                m_dataset.CreateResultFile(finalres);
            }
            else
            {
                finalres = "FAIL";
                m_dataset.CreateResultFile(finalres);
            }
            value = "calibrate_offset64";
            ConsoleOutputResult(value, iPass, m_SignalRate5, m_Distance5, m_writetoiss);
            // run report code end
        }

        /// <summary>
        /// Fetches the setting object and copies its offset, ISS, log and threshold settings.
        /// bWriteToIss overrides WriteToISS on both this object and the setting object.
        /// SetCalStatus(Initial) then resets all pass flags to true. The explicit cast throws
        /// InvalidCastException if GetDataSetting returns an object that is not an ISHSetting.
        /// </summary>
        public CalibrationCmd(CalCmd cmd,bool bWriteToIss)
        {
            m_dataset = (Calibration_Lib.ISHSetting)Calibration_Lib.DataSetting.GetDataSetting();
            m_offsetheight = m_dataset.OffsetHeight;
            m_offsetReflectence = m_dataset.Offset_Reflectence;
            m_writetoiss = m_dataset.WriteToISS;
            m_logEnable = m_dataset.LogEnable;
            m_debugStreamer1 = m_dataset.m_DebugStreamWriter1;
            m_cmd = cmd;

         
            m_xTalkThreshold = m_dataset.xTalkThreshold;      
            // Writing back only when the values differ keeps the setting object's WriteToISS equal
            // to m_writetoiss in every case.
            if(bWriteToIss != m_writetoiss)
            {
                m_writetoiss = bWriteToIss;
                m_dataset.WriteToISS = bWriteToIss;
            }
                   
          
            // Must come last: it sets every flag to true, so the first command's verdict depends
            // only on that command's own result.
            SetCalStatus(CalState.Initial);

        }

        

        /// <summary>
        /// Dispatches the single command given to the constructor and passes the step name that
        /// ConsoleOutputResult matches on. Accuracy64 has an empty case, and Calibrateall passes an
        /// empty name because CmdCalibrateAll sets its own names.
        /// </summary>
        public void ProcessCmd()
        {
            string value = "";
            switch (m_cmd)
            {
                case CalibrationCmd.CalCmd.refspad_nvm:
                    value = "get_caldata_refspad_nvm";
                    CmdCaldataRefspadNvm(value);
                break;
                case CalibrationCmd.CalCmd.offset_nvm:
                    value = "get_caldata_offset_nvm";
                    CmdCaldataOffsetNvm(value);
                break;
                case CalibrationCmd.CalCmd.Refspad:
                    value = "calibrate_refspad";
                    CmdCalibrateRefspad(value);
                    break;
                case CalibrationCmd.CalCmd.CrossTalk64:
                    value = "calibrate_xtalk64";
                    CmdCalibrateXtalk64(value);
                    break;
                case CalibrationCmd.CalCmd.CrossTalk16:
                    value = "calibrate_xtalk16";
                    CmdCalibrateXtalk16(value);
                    break;
                case CalibrationCmd.CalCmd.Offset64:
                    value = "calibrate_offset64";
                    CmdCalibrateOffset64(value);
                    break;
                case CalibrationCmd.CalCmd.Offset16:
                    value = "calibrate_offset16";
                    CmdCalibrateOffset16(value);
                    break;               
                case CalibrationCmd.CalCmd.Calibrateall:
                    value = "";
                    CmdCalibrateAll(value);
                    break;
                case CalibrationCmd.CalCmd.Version:
                    value = "version";
                    CmdVersion(value);
                    break;
                case CalibrationCmd.CalCmd.Accuracy16:
                    value = "acc16";
                    CmdAcc16(value);
                    break;
                case CalibrationCmd.CalCmd.Accuracy64:
                    
                    break;
                case CalibrationCmd.CalCmd.HWCheck:
                    value = "hw";
                    CmdHWCheck(value);
                    break;
                case CalibrationCmd.CalCmd.ChangeMode:
                    value = "MO";
                    CmdChangeMode(value);
                    break;

            }
        }
        /// <summary>
        /// Interactive loop that reads one line at a time and runs the step whose name matches
        /// exactly, case included. End of input (ReadLine returns null), quit, Quit or Q ends the
        /// loop. help and any unknown line do nothing, and the next line is read. Each branch sets
        /// its own numbered flag, so the verdict covers every step run so far in this session.
        /// </summary>
        public void Process()
        {
            // Declared outside the loop, so it holds the code of the last step run.
            int iPass = 0;
            while (true)
            {
                string value = System.Console.ReadLine();
                string cmdline = "";
                if (value == null || value == "quit" || value == "Quit" || value == "Q")
                    break;
                else if (value == "calibrate_all")
                {
                    cmdline = "calibrate_all";
                    value = "get_caldata_refspad_nvm";
                    // Runs the full sequence, sharing the same flags and slots as the single steps
                    // typed in this loop.
                    CmdCalibrateAll(cmdline);
                }
                else if (value == "help")
                {
                    continue;
                }

                else if (value == "get_caldata_refspad_nvm")
                {
                    SetCalStatus(CalState.CalOffsetSel);                    
                    // As in CmdCaldataRefspadNvm, a failure here neither closes files nor calls
                    // MessageShow.
                    iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_NVM_REFSPAD);                                
                    if (iPass == 0)
                    {
                        m_bCalPass = true;                        
                        m_CalResult = "PASS";
                        m_funcstatus = true;                       
                    }
                    else
                    {
                        m_bCalPass = false;                        
                        m_CalResult = "FAIL";
                        m_funcstatus = false;
                    }
                    SetCalStatus(CalState.CalOffsetDone);
                    // run report code begin
                    if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
                    {
                        finalres = "PASS";
                        m_dataset.CreateResultFile(finalres);
                    }
                    else
                    {
                        finalres = "FAIL";
                        m_dataset.CreateResultFile(finalres);
                    }
                    ConsoleOutputResult(value, iPass, 0, 0, m_writetoiss);
                    // run report code end
                }
                else if (value == "get_caldata_offset_nvm")
                {
                    SetCalStatus(CalState.CalOffsetSel);                    
                    iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_NVM16_OFFSET);                               
                    if (iPass == 0)
                    {
                        m_bCalPass = true;

                        m_Distance1 = m_dataset.DistanceL5;
                        m_SignalRate1 = m_dataset.SignalRateL5;
                        // Sets m_funcstatus1 rather than m_funcstatus, so passing this step cannot
                        // clear an earlier failure of another step.
                        m_funcstatus1 = true;
                        m_CalResult1 = "PASS";

                    }
                    else
                    {
                        m_bCalPass = false;
                        m_CalResult1 = "FAIL";
                        m_funcstatus1 = false;
                        m_dataset.CloseOutputFile(false);
                        m_dataset.CloseDataLog();
                    }
                    SetCalStatus(CalState.CalOffsetDone);
                    MessageShow(iPass);
                    // run report code begin

                    if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
                    {
                        finalres = "PASS";
                        m_dataset.CreateResultFile(finalres);
                    }
                    else
                    {
                        finalres = "FAIL";
                        m_dataset.CreateResultFile(finalres);
                    }
                    ConsoleOutputResult(value, iPass, m_SignalRate1, m_Distance1, m_writetoiss);
                    // run report code end

                }
                else if (value == "calibrate_refspad")
                {
                    SetCalStatus(CalState.CalOffsetSel);                    
                    iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_REFSPAD_CAL);
                    // Check Command ans set variable to result screen --------------------------

                    if (iPass == 0)
                    {
                        m_bCalPass = true;
                        m_CalResult2 = "PASS";
                        // Sets m_funcstatus2, so a failed refspad calibration keeps the verdict at
                        // FAIL until this command passes again.
                        m_funcstatus2 = true;


                    }
                    else
                    {
                        m_bCalPass = false;
                        m_CalResult2 = "FAIL";
                        m_dataset.CloseOutputFile(false);
                        m_dataset.CloseDataLog();
                        m_funcstatus2 = false;
                    }
                    SetCalStatus(CalState.CalOffsetDone);
                    MessageShow(iPass);
                    // run report code begin
                    if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
                    {
                        finalres = "PASS";
                        m_dataset.CreateResultFile(finalres);
                    }
                    else
                    {
                        finalres = "FAIL";
                        m_dataset.CreateResultFile(finalres);
                    }
                    ConsoleOutputResult(value, iPass, 0, 0, m_writetoiss);
                    // run report code end
                }
                else if (value == "calibrate_xtalk16")
                {
                    SetCalStatus(CalState.CalOffsetSel);                    
                    iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_XTALK16_CAL);                               
                    if (iPass == 0)
                    {
                        m_bCalPass = true;

                        m_Distance2 = m_dataset.DistanceL5;
                        m_SignalRate2 = m_dataset.SignalRateL5;

                        m_CalResult3 = "PASS";
                        // Slot 2 and m_funcstatus3 are used here, the same as for xtalk16 in
                        // CmdCalibrateAll.
                        m_funcstatus3 = true;


                    }
                    else
                    {
                        m_bCalPass = false;

                        m_CalResult3 = "FAIL";
                        m_funcstatus3 = false;
                        m_dataset.CloseOutputFile(false);
                        m_dataset.CloseDataLog();
                    }
                    SetCalStatus(CalState.CalOffsetDone);
                    MessageShow(iPass);
                    // run report code begin

                    if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
                    {
                        finalres = "PASS";
                        m_dataset.CreateResultFile(finalres);
                    }
                    else
                    {
                        finalres = "FAIL";
                        m_dataset.CreateResultFile(finalres);
                    }
                    ConsoleOutputResult(value, iPass, m_SignalRate2, m_Distance2, m_writetoiss);
                    // run report code end

                }
                else if (value == "calibrate_xtalk64")
                {
                    SetCalStatus(CalState.CalOffsetSel);                    
                    iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_XTALK64_CAL);                               
                    if (iPass == 0)
                    {
                        m_bCalPass = true;

                        m_Distance3 = m_dataset.DistanceL5;
                        m_SignalRate3 = m_dataset.SignalRateL5;
                        // Slot 3 and m_funcstatus4 are used here, the same as for xtalk64 in
                        // CmdCalibrateAll.
                        m_funcstatus4 = true;
                        m_CalResult4 = "PASS";

                    }
                    else
                    {
                        m_bCalPass = false;
                        m_CalResult4 = "FAIL";
                        m_funcstatus4 = false;
                        m_dataset.CloseOutputFile(false);
                        m_dataset.CloseDataLog();
                    }
                    SetCalStatus(CalState.CalOffsetDone);
                    MessageShow(iPass);
                    // run report code begin

                    if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
                    {
                        finalres = "PASS";
                        m_dataset.CreateResultFile(finalres);
                    }
                    else
                    {
                        finalres = "FAIL";
                        m_dataset.CreateResultFile(finalres);
                    }
                    ConsoleOutputResult(value, iPass, m_SignalRate3, m_Distance3, m_writetoiss);
                    // run report code end
                }
                else if (value == "calibrate_offset16")
                {
                    // As in CmdCalibrateOffset16, no CalOffsetSel state is set before this step.
                    iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_OFFSET16_CAL);                               
                    // Check Command ans set variable to result screen --------------------------
                    if (iPass == 0)
                    {
                        m_bCalPass = true;

                        m_Distance4 = m_dataset.DistanceL5;
                        m_SignalRate4 = m_dataset.SignalRateL5;

                        m_CalResult5 = "PASS";
                        m_funcstatus5 = true;


                    }
                    else
                    {
                        m_bCalPass = false;

                        m_CalResult5 = "FAIL";
                        m_funcstatus5 = false;
                        m_dataset.CloseOutputFile(false);
                        m_dataset.CloseDataLog();
                    }
                    SetCalStatus(CalState.CalOffsetDone);
                    MessageShow(iPass);
                    // run report code begin

                    if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
                    {
                        finalres = "PASS";
                        m_dataset.CreateResultFile(finalres);
                    }
                    else
                    {
                        finalres = "FAIL";
                        m_dataset.CreateResultFile(finalres);
                    }
                    ConsoleOutputResult(value, iPass, m_SignalRate4, m_Distance4, m_writetoiss);
                    // run report code end

                }
                else if (value == "calibrate_offset64")
                {
                    SetCalStatus(CalState.CalOffsetSel);                    
                    iPass = m_dataset.RunCommand(Calibration_Lib.DataSetting.CMD_TYPE.CMD_OFFSET64_CAL);                               
                    // Check Command ans set variable to result screen --------------------------
                    if (iPass == 0)
                    {
                        m_bCalPass = true;

                        m_Distance5 = m_dataset.DistanceL5;
                        m_SignalRate5 = m_dataset.SignalRateL5;
                        // Slot 5 and m_funcstatus6 are used here, the same as for offset64 in
                        // CmdCalibrateAll.
                        m_funcstatus6 = true;
                        m_CalResult6 = "PASS";
                        m_CalResult6 = "PASS";
                    }
                    else
                    {
                        m_bCalPass = false;



                        m_CalResult6 = "FAIL";
                        m_funcstatus6 = false;
                        m_dataset.CloseOutputFile(false);
                        m_dataset.CloseDataLog();
                    }
                    
                    SetCalStatus(CalState.CalOffsetDone);
                    MessageShow(iPass);
                    // run report code begin

                    if (m_funcstatus == true && m_funcstatus1 == true && m_funcstatus2 == true && m_funcstatus3 == true && m_funcstatus4 == true && m_funcstatus5 == true && m_funcstatus6 == true)
                    {
                        finalres = "PASS";
                        m_dataset.CreateResultFile(finalres);
                    }
                    else
                    {
                        finalres = "FAIL";
                        m_dataset.CreateResultFile(finalres);
                    }
                    ConsoleOutputResult(value, iPass, m_SignalRate5, m_Distance5, m_writetoiss);
                    // run report code end
                }

            }
        }

        /// <summary>
        /// Splits a non-zero RunCommand code into parts. The top byte (ret &gt;&gt; 24) selects the
        /// source, and for most sources the low byte (ret &amp; 0xff) is the detail code. For
        /// example, 0x03000005 gives case 3 and code 5. A negative code shifts to a negative number
        /// and, like any unlisted top byte, falls to default, which prints the whole value.
        /// </summary>
        private void MessageShow(int ret)
        {
            // A pass prints nothing, so callers can call this method unconditionally.
            if (ret == 0) return;
            string retstr = "";
            switch (ret>>24)
            {           
                case 1:
                    retstr = "[ISHGetCalibration] error code=" + (ret & 0xff).ToString();
                    break;
                case 2:
                    // Fixed text; the low byte is not shown for this source.
                    retstr = " Status=-1";
                    break;
                case 3:
                    retstr = "[ISHDataExchange] Offset error code=" + (ret & 0xff).ToString();
                    break;
                case 4:
                    retstr = "[ISHDataExchange] xTalk PerformRefSpadManagement error code=" + (ret & 0xff).ToString();
                    break;
                case 5:
                    retstr = "[ISHDataExchange] Can not get uDriver version error code=" + (ret & 0xff).ToString();
                    break;
                case 6:
                    retstr = "[ISHGetCalibration2] Reset Command error code=" + (ret & 0xff).ToString();
                    break;
                case 7:
                    retstr = "[ISHSetCalibration] error code=" + (ret & 0xff).ToString();
                    break;
                case 8:
                    retstr = "[ISHGetCalibration2] error code=" + (ret & 0xff).ToString();
                    break;
                case 9:
                    {
                        // Version mismatch case. The low three bytes of ret carry the device's
                        // version and are printed low byte first. The expected version is built
                        // from APP_Version_Num as major, then minor plus one, then a fixed 0. For
                        // example, ret 0x09010203 gives curver 3, curbill 2 and curapp 1, and
                        // prints current version 3.2.1.
                        int app = m_dataset.APP_Version_Num.major ;
                        int bill = m_dataset.APP_Version_Num.minor +1;
                        int ver = m_dataset.APP_Version_Num.build ;
                        int curver = (ret & 0xff);
                        int curbill = (ret >> 8) & 0xff;
                        int curapp = (ret >> 16) & 0xff;
                        retstr = "\r\n\r\n!!!!Current uDriver version is " + curver.ToString() + "." + curbill.ToString() + "." + curapp.ToString() + ", expect version " + app.ToString() + "." + bill.ToString() + ".0!!!\r\n\r\n";
                    }
                    break;
                default:
                    retstr = "return code=" + ret.ToString();
                    break;
            }
            System.Console.WriteLine(retstr);
        }

        /// <summary>
        /// Stores the state and applies its side effect. Initial clears m_bCalPass and sets all
        /// seven flags true; CalxTalkDone prints m_xTalkCalVal; the other states only store.
        /// Calling it with Initial in the middle of a run would erase earlier failures from the
        /// overall verdict.
        /// </summary>
        private void SetCalStatus(CalState status)
        {
            m_CalStatus = status;
            switch (status)
            {
                case CalState.Initial:
                    m_bCalPass = false;                  
                  
                    m_funcstatus = true;
                    m_funcstatus1 = true;
                    m_funcstatus2 = true;
                    m_funcstatus3 = true;
                    m_funcstatus4 = true;
                    m_funcstatus5 = true;
                    m_funcstatus6 = true;
                    break;
                case CalState.CalOffsetSel:
                  
                    break;
                case CalState.CalOffsetDone:
                    break;          
                case CalState.CalxTalkSel:
                    break;
                case CalState.CalxTalkDone:
                    System.Console.WriteLine("xTalk calibration result : {0}Kcps/SPAD", m_xTalkCalVal);
                    break;
          
            }
        }
        /// <summary>
        /// Prints one step's outcome by exact match on value. Each known name prints PASS with any
        /// measured values, or FAIL with the raw code, followed by a separator line. Names with no
        /// branch, such as hw or MO, print only the leading blank line. The version check is a
        /// separate if, so version prints its two lines and then nothing more from the chain.
        /// </summary>
        private void ConsoleOutputResult(string value,int iPass,float signalrate,int Distance,bool iWriteToIss)
        {
         
            // This blank line is printed first for every value, including names no branch matches.
            System.Console.WriteLine("");
            if (value == "version")
            {
                System.Console.WriteLine("Presence Calibratin Tool Ver {0}", m_dataset.AppVersion);
                System.Console.WriteLine("Udriver version:{0}", m_dataset.FwVersion);

            }
            if (value == "get_caldata_refspad_nvm")
            {
                System.Console.WriteLine("+-----------------------------------------+");
                if (iPass == 0)
                {
                    System.Console.WriteLine("get_caldata_refspad_nvm PASS");
                }
                else
                {
                    System.Console.WriteLine("{0}  get_caldata_refspad_nvm ErrorCode={1}", "FAIL", iPass);
                }

                System.Console.WriteLine("+-----------------------------------------+");
            }
            else if(value == "acc16")
            {
                if (iPass == 0)
                {
                    System.Console.WriteLine("acc16 done");
                }
                else
                {
                    // {1} refers to the second argument, so this line shows the code and the
                    // "FAIL" argument is not printed.
                    System.Console.WriteLine("acc16 ErrorCode={1}", "FAIL", iPass);
                }
                System.Console.WriteLine("+-----------------------------------------+");
            }
            else if (value == "get_caldata_offset_nvm")
            {
                if (iPass == 0)
                {
                    System.Console.WriteLine("get_caldata_offset_nvm PASS     {0}kcps/SPAD    {1}mm", signalrate, Distance);
                }
                else
                {
                    System.Console.WriteLine("{0}   get_caldata_offset_nvm ErrorCode={1}", "FAIL", iPass);
                }
                System.Console.WriteLine("+-----------------------------------------+");
            }
            else if (value == "calibrate_refspad")
            {
                if (iPass == 0)
                {
                    System.Console.WriteLine("calibrate_refspad PASS");
                }
                else
                {
                    System.Console.WriteLine("{0}   calibrate_refspad ErrorCode={1}", "FAIL", iPass);
                }

                System.Console.WriteLine("+-----------------------------------------+");
            }
            else if (value == "calibrate_xtalk64")
            {               
                if (iPass == 0)
                {
                    // Only the xtalk64 pass path prints a saved-to-ISS notice, and only when
                    // writing to ISS is on.
                    if (iWriteToIss) System.Console.WriteLine("data saved to ISS");
                    System.Console.WriteLine("calibrate_xtalk64 PASS    {0}kcps/SPAD    {1}mm", signalrate, Distance);
                }
                else
                {
                    System.Console.WriteLine("{0}   calibrate_xtalk64 ErrorCode={1}", "FAIL", iPass);
                }
                System.Console.WriteLine("+-----------------------------------------+");
            }
            else if (value == "calibrate_xtalk16")
            {
                if (iPass == 0)
                {
                    System.Console.WriteLine("calibrate_xtalk16 PASS     {0}kcps/SPAD    {1}mm", signalrate, Distance);
                }
                else
                {
                    System.Console.WriteLine("{0}   calibrate_xtalk16 ErrorCode={1}", "FAIL", iPass);
                }
                System.Console.WriteLine("+-----------------------------------------+");
            }
            else if (value == "calibrate_offset64")
            {
                if (iPass == 0)
                {
                    System.Console.WriteLine("calibrate_offset64 PASS    {0}kcps/SPAD     {1}mm", signalrate, Distance);
                }
                else
                {
                    System.Console.WriteLine("{0}  calibrate_offset64 ErrorCode={1}", "FAIL", iPass);
                }
                System.Console.WriteLine("+-----------------------------------------+");
            }
            else if (value == "calibrate_offset16")
            {

                if (iPass == 0)
                {
                    System.Console.WriteLine("calibrate_offset16 PASS     {0}kcps/SPAD    {1}mm", signalrate, Distance);
                }
                else
                {
                    System.Console.WriteLine("{0}  calibrate_offset16 ErrorCode={1}", "FAIL", iPass);
                }
                System.Console.WriteLine("+-----------------------------------------+");
            }

            // For any non-zero code, including names without a branch, a not-saved notice follows
            // when writing to ISS is on.
            if (iPass == 0)
            {
            }
            else
            {
                if (iWriteToIss) System.Console.WriteLine("Calibration data is not saved to ISS");
            }
        }

    


    }
}
