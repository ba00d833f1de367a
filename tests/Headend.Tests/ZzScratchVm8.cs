using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.ComponentModel;
using Headend.Desktop.ViewModels;
using Xunit;
namespace Headend.Tests.ZzScratch;
public sealed class Vm : ObservableObject
{
    public bool Syncing;
    public Guid? Id;
    public List<SetupChoice> Choices { get; set; } = [new(null, "Setup 1")];
    SetupChoice? Echo;
    public SetupChoice Sel { get => Syncing ? Echo! : Choices.FirstOrDefault(c => c.Id == Id) ?? Choices[0]; set { Log.Add("set " + value?.Name + " sync=" + Syncing); if (Syncing) { Echo = value; return; } if (value is null || value.Id == Id) return; Id = value.Id; } }
    public List<string> Log = [];
    public void Add()
    {
        var id = Guid.NewGuid();
        Echo = Sel;
        Id = id;
        Syncing = true;
        Choices = [.. Choices, new(id, "Setup 2")];
        OnPropertyChanged(nameof(Choices));
        OnPropertyChanged(nameof(Sel));
        Syncing = false;
        OnPropertyChanged(nameof(Sel));
    }
    public void Del()
    {
        Echo = Sel;
        Id = null;
        Syncing = true;
        Choices = [Choices[0]];
        OnPropertyChanged(nameof(Choices));
        OnPropertyChanged(nameof(Sel));
        Syncing = false;
        OnPropertyChanged(nameof(Sel));
    }
}
public class T
{
    [AvaloniaFact]
    public void Combo()
    {
        var vm = new Vm();
        var c = new ComboBox();
        c.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        c.Bind(ComboBox.SelectedItemProperty, new Binding("Sel"));
        var w = new Window { Content = c, DataContext = vm }; w.Show();
        c.PropertyChanged += (_, e) => { if (e.Property == ComboBox.SelectedItemProperty || e.Property == ItemsControl.ItemsSourceProperty) vm.Log.Add("combo " + e.Property.Name + "=" + (e.NewValue is SetupChoice sc ? sc.Name : e.NewValue?.GetType().Name ?? "null")); };
        vm.Log.Add("ADD");
        vm.Add(); vm.Log.Add("after add combo=" + (c.SelectedItem as SetupChoice)?.Name); vm.Del();
        throw new Exception(string.Join("|", vm.Log) + " combo=" + (c.SelectedItem as SetupChoice)?.Name);
    }
}
