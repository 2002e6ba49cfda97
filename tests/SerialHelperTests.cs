/*
 * The serial path of a read, over a socat pseudo-terminal pair whose other end the test answers
 * as the meter: a full reply is sent, received and decoded, a late reply to the last retry still
 * arrives, while no reply or a short one makes Send fail with the queue empty or holding the short
 * reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using RealProtocolSelector.Models;
using Xunit;

namespace RealProtocolSelector.Tests;

public class SerialHelperTests
{
    /// <summary>
    /// Modbus A2's request to address 2, as GenerateCommand builds it.
    /// </summary>
    private static readonly byte[] ModbusA2Request = { 0x02, 0x03, 0x00, 0x01, 0x00, 0x0C, 0x14, 0x3C };

    [Fact]
    public async Task Read_SendsTheRequestAndDecodesTheMetersReply()
    {
        using var pair = new PtyPair();
        using var meter = pair.OpenMeterEnd();
        var reply = Convert.FromHexString(ProtocolTests.ModbusA2Reply);
        var protocol = RS485Pro.CreateInstance("Modbus A2")!;
        protocol.Address = byte.Parse("2");
        var cmdData = protocol.GenerateCommand();
        var serial = new SerialHelper { PortName = pair.ProgramEnd };

        var answer = Task.Run(() =>
        {
            var request = ReadRequest(meter, cmdData.Length);
            meter.Write(reply, 0, reply.Length);
            return request;
        });
        var ret = await serial.SendAsync(cmdData, 0, cmdData.Length, protocol.ExpectedLength);
        serial.Close();

        Assert.True(ret);
        Assert.Equal(cmdData, await answer);
        var data = serial.GetRecvMsg(0);
        Assert.Equal(reply, data);
        Assert.Equal("1234567.000", protocol.AnalyzeData(data)["标况总量"]);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(10)]
    public async Task Send_FailsWhenTheReplyIsMissingOrShort_LeavingWhatArrivedQueued(int replyLength)
    {
        using var pair = new PtyPair();
        using var meter = pair.OpenMeterEnd();
        var reply = Convert.FromHexString(ProtocolTests.ModbusA2Reply);
        var serial = new SerialHelper { PortName = pair.ProgramEnd };
        var cmdData = ModbusA2Request;

        var answer = Task.Run(() =>
        {
            ReadRequest(meter, cmdData.Length);
            meter.Write(reply, 0, replyLength);
        });
        var ret = await serial.SendAsync(cmdData, 0, cmdData.Length, reply.Length);
        serial.Close();
        await answer;

        Assert.False(ret);
        Assert.Equal(replyLength, serial.RecvQueueCount);
    }

    [Fact]
    public async Task Send_KeepsThePortOpenThroughTheRetries_SoALateReplyToTheLastIsReceived()
    {
        using var pair = new PtyPair();
        using var meter = pair.OpenMeterEnd();
        var reply = Convert.FromHexString(ProtocolTests.ModbusA2Reply);
        var serial = new SerialHelper { PortName = pair.ProgramEnd };
        var cmdData = ModbusA2Request;

        // The meter answers only the third request, 0.9 s late. Sending 1 s after the idle timer
        // started puts its third tick 3.5 s into the send, after the third request went out.
        var answer = Task.Run(() =>
        {
            ReadRequest(meter, cmdData.Length * 3);
            Thread.Sleep(900);
            meter.Write(reply, 0, reply.Length);
        });
        await Task.Delay(1000);
        var ret = await serial.SendAsync(cmdData, 0, cmdData.Length, reply.Length);
        serial.Close();
        await answer;

        Assert.True(ret);
        Assert.Equal(reply, serial.GetRecvMsg(0));
    }

    private static byte[] ReadRequest(SerialPort meter, int length)
    {
        var request = new byte[length];
        for (var read = 0; read < length;)
            read += meter.Read(request, read, length - read);
        return request;
    }

    /// <summary>
    /// A socat pseudo-terminal pair: the program's end for SerialHelper, the meter's end for the test.
    /// </summary>
    private sealed class PtyPair : IDisposable
    {
        private readonly Process _socat;
        private readonly string _meterEnd;

        public PtyPair()
        {
            var stem = Path.Combine(Path.GetTempPath(), "rps-" + Guid.NewGuid().ToString("N"));
            _meterEnd = stem + "-meter";
            ProgramEnd = stem + "-port";
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={_meterEnd} pty,raw,echo=0,link={ProgramEnd}");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(_meterEnd) && File.Exists(ProgramEnd), 5000));
        }

        public string ProgramEnd { get; }

        public SerialPort OpenMeterEnd()
        {
            var meter = new SerialPort(_meterEnd) { ReadTimeout = 10000 };
            meter.Open();
            return meter;
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
        }
    }
}
