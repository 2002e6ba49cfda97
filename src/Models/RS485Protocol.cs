/*
 * Defines one query builder and one reply decoder per meter protocol. CreateInstance scans this
 * assembly for RS485Pro subclasses and picks the one whose Description attribute equals the name
 * shown in the UI. So a new protocol needs an attributed subclass with a parameterless
 * constructor, plus entries in the view model. Each subclass sets _expected in its constructor,
 * and its AnalyzeData keys must be card names the view model holds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace RealProtocolSelector.Models;

public abstract class RS485Pro
{
    protected byte _address;
    /// <summary>
    /// The full reply length in bytes, including header and checksum.
    /// </summary>
    protected int _expected;
    /// <summary>
    /// Write-only. GenerateCommand reads it, so set it before building a command.
    /// </summary>
    public byte Address
    {
        set => _address = value;
    }

    public int ExpectedLength => _expected;

    public abstract byte[] GenerateCommand();

    public abstract Dictionary<string, string> AnalyzeData(byte[] data);

    /// <summary>
    /// Returns the first match in GetTypes order, or null when no subclass carries the name.
    /// Activator needs a public parameterless constructor.
    /// </summary>
    public static RS485Pro? CreateInstance(string protocolName)
    {
        var types =
            from t in Assembly.GetExecutingAssembly().GetTypes()
            where t.IsClass && t.IsSubclassOf(typeof(RS485Pro))
            select t;
        foreach (var t in types)
        {
            if (t.GetCustomAttribute<DescriptionAttribute>()?.Description == protocolName)
                return (RS485Pro)Activator.CreateInstance(t)!;
        }

        return null;
    }
}

[Description("Valtatia V1.3")]
public class ValtatiaV13 : RS485Pro
{
    public ValtatiaV13()
    {
        _expected = 0x24;
    }

    public override Dictionary<string, string> AnalyzeData(byte[] data)
    {
        // The total is BCD millions at 0x10 to 0x11 plus a custom float at 0x12. The other values
        // are single custom floats, rounded by the format strings.
        return new Dictionary<string, string>()
        {
            { "标况流量", data.ConvertToValtatiaSingle(0x0c).ToString("f3") },
            { "标况总量", data.ConvertToBcdValtatiaSingle(0x10).ToString("f0") },
            { "温度", data.ConvertToValtatiaSingle(0x16).ToString("f1") },
            { "压力", data.ConvertToValtatiaSingle(0x1a).ToString("f2") }
        };
    }

    public override byte[] GenerateCommand()
    {
        // The frame is 0xCC, the address, 0x30, fourteen zeros, an eight-bit sum of everything
        // before it, then 0x00 and 0xEE: twenty bytes in all. For address 2, 0xCC + 0x02 + 0x30 =
        // 0xFE, which becomes the checksum byte.
        var cmdData = new List<byte>() { 0xCC, _address, 0x30 };
        cmdData.AddRange(new byte[0x0E]);
        cmdData.Add((byte)cmdData.Sum((b) => b));
        cmdData.AddRange(new byte[] { 0x00, 0xEE });
        return cmdData.ToArray();
    }
}

[Description("Modbus A1")]
public class ModbusA1 : RS485Pro
{
    public ModbusA1()
    {
        // 11 registers give 3 header bytes + 22 data bytes + 2 CRC bytes = 27 = 0x1B. The same
        // formula gives each Modbus subclass's value.
        _expected = 0x1B;
    }

    public override Dictionary<string, string> AnalyzeData(byte[] data)
    {
        // Values are BCD with two implied decimals, so 00 00 12 34 reads 12.34. Byte 17 is a sign
        // flag, and only 0x80 means negative. ToString without a format uses the current culture.
        return new Dictionary<string, string>()
        {
            {
                "标况总量",
                (data.ConvertToBcd(3, 6) / 100.0).ToString()
            },
            {
                "标况流量",
                (data.ConvertToBcd(9, 4) / 100.0).ToString()
            },
            {
                "工况流量",
                (data.ConvertToBcd(13, 4) / 100.0).ToString()
            },
            {
                "温度",
                ((data[17] == 0x80 ? -1 : 1) * data.ConvertToBcd(18, 3) / 100.0).ToString()
            },
            {
                "压力",
                (data.ConvertToBcd(21, 4) / 100.0).ToString()
            }
        };
    }

    public override byte[] GenerateCommand()
    {
        // A read request with function 0x03 for 11 registers from register 1, followed by the CRC.
        var cmdData = new List<byte>() { _address, 0x03, 0x00, 0x01, 0x00, 0x0b };
        cmdData.AddRange(cmdData.ToArray().CalculateCrc(0, cmdData.Count));
        return cmdData.ToArray();
    }
}

[Description("Modbus A2")]
public class ModbusA2 : RS485Pro
{
    public ModbusA2()
    {
        _expected = 0x1D;
    }

    public override Dictionary<string, string> AnalyzeData(byte[] data)
    {
        // The total is split into millions plus remainder, each a big-endian IEEE float.
        return new Dictionary<string, string>()
        {
            {
                "标况总量",
                (data.ConvertToSingle(3) * 1000000.0 + data.ConvertToSingle(7)).ToString("f3")
            },
            { "标况流量", data.ConvertToSingle(0x0b).ToString("f3") },
            { "工况流量", data.ConvertToSingle(0x0f).ToString("f3") },
            { "温度", data.ConvertToSingle(0x13).ToString("f1") },
            { "压力", data.ConvertToSingle(0x17).ToString("f2") },
        };
    }

    public override byte[] GenerateCommand()
    {
        // 12 registers give a reply of 3 + 24 + 2 = 29 bytes.
        var cmdData = new List<byte>() { _address, 0x03, 0x00, 0x01, 0x00, 0x0c };
        cmdData.AddRange(cmdData.ToArray().CalculateCrc(0, cmdData.Count));
        return cmdData.ToArray();
    }
}

[Description("Modbus A3")]
public class ModbusA3 : RS485Pro
{
    public ModbusA3()
    {
        _expected = 0x27;
    }

    public override Dictionary<string, string> AnalyzeData(byte[] data)
    {
        // Two big-endian doubles carry the totals, at 3 and 0x1b. The four floats between them sit
        // at 4-byte steps from 0x0b.
        return new Dictionary<string, string>()
        {
            {
                "标况总量",
                data.ConvertToDouble(3).ToString("f0")
            },
            {
                "标况流量",
                data.ConvertToSingle(0x0b).ToString("f2")
            },
            { "工况流量", data.ConvertToSingle(0x0f).ToString("f2") },
            { "温度", data.ConvertToSingle(0x13).ToString("f1") },
            { "压力", data.ConvertToSingle(0x17).ToString("f2") },
            {
                "工况总量",
                data.ConvertToDouble(0x1b).ToString("f0")
            },
        };
    }

    public override byte[] GenerateCommand()
    {
        var cmdData = new List<byte>() { _address, 0x03, 0x00, 0x01, 0x00, 0x11 };
        cmdData.AddRange(cmdData.ToArray().CalculateCrc(0, cmdData.Count));
        return cmdData.ToArray();
    }
}

[Description("Modbus A4")]
public class ModbusA4 : RS485Pro
{
    public ModbusA4()
    {
        _expected = 0x27;
    }

    /// <summary>
    /// Uses the ModbusA3 layout without the second total, matching OnProtocolSelected, which shows
    /// no "工况总量" card for this protocol.
    /// </summary>
    public override Dictionary<string, string> AnalyzeData(byte[] data)
    {
        return new Dictionary<string, string>()
        {
            {
                "标况总量",
                data.ConvertToDouble(3).ToString("f0")
            },
            { "标况流量", data.ConvertToSingle(0x0b).ToString("f2") },
            { "工况流量", data.ConvertToSingle(0x0f).ToString("f2") },
            { "温度", data.ConvertToSingle(0x13).ToString("f1") },
            { "压力", data.ConvertToSingle(0x17).ToString("f2") }
        };
    }

    public override byte[] GenerateCommand()
    {
        // Starts at register 0, where ModbusA3 starts at register 1.
        var cmdData = new List<byte>() { _address, 0x03, 0x00, 0x00, 0x00, 0x11 };
        cmdData.AddRange(cmdData.ToArray().CalculateCrc(0, cmdData.Count));
        return cmdData.ToArray();
    }
}

[Description("Modbus A5")]
public class ModbusA5 : RS485Pro
{
    public ModbusA5()
    {
        // 27 registers give 3 + 54 + 2 = 59 = 0x3B.
        _expected = 0x3B;
    }

    public override Dictionary<string, string> AnalyzeData(byte[] data)
    {
        // Data bytes 3 to 8 are not decoded. The totals are doubles at 0x09 and 0x11, and the four
        // floats follow from 0x19.
        return new Dictionary<string, string>()
        {
            {
                "标况总量",
                data.ConvertToDouble(0x09).ToString("f0")
            },
            {
                "工况总量",
                data.ConvertToDouble(0x11).ToString("f0")
            },
            {
                "标况流量",
                data.ConvertToSingle(0x19).ToString("f2")
            },
            { "工况流量", data.ConvertToSingle(0x1d).ToString("f2") },
            { "温度", data.ConvertToSingle(0x21).ToString("f1") },
            { "压力", data.ConvertToSingle(0x25).ToString("f2") }
        };
    }

    public override byte[] GenerateCommand()
    {
        var cmdData = new List<byte>() { _address, 0x03, 0x00, 0x00, 0x00, 0x1B };
        cmdData.AddRange(cmdData.ToArray().CalculateCrc(0, cmdData.Count));
        return cmdData.ToArray();
    }
}

[Description("Modbus A6")]
public class ModbusA6 : RS485Pro
{
    public ModbusA6()
    {
        // 23 registers give 3 + 46 + 2 = 51 = 0x33.
        _expected = 0x33;
    }

    public override Dictionary<string, string> AnalyzeData(byte[] data)
    {
        // These offsets are decimal. Decoding starts at byte 11, so data bytes 3 to 10 are not
        // read.
        return new Dictionary<string, string>()
        {
            {
                "标况总量",
                data.ConvertToDouble(11).ToString("f0")
            },
            {
                "标况流量",
                data.ConvertToSingle(19).ToString("f2")
            },
            { "工况流量", data.ConvertToSingle(23).ToString("f2") },
            { "温度", data.ConvertToSingle(27).ToString("f1") },
            { "压力", data.ConvertToSingle(31).ToString("f2") }
        };
    }

    public override byte[] GenerateCommand()
    {
        var cmdData = new List<byte>() { _address, 0x03, 0x00, 0x00, 0x00, 0x17 };
        cmdData.AddRange(cmdData.ToArray().CalculateCrc(0, cmdData.Count));
        return cmdData.ToArray();
    }
}
