/*
 * Base for ReactiveUI view models. SetProperty writes a backing field and raises change
 * notifications only when the value actually differs. Subscriptions added to CompositeDisposable
 * are disposed once, when the view model is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using ReactiveUI;

namespace SshTunnelManager.Shared.UI.ViewModels;

/// <summary>
/// Base class for view models, with property change notification and disposal of subscriptions.
/// </summary>
public abstract class ViewModelBase : ReactiveObject, IDisposable
{
    // preserve reference to default Equality Comparer
    static readonly EqualityComparer<object?> s_defaultEqualityComparer = EqualityComparer<object?>.Default;


    /// <summary>
    /// Subclasses add their subscriptions here so that Dispose tears them down together.
    /// </summary>
    public CompositeDisposable CompositeDisposable { get; } = [];
    

    public bool SetProperty<TValue>(ref TValue field, TValue newValue, EqualityComparer<TValue>? equalityComparer = null, [CallerFilePath] string? callerFilePath = null, [CallerMemberName] string? propertyName = null, [CallerLineNumber] int callerLineNumber = 0)
    {            
        // With no comparer, values are compared through the object comparer, so value types are
        // boxed. For example, setting "a" over "a" returns false and raises nothing.
        if (equalityComparer == null)
        {
            if (s_defaultEqualityComparer.Equals(field, newValue))
                return false;
        }
        else if (equalityComparer.Equals(field, newValue))
            return false;

        // Changing is raised before the write, so handlers still see the old value. Changed is
        // raised after the write.
        this.RaisePropertyChanging(propertyName);
        field = newValue;
        this.RaisePropertyChanged(propertyName);
        return true;
    }


    #region IDisposable magic


    internal bool IsDisposed { get; private set; } = false;

    public virtual void Dispose()
    {
        if (IsDisposed)
            return;
        // The flag is set before disposal, so a repeated or re-entrant call returns at once.
        // Overrides should call base to keep this guard.
        IsDisposed = true;
        SafeDispose(CompositeDisposable);
    }

    static void SafeDispose<T>(T? disposable) where T : IDisposable
    {
        if (disposable == null)
            return;

        // Exceptions from disposal are written to debug output and swallowed, so Dispose itself
        // doesn't throw.
        try
        {
            disposable.Dispose();
        }
        catch (Exception e) { Debug.WriteLine(e.ToString()); }
    }


    #endregion
}
