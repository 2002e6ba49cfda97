/*
 * Drives the main window. It lists serial ports and protocol names, swaps the visible parameter
 * cards when the chosen protocol changes, and runs one query-and-decode round on command. Each
 * card is a single ParamViewModel stored in _allParams. Its key is the same string the protocol
 * decoders return, so writing a decoded value into _allParams updates the card on screen without
 * rebuilding ParamViews.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using RealProtocolSelector.Models;
using ReactiveUI;

namespace RealProtocolSelector.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    private readonly CompositeDisposable _disposables = new();
    private string _portNumber = "COM1";
    private string _deviceAddress = "2";
    private string _receivedData = string.Empty;
    private string _flowRate = "12.00";
    private string _totalVolume = "0.00";
    private string _temperature = "25.0";
    private string _pressure = "1.0";
    /// <summary>
    /// Backs SelectedProtocol. CheckProtocol reads this field directly, so a query uses the current
    /// selection even before the throttled card rebuild has run.
    /// </summary>
    private string _selectedType = "Modbus A3";
    private string _operFlow = "21.05";
    private string _operTotal = "0.00";
    public ObservableCollection<ParamViewModel> ParamViews { get; } = new();
    public MainWindowViewModel()
    {
        SerialPorts = new ObservableCollection<string>(SerialPort.GetPortNames());
        // Each entry must equal the Description attribute of one RS485Pro subclass, because
        // CreateInstance matches on that text. Each must also be a case in OnProtocolSelected, or
        // no cards are shown for it.
        ProtocolTypes = new ObservableCollection<string>()
        {
            "Valtatia V1.3", "Modbus A1", "Modbus A2", "Modbus A3", "Modbus A4", "Modbus A5", "Modbus A6"
        };

        // One shared card per decoded quantity. The keys must match the keys AnalyzeData returns
        // exactly, since CheckProtocol indexes this dictionary with them. The "标况流量" card takes
        // its name, unit, colour and icon from ParamViewModel's defaults, and "工况流量" keeps the
        // default unit.
        _allParams = new ReadOnlyDictionary<string, ParamViewModel>(new Dictionary<string, ParamViewModel>()
        {
            ["标况流量"] = new ParamViewModel(),
            ["标况总量"] = new ParamViewModel()
            {
                ParamName = "标况总量",
                ParamUnit = "m³",
                Fill = "#2ecc71"
            },
            ["工况流量"] = new ParamViewModel()
            {
                ParamName = "工况流量",
                Fill = "#8e44ad",
                PathData = "M12,11A1,1 0 0,0 11,12A1,1 0 0,0 12,13A1,1 0 0,0 13,12A1,1 0 0,0 12,11M12,16.5C9.5,16.5 7.5,14.5 7.5,12C7.5,9.5 9.5,7.5 12,7.5C14.5,7.5 16.5,9.5 16.5,12C16.5,14.5 14.5,16.5 12,16.5M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z"
            },
            ["工况总量"] = new ParamViewModel()
            {
                ParamName = "工况总量",
                ParamUnit = "m³",
                Fill = "#f0ff00",
                PathData = "M22 12L20 13L19 14L18 13L17 16L16 13L15 21L14 13L13 15L12 13L11 17L10 13L9 22L8 13L7 19L6 13L5 14L4 13L2 12L4 11L5 10L6 11L7 5L8 11L9 2L10 11L11 7L12 11L13 9L14 11L15 3L16 11L17 8L18 11L19 10L20 11L22 12Z"
            },
            ["温度"] = new ParamViewModel()
            {
                ParamName = "温度",
                ParamUnit = "℃",
                Fill = "#e74c3c",
                PathData =
                    "M12 2C13.1 2 14 2.9 14 4C14 5.1 13.1 6 12 6C10.9 6 10 5.1 10 4C10 2.9 10.9 2 12 2zM12 8C8.1 8 5 11.1 5 15C5 18.9 8.1 22 12 22C15.9 22 19 18.9 19 15C19 11.1 15.9 8 12 8z"
            },
            ["压力"] = new ParamViewModel()
            {
                ParamName = "压力",
                ParamUnit = "kPa",
                Fill = "#ef8f50",
                PathData =
                    "M12 2C6.5 2 2 6.5 2 12S6.5 22 12 22 22 17.5 22 12 17.5 2 12 2zm0 18c-4.4 0-8-3.6-8-8s3.6-8 8-8 8 3.6 8 8-3.6 8-8 8z"
            }
        });
        // WhenAnyValue also emits the initial value, so the default protocol's cards appear about
        // 300 ms after construction. Throttle passes on only the last selection after 300 ms
        // without change. It emits on a background scheduler, so ObserveOn is needed before
        // ParamViews is touched.
        this.WhenAnyValue(x => x.SelectedProtocol)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnProtocolSelected)
            .DisposeWith(_disposables);
        CheckProtocolCommand = ReactiveCommand.Create(CheckProtocol);
    }

    public ObservableCollection<string> SerialPorts { get; }
    public ObservableCollection<string> ProtocolTypes { get; }

    public string PortNumber
    {
        get => _portNumber;
        set => this.RaiseAndSetIfChanged(ref _portNumber, value);
    }

    public string DeviceAddress
    {
        get => _deviceAddress;
        set => this.RaiseAndSetIfChanged(ref _deviceAddress, value);
    }

    public string ReceivedData
    {
        get => _receivedData;
        set => this.RaiseAndSetIfChanged(ref _receivedData, value);
    }

    public string FlowRate
    {
        get => _flowRate;
        set => this.RaiseAndSetIfChanged(ref _flowRate, value);
    }

    public string TotalVolume
    {
        get => _totalVolume;
        set => this.RaiseAndSetIfChanged(ref _totalVolume, value);
    }

    public string Temperature
    {
        get => _temperature;
        set => this.RaiseAndSetIfChanged(ref _temperature, value);
    }

    public string Pressure
    {
        get => _pressure;
        set => this.RaiseAndSetIfChanged(ref _pressure, value);
    }

    public string SelectedProtocol
    {
        get => _selectedType;
        set => this.RaiseAndSetIfChanged(ref _selectedType, value);
    }

    public string OperFlow
    {
        get => _operFlow;
        set => this.RaiseAndSetIfChanged(ref _operFlow, value);
    }

    public string OperTotal
    {
        get => _operTotal;
        set => this.RaiseAndSetIfChanged(ref _operTotal, value);
    }

    private ReadOnlyDictionary<string, ParamViewModel> _allParams;
    public ReactiveCommand<Unit, Unit> CheckProtocolCommand { get; }

    /// <summary>
    /// Replaces the displayed cards with the subset this protocol decodes, in display order. The
    /// same instances from _allParams are reused, so values read earlier stay on them. A name that
    /// matches no case leaves the list empty.
    /// </summary>
    public void OnProtocolSelected(string selectedProtocol)
    {
        ParamViews.Clear();
        switch (selectedProtocol)
        {
            case "Valtatia V1.3":
                ParamViews.Add(_allParams["标况流量"]);
                ParamViews.Add(_allParams["标况总量"]);
                ParamViews.Add(_allParams["温度"]);
                ParamViews.Add(_allParams["压力"]);
                break;
            case "Modbus A1":
            case "Modbus A2":
            case "Modbus A4":
            case "Modbus A6":
                ParamViews.Add(_allParams["标况流量"]);
                ParamViews.Add(_allParams["标况总量"]);
                ParamViews.Add(_allParams["工况流量"]);
                ParamViews.Add(_allParams["温度"]);
                ParamViews.Add(_allParams["压力"]);
                break;
            case "Modbus A3":
            case "Modbus A5":
                ParamViews.Add(_allParams["标况流量"]);
                ParamViews.Add(_allParams["标况总量"]);
                ParamViews.Add(_allParams["工况流量"]);
                ParamViews.Add(_allParams["工况总量"]);
                ParamViews.Add(_allParams["温度"]);
                ParamViews.Add(_allParams["压力"]);
                break;
        }
    }

    /// <summary>
    /// Every exit, including the early returns after a failure message, passes through finally,
    /// which closes the port. Any exception the inner block does not catch is shown as its own
    /// message.
    /// </summary>
    public async void CheckProtocol()
    {
        var serial = new SerialHelper { PortName = _portNumber };

        try
        {
            var protocol = RS485Pro.CreateInstance(_selectedType);
            // byte.Parse accepts only 0 to 255. For example, "300" throws OverflowException and
            // "a" throws FormatException, and both land in the outer catch.
            protocol.Address = byte.Parse(_deviceAddress);

            var cmdData = protocol.GenerateCommand();
            // ExpectedLength sizes the read to this protocol's full reply. A false result is
            // treated as no usable reply.
            var ret = await serial.SendAsync(cmdData, 0, cmdData.Length, protocol.ExpectedLength);
            if (!ret)
            {
                // If bytes are still queued after the failure, the meter answered in some other
                // shape, so the message says the protocol does not match. An empty queue means
                // nothing answered.
                if (serial.RecvQueueCount > 0)
                    await MessageBoxManager
                        .GetMessageBoxStandard("提示", "非当前协议", ButtonEnum.Ok, Icon.Error,
                            windowStartupLocation: WindowStartupLocation.CenterScreen)
                        .ShowAsync();
                else
                    await MessageBoxManager
                        .GetMessageBoxStandard("提示", "读取数据失败，请检查连接和参数设置！", ButtonEnum.Ok, Icon.Error,
                            windowStartupLocation: WindowStartupLocation.CenterScreen)
                        .ShowAsync();

                return;
            }

            var data = serial.GetRecvMsg(0);

            // Formats the reply as spaced uppercase hex; for example, {0x02, 0x03, 0x16} gives "02
            // 03 16". Aggregate needs at least one byte, and an empty array throws into the outer
            // catch.
            ReceivedData = data.Select(b => b.ToString("X2")).Aggregate((a, b) => $"{a} {b}");

            IDictionary<string, string>? keyValuePairs = null;
            // Decoder failures, such as indexing past a short reply or a BCD nibble above 9, are
            // reported as the meter speaking another protocol.
            try
            {
                keyValuePairs = protocol.AnalyzeData(data);
            }
            catch
            {
                await MessageBoxManager
                    .GetMessageBoxStandard("提示", "非当前协议", ButtonEnum.Ok, Icon.Error,
                        windowStartupLocation: WindowStartupLocation.CenterScreen)
                    .ShowAsync();
                return;
            }

            foreach (var keyValuePair in keyValuePairs)
            {
                // Writes through the shared card objects, so cards not currently shown still
                // receive their value. A key missing from _allParams throws KeyNotFoundException
                // into the outer catch.
                _allParams[keyValuePair.Key].ParamValue = keyValuePair.Value;
            }

            await MessageBoxManager
                .GetMessageBoxStandard("提示", "读取数据完成！", ButtonEnum.Ok, Icon.None,
                    windowStartupLocation: WindowStartupLocation.CenterScreen)
                .ShowAsync();
        }
        catch (Exception e)
        {
            await MessageBoxManager
                .GetMessageBoxStandard("提示", e.Message, ButtonEnum.Ok, Icon.None,
                    windowStartupLocation: WindowStartupLocation.CenterScreen)
                .ShowAsync();
        }
        finally
        {
            serial.Close();
        }
    }
}
