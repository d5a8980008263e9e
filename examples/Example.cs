// The example stands in for the program's main window, which is not part of this code:
//   Example MODE ADDRESS STATION VERSION NAME CHANNELS
//   MODE COM, TCP_Client or TCP_Server; VERSION VER3 or VER4; CHANNELS like 空气温度,风向
using System;
using 数据采集中心V5;

static class Example
{
    static int Main(string[] args)
    {
        var plant = new ComPlant();
        plant.m_ConnMode = (Plant.ConnectMode)Enum.Parse(typeof(Plant.ConnectMode), args[0]);
        plant.m_zhan = byte.Parse(args[2]);
        plant.m_ver = (Plant.PVER)Enum.Parse(typeof(Plant.PVER), args[3]);
        string msg = "";
        DateTime clock = DateTime.Now;
        bool ok = plant.Open(args[1], ref msg)
            && plant.WriteSN(args[4], args[5], DateTime.Now, ref msg)
            && plant.SetTime(DateTime.Now, ref msg)
            && plant.Init(ref msg)
            && plant.ReadReal(0, 0, ref msg)
            && plant.GetTime(ref clock, ref msg);
        if (ok)
        {
            Console.WriteLine("名称: " + plant.m_pName);
            Console.WriteLine("ID: " + plant.m_ID.ToString("yyyy-MM-dd HH:mm:ss"));
            for (int i = 0; i < plant.m_DataLen; i++) Console.WriteLine(plant.m_Name[i] + ": " + plant.m_AD[i]);
            Console.WriteLine("时钟: " + clock.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        else
            Console.WriteLine(msg);
        plant.ClosePlant();
        return ok ? 0 : 1;
    }
}
