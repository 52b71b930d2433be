using System.ComponentModel;
using System.Runtime.CompilerServices;
using bosxixi.Toolkit;
using Microsoft.UI.Dispatching;

namespace bosxixi.Toolkit14;

/// <summary>
/// Base of the view models: property change notification, a busy counter and a load step.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    private readonly DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();
    private int _busyCount;
    private bool _isBusy;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// When true, PropertyChanged is raised through the UI dispatcher that created the view
    /// model, so code running on other threads can change bound properties.
    /// </summary>
    protected bool UseLocalDispatcher { get; set; }

    public bool IsBusy
    {
        get => _isBusy;
        protected set
        {
            if (Set(ref _isBusy, value))
            {
                RaisePropertyChanged("IsNotBusy");
            }
        }
    }

    public virtual Task LoadAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// IsBusy stays true until every scope handed out has been disposed.
    /// </summary>
    protected IDisposable MakeBusy()
    {
        if (Interlocked.Increment(ref _busyCount) == 1)
        {
            IsBusy = true;
        }

        return new SafeDisposableAction(() =>
        {
            if (Interlocked.Decrement(ref _busyCount) == 0)
            {
                IsBusy = false;
            }
        });
    }

    protected bool Set<T>(string propertyName, ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        return Set(propertyName!, ref field, value);
    }

    public void RaisePropertyChanged(string propertyName)
    {
        if (UseLocalDispatcher && _dispatcher is not null && !_dispatcher.HasThreadAccess)
        {
            _dispatcher.TryEnqueue(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            return;
        }

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
