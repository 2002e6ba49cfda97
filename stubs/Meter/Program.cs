/*
 * Stand-in for the RS-485 gas flow meter, which these machines lack. It makes a pseudo-terminal
 * pair with socat, prints the end to type into the program as its port, and serves the other end
 * until stopped. It speaks one protocol at one address and answers each well-formed request to
 * that address (Modbus: address, 0x03, right CRC; Valtatia V1.3: 0xCC, address, 0x30, right sum)
 * with the readings it was started with, laid out as src/Models/RS485Protocol.cs decodes them.
 *
 * Usage: dotnet run --project stubs/Meter -- PROTOCOL ADDRESS STD_FLOW STD_TOTAL WORK_FLOW
 *        WORK_TOTAL TEMPERATURE PRESSURE
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Meter;

internal static class Program
{
    private static readonly string[] Protocols =
    {
        "Valtatia V1.3", "Modbus A1", "Modbus A2", "Modbus A3", "Modbus A4", "Modbus A5", "Modbus A6"
    };

    public static int Main(string[] args)
    {
        if (args.Length != 8 || !Protocols.Contains(args[0]))
        {
            Console.Error.WriteLine("usage: Meter PROTOCOL ADDRESS STD_FLOW STD_TOTAL WORK_FLOW WORK_TOTAL TEMPERATURE PRESSURE");
            Console.Error.WriteLine("PROTOCOL: " + string.Join(", ", Protocols));
            return 2;
        }

        var protocol = args[0];
        var address = byte.Parse(args[1]);
        var readings = args.Skip(2).Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray();

        var meterEnd = $"/tmp/meter-{Environment.ProcessId}-meter";
        var programEnd = $"/tmp/meter-{Environment.ProcessId}-port";
        var socat = Process.Start("socat", $"pty,raw,echo=0,link={meterEnd} pty,raw,echo=0,link={programEnd}");
        // Ctrl+C or a kill ends the serving loop, and the pair goes with the stand-in.
        var stopped = false;
        Action<PosixSignalContext> stop = context =>
        {
            context.Cancel = true;
            stopped = true;
        };
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
        try
        {
            while (!File.Exists(meterEnd) || !File.Exists(programEnd))
                Thread.Sleep(50);
            Serve(protocol, address, readings, meterEnd, programEnd, () => stopped || socat.HasExited);
        }
        finally
        {
            socat.Kill();
            File.Delete(meterEnd);
            File.Delete(programEnd);
        }

        return 0;
    }

    private static void Serve(string protocol, byte address, double[] readings, string meterEnd,
        string programEnd, Func<bool> stopped)
    {
        using var sp = new SerialPort(meterEnd) { ReadTimeout = 50 };
        sp.Open();
        Console.WriteLine($"{protocol} meter at address {address}; type this port into the program: {programEnd}");

        // A request is the bytes that arrive together; a pause of one read timeout ends it.
        var request = new List<byte>();
        var buffer = new byte[256];
        while (!stopped())
        {
            try
            {
                var count = sp.Read(buffer, 0, buffer.Length);
                request.AddRange(buffer.Take(count));
                continue;
            }
            catch (TimeoutException)
            {
            }

            if (request.Count == 0)
                continue;
            var frame = request.ToArray();
            if (IsRequest(protocol, address, frame))
            {
                var reply = Reply(protocol, address, readings);
                sp.Write(reply, 0, reply.Length);
                Console.WriteLine("answered " + Convert.ToHexString(frame));
            }
            else
            {
                Console.WriteLine("ignored " + Convert.ToHexString(frame));
            }

            request.Clear();
        }
    }

    private static bool IsRequest(string protocol, byte address, byte[] frame)
    {
        if (protocol == "Valtatia V1.3")
            return frame.Length == 20 && frame[0] == 0xCC && frame[1] == address && frame[2] == 0x30
                   && frame[17] == Sum(frame, 17);
        return frame.Length == 8 && frame[0] == address && frame[1] == 0x03
               && Crc(frame, 6).SequenceEqual(frame.Skip(6));
    }

    /// <summary>
    /// Builds the whole reply. Readings: standard flow, standard total, working flow, working total,
    /// temperature, pressure.
    /// </summary>
    private static byte[] Reply(string protocol, byte address, double[] r)
    {
        double stdFlow = r[0], stdTotal = r[1], workFlow = r[2], workTotal = r[3], temp = r[4], press = r[5];
        var millions = Math.Floor(stdTotal / 1000000);
        if (protocol == "Valtatia V1.3")
        {
            // 0xCC, address, 0x30, values from 0x0C, an eight-bit sum at 0x21, then 0x00 and 0xEE.
            var v = new byte[0x24];
            v[0] = 0xCC;
            v[1] = address;
            v[2] = 0x30;
            ValtatiaSingle(stdFlow).CopyTo(v, 0x0c);
            Bcd((long)millions, 2).CopyTo(v, 0x10);
            ValtatiaSingle(stdTotal - millions * 1000000).CopyTo(v, 0x12);
            ValtatiaSingle(temp).CopyTo(v, 0x16);
            ValtatiaSingle(press).CopyTo(v, 0x1a);
            v[0x21] = Sum(v, 0x21);
            v[0x23] = 0xEE;
            return v;
        }

        var data = protocol switch
        {
            // BCD with two implied decimals and a sign byte, 0x80 for negative, before the temperature.
            "Modbus A1" => Join(Bcd(Hundredths(stdTotal), 6), Bcd(Hundredths(stdFlow), 4),
                Bcd(Hundredths(workFlow), 4), new byte[] { (byte)(temp < 0 ? 0x80 : 0x00) },
                Bcd(Hundredths(Math.Abs(temp)), 3), Bcd(Hundredths(press), 4)),
            "Modbus A2" => Join(Single(millions), Single(stdTotal - millions * 1000000), Single(stdFlow),
                Single(workFlow), Single(temp), Single(press)),
            "Modbus A3" => Join(Double(stdTotal), Single(stdFlow), Single(workFlow), Single(temp), Single(press),
                Double(workTotal), new byte[2]),
            "Modbus A4" => Join(Double(stdTotal), Single(stdFlow), Single(workFlow), Single(temp), Single(press),
                new byte[10]),
            "Modbus A5" => Join(new byte[6], Double(stdTotal), Double(workTotal), Single(stdFlow),
                Single(workFlow), Single(temp), Single(press), new byte[16]),
            _ => Join(new byte[8], Double(stdTotal), Single(stdFlow), Single(workFlow), Single(temp),
                Single(press), new byte[14])
        };
        var frame = Join(new[] { address, (byte)0x03, (byte)data.Length }, data);
        return Join(frame, Crc(frame, frame.Length));
    }

    /// <summary>
    /// The meter's four-byte float: a two's-complement exponent byte, then a sign bit and a 23-bit
    /// magnitude m, for the value m / 2^23 × 2^exponent.
    /// </summary>
    private static byte[] ValtatiaSingle(double value)
    {
        if (value == 0)
            return new byte[4];
        var exp = Math.ILogB(Math.Abs(value)) + 1;
        var mant = (int)Math.Round(Math.ScaleB(Math.Abs(value), 23 - exp));
        if (mant == 0x800000)
        {
            mant >>= 1;
            exp++;
        }

        return new[]
        {
            (byte)(sbyte)exp, (byte)((value < 0 ? 0x80 : 0x00) | (mant >> 16)), (byte)(mant >> 8), (byte)mant
        };
    }

    private static long Hundredths(double value)
    {
        return (long)Math.Round(value * 100);
    }

    private static byte[] Bcd(long value, int length)
    {
        return Convert.FromHexString(value.ToString().PadLeft(length * 2, '0'));
    }

    private static byte[] Single(double value)
    {
        return BitConverter.GetBytes((float)value).Reverse().ToArray();
    }

    private static byte[] Double(double value)
    {
        return BitConverter.GetBytes(value).Reverse().ToArray();
    }

    private static byte[] Join(params byte[][] parts)
    {
        return parts.SelectMany(p => p).ToArray();
    }

    private static byte Sum(byte[] frame, int length)
    {
        return (byte)frame.Take(length).Sum(b => b);
    }

    /// <summary>
    /// CRC-16/MODBUS over the first length bytes, low byte first.
    /// </summary>
    private static byte[] Crc(byte[] frame, int length)
    {
        var crc = 0xFFFF;
        foreach (var b in frame.Take(length))
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }

        return new[] { (byte)crc, (byte)(crc >> 8) };
    }
}
