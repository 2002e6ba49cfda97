/*
 * Holds one reading card's icon path, name, value, unit and fill colour. Each property raises
 * change notification, so a bound card updates when CheckProtocol assigns ParamValue.
 */
using ReactiveUI;

namespace RealProtocolSelector.ViewModels;

public class ParamViewModel : ViewModelBase
{
    /// <summary>
    /// These defaults together make up the "标况流量" card, which MainWindowViewModel creates with no
    /// initialiser.
    /// </summary>
    private string _pathData = "M12 2L2 7l10 5 10-5-10-5zM2 17l10 5 10-5M2 12l10 5 10-5";
    private string _paramName = "标况流量";
    private string _paramValue = "0.00";
    private string _paramUnit = "m³/s";
    private string _fill = "#3498db";


    public string PathData
    {
        get { return _pathData; }
        set { this.RaiseAndSetIfChanged(ref _pathData, value); }
    }

    public string ParamName
    {
        get => _paramName;
        set => this.RaiseAndSetIfChanged(ref _paramName, value);
    }

    public string ParamValue
    {
        get => _paramValue;
        set => this.RaiseAndSetIfChanged(ref _paramValue, value);
    }

    public string ParamUnit
    {
        get => _paramUnit;
        set => this.RaiseAndSetIfChanged(ref _paramUnit, value);
    }

    public string Fill
    {
        get => _fill;
        set => this.RaiseAndSetIfChanged(ref _fill, value);
    }
}
