/*
 * The protocol rules that reading a meter rests on: each listed protocol name gives its decoder,
 * each decoder builds its request frame, and each turns a reply frame into the card values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RealProtocolSelector.Models;
using RealProtocolSelector.ViewModels;
using Xunit;

namespace RealProtocolSelector.Tests;

public class ProtocolTests
{
    /// <summary>
    /// A Modbus A2 reply from address 2: a standard total of 1 million plus 234567, flows 12.5 and
    /// 20.5, temperature -3.5, pressure 101.25.
    /// </summary>
    public const string ModbusA2Reply =
        "0203183F800000486511C04148000041A40000C060000042CA8000F264";

    [Fact]
    public void CreateInstance_GivesTheDecoderOfEachListedName_AndNullForAnUnknownName()
    {
        foreach (var name in new MainWindowViewModel().ProtocolTypes)
        {
            var protocol = RS485Pro.CreateInstance(name);
            Assert.Equal(name, protocol?.GetType().GetCustomAttribute<DescriptionAttribute>()?.Description);
        }

        Assert.Null(RS485Pro.CreateInstance("Modbus A9"));
    }

    [Theory]
    [InlineData("Valtatia V1.3", "CC02300000000000000000000000000000FE00EE")]
    [InlineData("Modbus A1", "02030001000B55FE")]
    [InlineData("Modbus A2", "02030001000C143C")]
    [InlineData("Modbus A3", "020300010011D435")]
    [InlineData("Modbus A4", "02030000001185F5")]
    [InlineData("Modbus A5", "02030000001B05F2")]
    [InlineData("Modbus A6", "02030000001705F7")]
    public void GenerateCommand_BuildsTheRequestFrameForTheAddress(string name, string frame)
    {
        var protocol = RS485Pro.CreateInstance(name)!;
        protocol.Address = 2;

        Assert.Equal(frame, Convert.ToHexString(protocol.GenerateCommand()));
    }

    [Theory]
    // Valtatia floats: 0.375 with exponent -1, BCD millions 5 plus 12.25, -3.5 with the sign bit.
    [InlineData("Valtatia V1.3",
        "CC0230000000000000000000FF60000000050462000002F00000076500000000002600EE",
        "标况流量=0.375;标况总量=5000012;温度=-3.5;压力=101.00")]
    // A total above 2^24, whose last digit single precision would lose.
    [InlineData("Valtatia V1.3",
        "CC0230000000000000000000FF60000000170468000002F00000076500000000003E00EE",
        "标况流量=0.375;标况总量=17000013;温度=-3.5;压力=101.00")]
    [InlineData("Modbus A1",
        "020316000001234567000012500000210580000375000101305A2D",
        "标况总量=12345.67;标况流量=12.5;工况流量=21.05;温度=-3.75;压力=101.3")]
    // A sign byte other than 0x80 leaves the temperature positive.
    [InlineData("Modbus A1",
        "020316000001234567000012500000210501000375000101309381",
        "标况总量=12345.67;标况流量=12.5;工况流量=21.05;温度=3.75;压力=101.3")]
    [InlineData("Modbus A2", ModbusA2Reply,
        "标况总量=1234567.000;标况流量=12.500;工况流量=20.500;温度=-3.5;压力=101.25")]
    [InlineData("Modbus A3",
        "0203224132D687000000004148000041A40000C060000042CA8000415D32EC400000000000A62A",
        "标况总量=1234567;标况流量=12.50;工况流量=20.50;温度=-3.5;压力=101.25;工况总量=7654321")]
    [InlineData("Modbus A4",
        "0203224132D687000000004148000041A40000C060000042CA800000000000000000000000F06B",
        "标况总量=1234567;标况流量=12.50;工况流量=20.50;温度=-3.5;压力=101.25")]
    [InlineData("Modbus A5",
        "0203360000000000004132D68700000000415D32EC400000004148000041A40000C060000042CA800000000000000000000000000000000000573F",
        "标况总量=1234567;工况总量=7654321;标况流量=12.50;工况流量=20.50;温度=-3.5;压力=101.25")]
    [InlineData("Modbus A6",
        "02032E00000000000000004132D687000000004148000041A40000C060000042CA80000000000000000000000000000000D26E",
        "标况总量=1234567;标况流量=12.50;工况流量=20.50;温度=-3.5;压力=101.25")]
    public void AnalyzeData_DecodesTheReplyIntoCardValues(string name, string reply, string values)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var protocol = RS485Pro.CreateInstance(name)!;
        var data = Convert.FromHexString(reply);

        Assert.Equal(data.Length, protocol.ExpectedLength);
        var expected = values.Split(';').Select(v => v.Split('=')).ToDictionary(v => v[0], v => v[1]);
        Assert.Equal(expected, protocol.AnalyzeData(data));
    }

    [Fact]
    public void AnalyzeData_ThrowsOnABcdNibbleAboveNine()
    {
        // The Modbus A2 reply's floats, read as Modbus A1's BCD, hold nibbles such as 0xF.
        var protocol = RS485Pro.CreateInstance("Modbus A1")!;

        Assert.Throws<FormatException>(() => protocol.AnalyzeData(Convert.FromHexString(ModbusA2Reply)));
    }
}
