using System;
using System.ComponentModel;
using System.Windows.Input;

namespace BririVik;

/// <summary>A view model the window binds: tells it which property changed.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>A button's command: runs the action, always enabled.</summary>
public sealed class Relay : ICommand
{
    private readonly Action run;
    public Relay(Action run) => this.run = run;
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run();
}

/// <summary>One page of the window, listed in the menu under its group.</summary>
public abstract class Section : Observable
{
    public abstract string Title { get; }
    /// <summary>The menu icon, a Segoe MDL2 Assets character.</summary>
    public abstract string Glyph { get; }
    public abstract string Group { get; }
    /// <summary>Set by MainVM when the section is added: selects it.</summary>
    public ICommand OpenCommand { get; set; } = null!;

    private bool isSelected;
    public bool IsSelected { get => isSelected; set { isSelected = value; Raise(nameof(IsSelected)); } }
}

/// <summary>The first page: this Hub, the simulator and the instruments at a glance.</summary>
public sealed class HomeSection : Section
{
    public MainVM Main { get; }
    public override string Title => "Home";
    public override string Glyph => "\uE80F";
    public override string Group => "";
    public HomeSection(MainVM main) => Main = main;
}
