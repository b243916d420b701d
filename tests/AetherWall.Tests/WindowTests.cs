using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;

namespace AetherWall.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void OpensWithTheBuiltInWallpapersAsCards()
    {
        TestApp.CleanData();
        var window = new ModernWindow();
        window.Show();
        var list = window.FindControl<ListBox>("LibraryList")!;
        Assert.Equal(["archiveroom", "aurora"], list.Items.OfType<Wallpaper>().Select(w => w.Id));
        Assert.Equal("archiveroom", ((Wallpaper)list.SelectedItem!).Id);
        Assert.Equal("Pokój archiwum", window.FindControl<TextBlock>("SelectedTitle")!.Text);
        window.CloseTest();
    }
}
