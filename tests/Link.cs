/*
 * Test helpers that open a ComPlant over TCP on a LoggerStub, parse version names and find a free
 * loopback port. Tests run one at a time because they share the static my.m_plant and set the TEMP
 * variable.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;
using 数据采集中心V5;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A ComPlant on TCP_Client, opened on a logger stand-in that listens on a free loopback port.</summary>
static class Link
{
    public static ComPlant Open(LoggerStub stub, Plant.PVER ver, byte zhan = 1)
    {
        var plant = new ComPlant { m_ConnMode = Plant.ConnectMode.TCP_Client, m_ver = ver, m_zhan = zhan };
        string msg = "";
        Assert.True(plant.Open("127.0.0.1:" + stub.Listen(0), ref msg), msg);
        return plant;
    }

    public static Plant.PVER Ver(string version)
    {
        return (Plant.PVER)Enum.Parse(typeof(Plant.PVER), version);
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
