/*
 * The main window's protocol switch: the window starts on Modbus A3 with its six cards, and each
 * protocol shows exactly the cards that its decoder fills.
 */
using System.Linq;
using System.Threading;
using RealProtocolSelector.Models;
using RealProtocolSelector.ViewModels;
using Xunit;

namespace RealProtocolSelector.Tests;

public class MainWindowViewModelTests
{
    [Fact]
    public void StartsOnModbusA3_AndEachProtocolShowsTheCardsItsDecoderFills()
    {
        var vm = new MainWindowViewModel();

        Assert.Equal(7, vm.ProtocolTypes.Count);
        Assert.Equal("Modbus A3", vm.SelectedProtocol);
        // The first cards come from the throttled switch, about 300 ms after construction.
        Assert.True(SpinWait.SpinUntil(() => vm.ParamViews.Count == 6, 5000));
        Assert.Equal(new[] { "标况流量", "标况总量", "工况流量", "工况总量", "温度", "压力" },
            vm.ParamViews.Select(p => p.ParamName));

        foreach (var name in vm.ProtocolTypes)
        {
            var protocol = RS485Pro.CreateInstance(name)!;
            var decoded = protocol.AnalyzeData(new byte[protocol.ExpectedLength]).Keys;

            vm.OnProtocolSelected(name);

            Assert.Equal(decoded.Order(), vm.ParamViews.Select(p => p.ParamName).Order());
        }
    }
}
