/*
 * The Avalonia application. Once the framework is up, it points ReactiveUI's main-thread
 * scheduler at the UI thread, so the view model's throttled protocol switch changes ParamViews
 * there, and opens the main window over a MainWindowViewModel.
 */
using System.Reactive.Concurrency;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RealProtocolSelector.ViewModels;
using RealProtocolSelector.Views;
using ReactiveUI;

namespace RealProtocolSelector;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        RxApp.MainThreadScheduler = new SynchronizationContextScheduler(SynchronizationContext.Current!);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
