using CommunityToolkit.Mvvm.ComponentModel;

namespace ZentaVia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
