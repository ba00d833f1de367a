using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Headend.Core.Common;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.UI.Controls;

// One window showing the first sheet of a small job's drawing set that names door 101 (the cover
// names no door, so this is the access riser), with the door's tag boxed. The wheel zooms about
// the pointer; a drag pans.
AppBuilder.Configure<ExampleApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

sealed class ExampleApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        var design = new JobDesign(new Job { JobNumber = "EX-1", Name = "Example Office" }, [], [], []);
        var building = design.AddLocation(LocationKind.Building, "", "Main Building");
        var closet = design.AddLocation(LocationKind.Room, "100", "IDF 1", building.Id, closet: true);
        foreach (var tag in new[] { "101", "102" })
        {
            var door = design.AddDoor(tag);
            door.ClosetId = closet.Id;
            design.SetOnDoor(door, ComponentTypes.Reader.Key, true);
        }
        var sheets = DrawingSet.Build(design, new PartIndex([]), new CompanyStandards { CompanyName = "Example Security" },
            "Example", _ => "EX", DateTimeOffset.Now);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new Window
            {
                Title = "SheetCanvas example", Width = 1200, Height = 800,
                Content = new SheetCanvas
                {
                    Sheet = sheets.First(s => s.Shapes.OfType<TextShape>().Any(t => SheetCanvas.Names(t.Text, "101"))),
                    Highlight = "101",
                },
            };
        base.OnFrameworkInitializationCompleted();
    }
}
