/*
 * Shared ReactiveObject base that gives every view model RaiseAndSetIfChanged.
 */
using ReactiveUI;

namespace RealProtocolSelector.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
