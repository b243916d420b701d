/*
 * Partial window logic for the widget panel, the wallpaper library selection, the tray icon,
 * window closing, a timer-driven policy check and restoring state at startup. Widget controls are
 * filled from the WidgetSettings loaded by WidgetSettings.Load(false). Edits are written back with
 * Save(false) and pushed to each session's browser through ApplyWidgets. Appearance is stored per
 * widget key ("clock", "note", "tasks"), and the WidgetTarget combo picks which keys an edit
 * affects. On open, settings.json under Library.Root restores the toggles, the monitor, the
 * selected wallpaper and optionally the running wallpapers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;

namespace AetherWall;

public partial class ModernWindow : Window
{
 private void LoadWidgetsPanel()
 {
  var w=WidgetSettings.Load(false);
  this.FindControl<CheckBox>("ClockWidget")!.IsChecked=w.Clock;
  this.FindControl<CheckBox>("NoteWidget")!.IsChecked=w.Note;
  this.FindControl<CheckBox>("TasksWidget")!.IsChecked=w.Tasks;
  var sizes=this.FindControl<ComboBox>("WidgetSize")!;
  sizes.ItemsSource=new[]{"Mały","Średni","Duży"};
  sizes.SelectedItem=w.Size;
  var target=this.FindControl<ComboBox>("WidgetTarget")!;
  // Index 0 (all widgets) is set only when nothing is selected, so reloading the panel keeps the
  // user's target choice.
  target.ItemsSource=new[]{"Wszystkie widżety","Zegar","Notatka","Lista zadań"};if(target.SelectedIndex<0)target.SelectedIndex=0;LoadWidgetAppearance();
 }
 private async void SaveWidgetsClick(object?s,RoutedEventArgs e)
 {
  try{
   // Loading the stored settings first keeps fields this panel does not edit, such as positions,
   // when it saves.
   var w=WidgetSettings.Load(false);
   w.Clock=this.FindControl<CheckBox>("ClockWidget")!.IsChecked==true;
   w.Note=this.FindControl<CheckBox>("NoteWidget")!.IsChecked==true;
   w.Tasks=this.FindControl<CheckBox>("TasksWidget")!.IsChecked==true;
   w.Size=this.FindControl<ComboBox>("WidgetSize")!.SelectedItem?.ToString()??"Średni";
   w.Theme=this.FindControl<ComboBox>("WidgetTheme")!.SelectedItem?.ToString()??"Ciemny";
   var accent=this.FindControl<TextBox>("WidgetAccent")!.Text??"";
   // The accent must be "#" plus exactly six hex digits: "#3a7bd5" passes, while "#fff" or
   // "3a7bd5" throws, and nothing is saved.
   if(!Regex.IsMatch(accent,"^#[0-9a-fA-F]{6}$")) throw new InvalidOperationException("Wpisz kolor #RRGGBB.");
   // Every selected key gets the same appearance, so with "all widgets" the three keys end up
   // identical and any earlier per-widget differences are overwritten.
   foreach(var k in WidgetTargets()) w.Appearance[k]=new WidgetAppearance{Theme=w.Theme,Accent=accent,Opacity=this.FindControl<Slider>("WidgetOpacity")!.Value,FontSize=this.FindControl<Slider>("WidgetFont")!.Value,Radius=this.FindControl<Slider>("WidgetRadius")!.Value,Heading=this.FindControl<CheckBox>("WidgetHeading")!.IsChecked==true,Shadow=this.FindControl<CheckBox>("WidgetShadow")!.IsChecked==true};
   w.Save(false);
   // Sessions are updated one after another, and a failure stops the remaining ones after the
   // settings are already saved.
   foreach(var session in sessions.Values)await session.Browser.ApplyWidgets(w);
   status.Text="Widżety zapisane. Ustaw tapetę i włącz „Edytuj pulpit”, aby je przesuwać i uzupełniać.";
  }catch(Exception ex){status.Text="Widżety: "+ex.Message;}
 }
 private string[] WidgetTargets()
 {
  // Indexes 1–3 pick a single key, while 0, -1 or any other value select all three.
  return this.FindControl<ComboBox>("WidgetTarget")!.SelectedIndex switch{1=>new[]{"clock"},2=>new[]{"note"},3=>new[]{"tasks"},_=>new[]{"clock","note","tasks"}};
 }
 /// <summary>
 /// The null check skips reloading while FindControl cannot find WidgetTheme.
 /// </summary>
 private void WidgetTargetChanged(object? s,SelectionChangedEventArgs e){if(this.FindControl<ComboBox>("WidgetTheme")!=null)LoadWidgetAppearance();}
 private void LoadWidgetAppearance()
 {
  // Only the first target key is shown, so "all widgets" displays the clock's values. A missing
  // entry falls back to defaults using the global theme.
  var settings=WidgetSettings.Load(false);settings.Appearance.TryGetValue(WidgetTargets()[0],out var a);a??=new WidgetAppearance{Theme=settings.Theme};
  var theme=this.FindControl<ComboBox>("WidgetTheme")!;theme.ItemsSource=new[]{"Ciemny","Jasny","Szkło","Minimalny"};theme.SelectedItem=a.Theme;
  this.FindControl<TextBox>("WidgetAccent")!.Text=a.Accent;
  this.FindControl<Slider>("WidgetOpacity")!.Value=a.Opacity;this.FindControl<Slider>("WidgetFont")!.Value=a.FontSize;this.FindControl<Slider>("WidgetRadius")!.Value=a.Radius;
  this.FindControl<CheckBox>("WidgetHeading")!.IsChecked=a.Heading;this.FindControl<CheckBox>("WidgetShadow")!.IsChecked=a.Shadow;
 }
 private async void ResetWidgetPositionsClick(object?s,RoutedEventArgs e)
 {
  try{
   // Positions are replaced with those of a freshly constructed WidgetSettings, and every other
   // field is left as stored.
   var w=WidgetSettings.Load(false);w.Positions=new WidgetSettings().Positions;w.Save(false);
   foreach(var session in sessions.Values)await session.Browser.ApplyWidgets(w);
   status.Text="Pozycje widżetów przywrócone. Treść notatek i zadań została zachowana.";
  }catch(Exception ex){status.Text="Widżety: "+ex.Message;}
 }
 static readonly FilePickerFileType ZipType=new("Paczka tapety"){Patterns=new[]{"*.zip"}};
 static readonly FilePickerFileType VideoType=new("Film MP4"){Patterns=new[]{"*.mp4"}};
 static readonly string[] Fits={"responsive","contain","cover"};
 private void LibrarySelectionChanged(object? s,SelectionChangedEventArgs e)
 {
  if(library.SelectedItem is Wallpaper wallpaper)LoadWallpaperOptions(wallpaper,null);
  UpdateMonitorCards();
 }
 private void TrayOpenClick(object? s,EventArgs e){Dispatcher.UIThread.Post(()=>{Show();Activate();});}
 private void TrayIconClick(object? s,EventArgs e){Dispatcher.UIThread.Post(()=>{Show();Activate();});}
 private void TrayQuitClick(object? s,EventArgs e){Dispatcher.UIThread.Post(Quit);}
 /// <summary>
 /// Closing only hides the window while quitting is false, so the tray open items can show it
 /// again.
 /// </summary>
 private void WindowClosing(object? s,WindowClosingEventArgs e){if(!quitting){e.Cancel=true;Hide();}}
 private async void PolicyTick(object? s,EventArgs e)
 {
  // Timer errors go to the status text instead of escaping the async void handler.
  try{await Policy();}catch(Exception ex){status.Text=ex.Message;}
 }
 private async void WindowOpened(object? s,EventArgs e)
 {
  try{
   var path=Path.Combine(Library.Root,"settings.json");
   // If the file is missing or deserializes to null, the controls keep their current values.
   if(!File.Exists(path))return;
   var settings=JsonSerializer.Deserialize<SavedSettings>(File.ReadAllText(path),Library.Json);
   if(settings==null)return;
   battery.IsChecked=settings.Battery;fullscreen.IsChecked=settings.Fullscreen;restore.IsChecked=settings.Restore;
   catalog.Text=settings.Catalog=="http://127.0.0.1:18742/catalog.json"?"https://wallpapers.example/soft/aetherwall/api/catalog.json":settings.Catalog;
   // The monitor is matched by device name, and if no screen matches, the selection stays
   // unchanged.
   var index=Array.FindIndex(System.Windows.Forms.Screen.AllScreens,x=>x.DeviceName==settings.Monitor);
   if(index>=0)monitors.SelectedIndex=index;
   // The loop does not break, so if several items share the id, the last one is selected.
   foreach(var wallpaper in library.Items.OfType<Wallpaper>())if(wallpaper.Id==settings.Wallpaper)library.SelectedItem=wallpaper;
   // Restoring needs Restore set and a saved wallpaper id, and it is skipped when the
   // "--self-test" argument is present.
   if(settings.Restore&&!string.IsNullOrEmpty(settings.Wallpaper)&&!Environment.GetCommandLineArgs().Contains("--self-test"))await RestoreWallpapers(settings);
  }catch(Exception ex){status.Text="Ustawienia: "+ex.Message;}
 }
}
