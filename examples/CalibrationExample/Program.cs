// Example: the ISH platform of Calibration_Lib on the Heci stand-in: the sensor hub is a temporary
// folder ($HECI_SENSOR_DIR) whose sensor reads 616 mm (a target at 612 mm, 4 mm of ranging error);
// an offset calibration at 600 mm measures the 16 mm between that reading and the offset height and
// saves it to the ISS.
// Run with the stand-ins' environment (source stubs/env.sh).
using System;
using System.IO;
using Calibration_Lib;

class Program
{
    static void Main()
    {
        var hub = Path.Combine(Path.GetTempPath(), "ish-example-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        Directory.CreateDirectory(hub);
        File.WriteAllText(Path.Combine(hub, "sensor.conf"), "udriver=1.2.3\ndistance=612\nbias=4\nsignal=11.8\nxtalk=2.9\n");
        Environment.SetEnvironmentVariable("HECI_SENSOR_DIR", hub);

        var ish = new ISHSetting();
        Console.WriteLine("Init: " + ish.Init() + ", uDriver " + ish.FwVersion + ", data in " + ish.DataPath);

        ish.OffsetHeight = 600;
        ish.WriteToISS = true;
        int ret = ish.RunCommand(DataSetting.CMD_TYPE.CMD_OFFSET64_CAL);
        Console.WriteLine($"Offset 64 calibration: {ret} (0 = PASS), offset {ish.OffsetInnerVal} mm, distance now {ish.DistanceL5} mm, signal {ish.SignalRateL5} kcps/SPAD");

        ret = ish.RunCommand(DataSetting.CMD_TYPE.CMD_XTALK64_CAL);
        Console.WriteLine($"xTalk 64 calibration: {ret}, crosstalk {ish.XtalkResult} kcps/SPAD (threshold {ish.xTalkThreshold})");
        ish.CreateResultFile(ret == 0 ? "PASS" : "FAIL");
        ish.CloseOutputFile(false);
        Console.WriteLine("calibration kept by the hub: " + string.Join(", ", Directory.GetFiles(hub, "cal_*.bin")));
    }
}
