/*
 * Builds the launcher window: a left rail of six page buttons sits beside a scrolling content
 * column and a footer, and ShowPage clears that column and rebuilds one page from the current
 * runtime state. Page builders tie controls directly to runtime.Options and to the ini files in
 * the run folder. Long work goes through Run, which sets the shared busy flag so clicks, page
 * switches and setup controls wait until it ends. A two-second timer calls UpdateStatus to refresh
 * the play button, live metrics and setup progress. Window activation calls a page-supplied hook
 * that reloads the page when its files changed on disk and nothing was edited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;

namespace MonadoNext {
 /// <summary>
 /// Owns one Runtime and rebuilds the content panel for each page. ShowPage resets the fields that
 /// hold page controls to null, so UpdateStatus and Report only touch controls of the page being
 /// shown.
 /// </summary>
 internal sealed class Launcher : Window {
  /// <summary>
  /// The shared palette, parsed once when the type initialises. The static Color method below hides
  /// the System.Windows.Media.Color type inside this class, which is why Home names that type in
  /// full.
  /// </summary>
  private static readonly Brush BackgroundColor=Color("#101114"), RailColor=Color("#16171B"), Surface=Color("#1B1D22"), ControlColor=Color("#252830"), Line=Color("#343841"), TextColor=Color("#F5F5F7"), Muted=Color("#AFB4C0"), Accent=Color("#AE3049"), Active=Color("#42212A"), Blue=Color("#78C7FF");
  /// <summary>
  /// Source of readiness, running state, saved options and every path the pages read or write.
  /// </summary>
  private readonly Runtime runtime;
  /// <summary>
  /// Every page builder appends to this panel, and Card and Header add to it directly. ShowPage
  /// empties it before building the next page.
  /// </summary>
  private readonly StackPanel content=new StackPanel();
  private readonly TextBlock footer;
  /// <summary>
  /// One button per page. The index in this array is the page number ShowPage receives, from 0 for
  /// Play to 5 for Diagnostics.
  /// </summary>
  private readonly Button[] nav=new Button[6];
  private readonly ScrollViewer scroller;
  /// <summary>
  /// Set only by Diagnostics. While it is non-null and the runtime is ready, each status tick
  /// rewrites it with runtime.Metrics().
  /// </summary>
  private TextBlock live;
  /// <summary>
  /// Holds the setup inputs, so UpdateStatus can disable them all at once while busy is set.
  /// </summary>
  private StackPanel setupControls;
  /// <summary>
  /// Exists only on the first-run setup page. While it is non-null, Report writes there and clears
  /// the footer.
  /// </summary>
  private TextBlock setupFeedback;
  private StackPanel setupProgressPanel;
  private TextBlock setupProgressSummary, setupActivity;
  private ProgressBar setupProgressBar;
  /// <summary>
  /// Created only for a real build and cleared in Build's finally block. The progress panel shows
  /// only while busy is set and this is non-null, so validation runs show no progress bar.
  /// </summary>
  private SetupProgress setupProgress;
  private TextBlock playStatus;
  private Button play;
  /// <summary>
  /// Set only by Run. While it is true, button clicks return at once, ShowPage does nothing and
  /// activation skips the refresh hook.
  /// </summary>
  private bool busy;
  /// <summary>
  /// Supplied by the Graphics and Controls pages to reload themselves after outside file changes.
  /// ShowPage resets it to null so a hook never outlives its page.
  /// </summary>
  private Action refreshSharedSettings;
  /// <summary>
  /// Loaded once. The number of presets sets the column count of the preset tiles on the Graphics
  /// page.
  /// </summary>
  private static readonly GraphicsPreset[] Presets=GraphicsPreset.Load();
  /// <summary>
  /// Parsed once and shared by every combo box from Select and GraphicsRow. The popup keeps the
  /// name PART_Popup so ComboBox can find its drop-down. The toggle button is bound two-way to
  /// IsDropDownOpen, so clicking the face opens and closes the list.
  /// </summary>
  private static readonly Style PickerStyle=(Style)XamlReader.Parse(@"
            <Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""ComboBox"">
              <Setter Property=""ItemContainerStyle"">
                <Setter.Value>
                  <Style TargetType=""ComboBoxItem"">
                    <Setter Property=""Padding"" Value=""10,7""/>
                    <Setter Property=""Foreground"" Value=""#F5F5F7""/>
                    <Setter Property=""Template"">
                      <Setter.Value>
                        <ControlTemplate TargetType=""ComboBoxItem"">
                          <Border x:Name=""Item"" Background=""Transparent"" Padding=""{TemplateBinding Padding}"">
                            <ContentPresenter/>
                          </Border>
                          <ControlTemplate.Triggers>
                            <Trigger Property=""IsHighlighted"" Value=""True""><Setter TargetName=""Item"" Property=""Background"" Value=""#343841""/></Trigger>
                            <Trigger Property=""IsSelected"" Value=""True""><Setter TargetName=""Item"" Property=""Background"" Value=""#42212A""/></Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Setter.Value>
                    </Setter>
                  </Style>
                </Setter.Value>
              </Setter>
              <Setter Property=""Template"">
                <Setter.Value>
                  <ControlTemplate TargetType=""ComboBox"">
                    <Grid>
                      <ToggleButton Focusable=""False"" ClickMode=""Press"" IsChecked=""{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}"">
                        <ToggleButton.Template>
                          <ControlTemplate TargetType=""ToggleButton"">
                            <Border x:Name=""Face"" Background=""#252830"" BorderBrush=""#343841"" BorderThickness=""1"" CornerRadius=""5"">
                              <Path HorizontalAlignment=""Right"" VerticalAlignment=""Center"" Margin=""0,0,13,0"" Data=""M0,0 L4,4 8,0"" Stroke=""#78C7FF"" StrokeThickness=""1.5""/>
                            </Border>
                            <ControlTemplate.Triggers>
                              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Face"" Property=""BorderBrush"" Value=""#78C7FF""/></Trigger>
                              <Trigger Property=""IsChecked"" Value=""True""><Setter TargetName=""Face"" Property=""BorderBrush"" Value=""#78C7FF""/></Trigger>
                            </ControlTemplate.Triggers>
                          </ControlTemplate>
                        </ToggleButton.Template>
                      </ToggleButton>
                      <ContentPresenter IsHitTestVisible=""False"" Margin=""10,0,31,0"" VerticalAlignment=""Center""
                        Content=""{TemplateBinding SelectionBoxItem}"" ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}"" ContentTemplateSelector=""{TemplateBinding ItemTemplateSelector}""/>
                      <Popup x:Name=""PART_Popup"" Placement=""Bottom"" IsOpen=""{TemplateBinding IsDropDownOpen}"" AllowsTransparency=""True"" Focusable=""False"">
                        <Border Margin=""0,3,0,0"" MinWidth=""{TemplateBinding ActualWidth}"" Background=""#1B1D22"" BorderBrush=""#59616F"" BorderThickness=""1"" CornerRadius=""5"">
                          <ScrollViewer MaxHeight=""300"" CanContentScroll=""True""><ItemsPresenter/></ScrollViewer>
                        </Border>
                      </Popup>
                    </Grid>
                    <ControlTemplate.Triggers>
                      <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.55""/></Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </Setter.Value>
              </Setter>
            </Style>");
  /// <summary>
  /// Takes an int by reference plus its byte size. The return code is ignored by the one caller.
  /// </summary>
  [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
  /// <summary>
  /// BrushConverter parses the colour text into a brush. All static brushes above go through here
  /// during type initialisation.
  /// </summary>
  static Brush Color(string value){return (Brush)new BrushConverter().ConvertFromString(value);}
  public Launcher(Runtime runtime){
   this.runtime=runtime;
   Title="Monado Next"; Width=1080; Height=740; MinWidth=850; MinHeight=570; WindowStartupLocation=WindowStartupLocation.CenterScreen;
   Background=BackgroundColor; Foreground=TextColor; FontFamily=new FontFamily("Segoe UI"); FontSize=14; UseLayoutRounding=true;
   // Runs on SourceInitialized because the native window handle exists only from then on. Each
   // attribute value is a local int passed by reference with size 4.
   SourceInitialized+=(sender,e)=>{IntPtr handle=new WindowInteropHelper(this).Handle; int dark=1, caption=0x1B1716, border=0x413834, text=0xF7F5F5; DwmSetWindowAttribute(handle,20,ref dark,4); DwmSetWindowAttribute(handle,34,ref border,4); DwmSetWindowAttribute(handle,35,ref caption,4); DwmSetWindowAttribute(handle,36,ref text,4);};
   // When the user returns to the window, the current page may reload values changed on disk. This
   // is skipped while busy, when ShowPage would ignore the request anyway.
   Activated+=(sender,e)=>{if(!busy&&refreshSharedSettings!=null)refreshSharedSettings();};
   string path=Assembly.GetExecutingAssembly().Location;
   // The icon comes from the running executable's own file. The using block disposes the drawing
   // icon after the window's bitmap source has been made from its handle.
   using(System.Drawing.Icon icon=System.Drawing.Icon.ExtractAssociatedIcon(path)) if(icon!=null) Icon=Imaging.CreateBitmapSourceFromHIcon(icon.Handle,Int32Rect.Empty,BitmapSizeOptions.FromEmptyOptions());

   Grid shell=new Grid();
   // The rail column has a fixed 196-pixel width, and the second column takes all remaining width.
   shell.ColumnDefinitions.Add(new ColumnDefinition{ Width=new GridLength(196) });
   shell.ColumnDefinitions.Add(new ColumnDefinition());
   // LastChildFill is off so the nav buttons keep their natural height, and the version caption
   // docked to the bottom stays at the rail's foot.
   DockPanel rail=new DockPanel{ Background=RailColor, LastChildFill=false };
   StackPanel brand=new StackPanel{ Margin=new Thickness(22,25,20,32) };
   brand.Children.Add(Mark(46));
   brand.Children.Add(Caption("Monado Next",22,TextColor,9,true));
   brand.Children.Add(Caption("Developed by Pelnolio",12,Muted,2,false));
   DockPanel.SetDock(brand,Dock.Top);
   rail.Children.Add(brand);
   string[] labels={ "Play","Graphics","Controls","Mods & cheats","Saves","Diagnostics" };
   for(int index=0;index<labels.Length;index++){
    // Copies the loop index so each lambda captures its own page number. Capturing index itself
    // would leave every button calling ShowPage(6) after the loop, which matches no page.
    int page=index;
    nav[index]=Action(labels[index],()=>ShowPage(page),false);
    nav[index].HorizontalContentAlignment=HorizontalAlignment.Left;
    nav[index].Margin=new Thickness(13,1,13,4);
    DockPanel.SetDock(nav[index],Dock.Top);
    rail.Children.Add(nav[index]);
   }
   TextBlock side=Caption("Windows x64  ·  "+Program.ReleaseVersion,12,Muted); side.Margin=new Thickness(22,0,14,20); DockPanel.SetDock(side,Dock.Bottom); rail.Children.Add(side);
   shell.Children.Add(new Border{ Background=RailColor, BorderBrush=Line, BorderThickness=new Thickness(0,0,1,0), Child=rail });

   DockPanel main=new DockPanel();
   // MaxHeight caps the footer at a few lines of report text. Report puts the full text in the
   // tooltip.
   footer=Caption("",13,Muted); footer.Margin=new Thickness(28,12,24,13); footer.MaxHeight=65;
   Border footerB=new Border{ BorderBrush=Line, BorderThickness=new Thickness(0,1,0,0), Child=footer };
   DockPanel.SetDock(footerB,Dock.Bottom); main.Children.Add(footerB);
   content.Margin=new Thickness(30,24,30,26);
   // The scroll bar is hidden but scrolling still works. ShowPage scrolls back to the top on each
   // page change.
   scroller=new ScrollViewer{ Content=content, VerticalScrollBarVisibility=ScrollBarVisibility.Hidden };
   main.Children.Add(scroller);
   Grid.SetColumn(main,1); shell.Children.Add(main); Content=shell;

   // Builds the Play page before the timer starts. Closing the window stops the timer, so ticks no
   // longer query the runtime for a closed window.
   ShowPage(0);
   DispatcherTimer timer=new DispatcherTimer{ Interval=TimeSpan.FromSeconds(2) };
   timer.Tick+=(sender,e)=>UpdateStatus(); timer.Start();
   Closed+=(sender,e)=>timer.Stop();
  }

  /// <summary>
  /// Draws the mark on a fixed 48 by 48 canvas. The Viewbox scales it to the requested size, 46 in
  /// the rail.
  /// </summary>
  private static FrameworkElement Mark(double size){
   Canvas art=new Canvas{ Width=48, Height=48 };
   art.Children.Add(new Polygon{ Points=new PointCollection{new Point(24,1),new Point(47,24),new Point(24,47),new Point(1,24)}, Fill=Active, Stroke=Accent, StrokeThickness=1 });
   art.Children.Add(new System.Windows.Shapes.Path{ Stroke=Blue, StrokeThickness=3, Data=Geometry.Parse("M12,28 L23,12 L26,21 L35,17 L25,36 L22,27 Z") });
   return new Viewbox{Width=size,Height=size,Child=art,HorizontalAlignment=HorizontalAlignment.Left};
  }
  private static TextBlock Caption(string text,double size,Brush brush,double top=0,bool strong=false){
   return new TextBlock{Text=text,FontSize=size,Foreground=brush,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,top,0,0),FontWeight=strong?FontWeights.SemiBold:FontWeights.Normal};
  }
  /// <summary>
  /// Wraps a synchronous handler as an already-completed task, so plain and async buttons share one
  /// template and the same busy and error handling.
  /// </summary>
  private Button Action(string label,Action click,bool primary=false){
   return AsyncAction(label,()=>{click();return Task.FromResult(0);},primary);
  }
  /// <summary>
  /// Builds a button with its own template. The border binds Background and BorderBrush to the
  /// button, so code that recolours a button, such as ShowPage's nav highlight and refreshPreset,
  /// only sets those properties. The presenter's margin comes from Padding.
  /// </summary>
  private Button AsyncAction(string label,Func<Task> click,bool primary=false){
   Button button=new Button{Content=label,Padding=new Thickness(15,9,15,9),Background=primary?Accent:ControlColor,Foreground=TextColor,BorderBrush=primary?Accent:Line,BorderThickness=new Thickness(1),Cursor=Cursors.Hand};
   FrameworkElementFactory rim=new FrameworkElementFactory(typeof(Border));
   rim.SetValue(Border.CornerRadiusProperty,new CornerRadius(6)); rim.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=RelativeSource.TemplatedParent});
   rim.SetBinding(Border.BorderBrushProperty,new Binding("BorderBrush"){RelativeSource=RelativeSource.TemplatedParent});
   rim.SetValue(Border.BorderThicknessProperty,new Thickness(1));
   FrameworkElementFactory text=new FrameworkElementFactory(typeof(ContentPresenter));
   text.SetBinding(FrameworkElement.MarginProperty,new Binding("Padding"){RelativeSource=RelativeSource.TemplatedParent});
   text.SetBinding(FrameworkElement.HorizontalAlignmentProperty,new Binding("HorizontalContentAlignment"){RelativeSource=RelativeSource.TemplatedParent});
   text.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
   rim.AppendChild(text);
   ControlTemplate template=new ControlTemplate(typeof(Button)){VisualTree=rim};
   // Hover dims the button to 0.82 opacity and a disabled state to 0.4. Keyboard focus sets a blue
   // border.
   Trigger hover=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true}; hover.Setters.Add(new Setter(UIElement.OpacityProperty,0.82)); template.Triggers.Add(hover);
   Trigger disabled=new Trigger{Property=UIElement.IsEnabledProperty,Value=false}; disabled.Setters.Add(new Setter(UIElement.OpacityProperty,0.4)); template.Triggers.Add(disabled);
   Trigger focus=new Trigger{Property=UIElement.IsKeyboardFocusedProperty,Value=true}; focus.Setters.Add(new Setter(Control.BorderBrushProperty,Blue)); template.Triggers.Add(focus);
   button.Template=template;
   // Ignores clicks while Run is working. Any exception from the handler, including a synchronous
   // throw such as EnsureStopped's, becomes the Report text, so handlers report user mistakes by
   // throwing InvalidOperationException.
   button.Click+=async(sender,e)=>{if(busy)return;try{await click();}catch(Exception error){Report(error.Message);}};
   return button;
  }
  private static WrapPanel Buttons(params UIElement[] items){
   // Each item is cast to FrameworkElement to set its margin, so only such elements can be passed.
   // The right and bottom gaps space the items as they wrap.
   WrapPanel panel=new WrapPanel{ Margin=new Thickness(0,12,0,0) }; foreach(UIElement item in items){ ((FrameworkElement)item).Margin=new Thickness(0,0,8,5); panel.Children.Add(item); } return panel;
  }
  /// <summary>
  /// Appends a bordered card to the content panel at once and returns its inner stack for the
  /// caller to fill. A null title or detail just leaves that caption out.
  /// </summary>
  private StackPanel Card(string title,string detail=null){
   StackPanel body=new StackPanel();
   if(title!=null)body.Children.Add(Caption(title,18,TextColor,0,true));
   if(detail!=null)body.Children.Add(Caption(detail,13,Muted,5,false));
   content.Children.Add(new Border{Background=Surface,BorderBrush=Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(9),Padding=new Thickness(20,15,20,17),Margin=new Thickness(0,13,0,0),Child=body});
   return body;
  }
  private void Header(string title,string detail=null){
   content.Children.Add(Caption(title,32,TextColor,0,true));
   if(detail!=null)content.Children.Add(Caption(detail,14,Muted,3,false));
  }
  /// <summary>
  /// Puts the label in a fixed 200-pixel column and the control in the rest. GraphicsRow indents
  /// its help text by the same 200 so it lines up with the control. The label also becomes the
  /// control's automation name.
  /// </summary>
  private static T Row<T>(StackPanel parent,string label,T control) where T:FrameworkElement{
   Grid grid=new Grid{Margin=new Thickness(0,11,0,0)};
   grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(200)});
   grid.ColumnDefinitions.Add(new ColumnDefinition());
   TextBlock name=Caption(label,14,TextColor); name.VerticalAlignment=VerticalAlignment.Center;
   grid.Children.Add(name);
   AutomationName(control,label);
   Grid.SetColumn(control,1); grid.Children.Add(control); parent.Children.Add(grid);
   return control;
  }
  private static void AutomationName(DependencyObject elem,string text){
   AutomationProperties.SetName(elem,text);
  }
  /// <summary>
  /// Tries to select current. If it is not among the values, the first entry is selected instead;
  /// Saves relies on this by passing an empty string, which selects the first snapshot.
  /// </summary>
  private static ComboBox Select(IEnumerable<string> values,string current){
   ComboBox box=new ComboBox{ MinHeight=30, Padding=new Thickness(8,4,8,4), ItemsSource=values, Foreground=TextColor, Style=PickerStyle };
   box.SelectedItem=current; if(box.SelectedIndex<0)box.SelectedIndex=0; return box;
  }
  private static TextBox Field(string value,bool readOnly=false){
   return new TextBox{Text=value,Foreground=TextColor,Background=BackgroundColor,BorderBrush=Line,IsReadOnly=readOnly,MinHeight=31,Padding=new Thickness(8,4,8,4)};
  }
  private static CheckBox Toggle(string label,bool selected){
   return new CheckBox{Content=label,IsChecked=selected,Foreground=TextColor,Margin=new Thickness(0,11,0,0)};
  }

  /// <summary>
  /// Does nothing while busy. Otherwise it empties the column, resets every page-bound field,
  /// highlights the chosen nav button and builds the page. It then calls UpdateStatus so the new
  /// page shows its status without waiting up to two seconds for the timer.
  /// </summary>
  internal void ShowPage(int page){
   if(busy)return;
   // The fields are reset because the old controls leave the tree. UpdateStatus and Report test
   // these fields for null to know what the current page contains. The progress summary, bar and
   // activity fields are not reset, but UpdateStatus only reaches them through setupProgressPanel.
   content.Children.Clear(); scroller.ScrollToTop(); refreshSharedSettings=null; live=null; play=null; playStatus=null; setupControls=null; setupFeedback=null; setupProgressPanel=null;
   for(int index=0;index<nav.Length;index++){nav[index].Background=index==page?Active:RailColor;nav[index].Foreground=index==page?TextColor:Muted;nav[index].BorderBrush=index==page?Accent:RailColor;}
   if(page==0)Home(); if(page==1)Graphics(); if(page==2)ControlsPage(); if(page==3)Mods(); if(page==4)Saves(); if(page==5)Diagnostics();
   UpdateStatus();
  }
  /// <summary>
  /// Splits the text into non-empty lines. The full text always goes to a tooltip.
  /// </summary>
  private void Report(string text){
   string[] lines=text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
   if(setupFeedback!=null){
    // Shows one line: the first line starting with "Preflight failed.", else the first line, else
    // nothing. For "Checking\r\n\r\nPreflight failed. Disk\nMore", the lines are [Checking,
    // Preflight failed. Disk, More], and the feedback shows "Preflight failed. Disk".
    setupFeedback.Text=lines.FirstOrDefault(line=>line.StartsWith("Preflight failed.",StringComparison.Ordinal))??lines.FirstOrDefault()??"";
    setupFeedback.ToolTip=text; footer.Text=""; footer.ToolTip=null;return;
   }
   // Passes the lines and a count of 3 to Sequence.TakeLastCompatible, and joins the result with
   // two spaces.
   footer.Text=string.Join("  ",Sequence.TakeLastCompatible(lines,3));
   footer.ToolTip=text;
  }
  /// <summary>
  /// Sets busy, shows the start message and calls UpdateStatus so buttons and setup controls turn
  /// off before the work starts. A thrown exception's message becomes the result text instead of
  /// propagating.
  /// </summary>
  private async Task Run(Func<Task<string>> work,string message,Action refresh=null){
   busy=true; Report(message); UpdateStatus();
   string result;
   try{ result=await work(); }
   catch(Exception error){ result=error.Message; }
   finally{ busy=false; }
   if(refresh!=null)refresh();
   // The result is reported after refresh, so it lands in the rebuilt page's feedback line or
   // footer rather than on controls that were just removed.
   Report(result); UpdateStatus();
  }
  private void UpdateStatus(){
   if(play!=null){
    // Play is enabled only when the install is ready, the game is not running and no Run is in
    // progress.
    bool running=runtime.Running; play.IsEnabled=runtime.Ready&&!running&&!busy;
    playStatus.Text=running?"Game running":runtime.Ready?"Switch 2 Edition 2.0.0 · Ready to play":"Game setup required";
   }
   // Metrics are read only when ready. An IOException shows a waiting message until the renderer
   // log becomes readable.
   if(live!=null&&runtime.Ready){try{live.Text=runtime.Metrics();}catch(IOException){live.Text="Waiting for renderer log.";}}
   if(setupControls!=null)setupControls.IsEnabled=!busy;
   if(setupProgressPanel!=null){
    // The panel shows only during a real build: busy must be set and Build must have created
    // setupProgress.
    bool show=busy&&setupProgress!=null;
    setupProgressPanel.Visibility=show?Visibility.Visible:Visibility.Collapsed;
    if(show){
     // Feeds the build status read since the build started into the progress tracker. The bar
     // stays indeterminate until the tracker reports that a status has arrived.
     setupProgress.Observe(runtime.ReadBuildStatus(setupProgress.StartedAt));
     setupProgressSummary.Text=setupProgress.Percent+"%  ·  "+setupProgress.TimeRemaining(DateTimeOffset.UtcNow);
     setupProgressBar.IsIndeterminate=!setupProgress.HasStatus;
     setupProgressBar.Value=setupProgress.Percent; setupActivity.Text=setupProgress.Activity;
    }
   }
  }
  private static string PickFolder(string title,string path){
   // Starts in path only if that folder exists. Returns null when the dialog is cancelled, and the
   // dialog is disposed either way.
   using(WinForms.FolderBrowserDialog dialog=new WinForms.FolderBrowserDialog{Description=title,SelectedPath=Directory.Exists(path)?path:""})
    return dialog.ShowDialog()==WinForms.DialogResult.OK?dialog.SelectedPath:null;
  }
  private string PickFile(string title,string filter){
   // Shown owned by this window. Only existing files can be chosen, and a cancel returns null.
   OpenFileDialog dialog=new OpenFileDialog{Title=title,Filter=filter,CheckFileExists=true};
   return dialog.ShowDialog(this)==true?dialog.FileName:null;
  }

  /// <summary>
  /// Without a ready install, the page is only the setup card in first-run form. With one, it shows
  /// the banner with play buttons and keeps setup inside a collapsed Installation expander.
  /// </summary>
  private void Home(){
   if(!runtime.Ready){
    Header("Set up Monado Next","Build Xenoblade Chronicles: Definitive Edition – Nintendo Switch 2 Edition on this PC.");
    Installation(Card("Game setup","Choose your own decrypted Switch 2 Edition 2.0.0 NUP and a folder on a drive with at least 42 GiB free. Setup validates the file, downloads the tools, and builds the game."),true);
    return;
   }
   Grid art=new Grid{Background=new LinearGradientBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#1D2027"),(System.Windows.Media.Color)ColorConverter.ConvertFromString("#342027"),12),ClipToBounds=true};
   // Hit testing is off so the decorative lines never take clicks meant for the buttons. The lines
   // run past the canvas edges and are trimmed by the grid's ClipToBounds.
   Canvas light=new Canvas{ Width=232, Height=170, HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Top, IsHitTestVisible=false };
   light.Children.Add(new System.Windows.Shapes.Line{X1=207,Y1=-8,X2=88,Y2=171,Stroke=Accent,StrokeThickness=51,Opacity=0.50});
   light.Children.Add(new System.Windows.Shapes.Line{X1=226,Y1=-8,X2=107,Y2=171,Stroke=Blue,StrokeThickness=2,Opacity=0.80});
   light.Children.Add(new System.Windows.Shapes.Line{X1=254,Y1=-8,X2=135,Y2=171,Stroke=Blue,StrokeThickness=1,Opacity=0.40});
   art.Children.Add(light);
   StackPanel copy=new StackPanel{Margin=new Thickness(24,23,24,22)};
   copy.Children.Add(Caption("Xenoblade Chronicles",33,TextColor,0,true));
   copy.Children.Add(Caption("Definitive Edition  /  Switch 2 Edition",14,Muted,3,false));
   playStatus=Caption("",13,Blue,13,true);
   copy.Children.Add(playStatus);
   // Only this button is kept in a field, so UpdateStatus enables it. "Play without mods" stays
   // clickable, and Launch checks readiness and running state itself.
   play=AsyncAction("Play game",()=>Launch(false),true); play.MinWidth=132;
   copy.Children.Add(Buttons(play,AsyncAction("Play without mods",()=>Launch(true))));
   art.Children.Add(copy);
   content.Children.Add(new Border{CornerRadius=new CornerRadius(9),BorderBrush=Line,BorderThickness=new Thickness(1),Child=art});
   StackPanel setup=new StackPanel{Margin=new Thickness(16,2,16,14)};
   content.Children.Add(new Expander{Header="Installation",Foreground=TextColor,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,18,0,0),Content=setup});
   Installation(setup,false);
  }
  /// <summary>
  /// Uses the saved install option unless it is blank or whitespace. In that case it falls back to
  /// a "Game files" folder under runtime.Root.
  /// </summary>
  private string InstallationFolder{get{return string.IsNullOrWhiteSpace(runtime.Options.Install)?Path.Combine(runtime.Root,"Game files"):runtime.Options.Install;}}
  private void Installation(StackPanel setup,bool firstRun){
   // The inputs go into their own stack, and UpdateStatus disables that stack while busy. The
   // progress panel and feedback line are added outside it so they stay live during a build.
   StackPanel controls=new StackPanel(); setupControls=controls; setup.Children.Add(controls);
   string dump=runtime.Options.Dump;
   // Shows the saved path only when that file exists, else a prompt. The tooltip always holds the
   // raw option.
   TextBox input=Row(controls,"Game data (.nup)",Field(File.Exists(dump)?dump:"Choose your NUP file",true));
   input.ToolTip=dump;
   TextBox location=Row(controls,"Installation folder",Field(InstallationFolder,true));
   location.ToolTip=InstallationFolder;
   Button build=AsyncAction(firstRun?"Validate and build":"Build game",()=>Build(false),firstRun);
   // Building needs an existing NUP. Choosing one below enables the button without rebuilding the
   // page.
   build.IsEnabled=File.Exists(dump);
   controls.Children.Add(Buttons(Action("Choose NUP",()=>{
    string selected=PickFile("Select Xenoblade Chronicles DE Switch 2 Edition 2.0.0","NUP container|*.nup");
    if(selected==null)return;
    // The choice is saved at once, and the fields update in place.
    runtime.Options.Dump=selected;runtime.Save();input.Text=selected;input.ToolTip=selected;build.IsEnabled=true;
   }),Action("Choose install folder",()=>{
    string selected=PickFolder("Choose a Monado Next installation folder",InstallationFolder);
    if(selected==null)return;
    // A new folder is saved and the page is rebuilt, so the folder field, its tooltip and
    // InstallationFolder all reflect it.
    runtime.Options.Install=selected;runtime.Save();ShowPage(0);
   })));
   CheckBox dlss=Toggle("Install NVIDIA DLSS Super Resolution (optional, RTX only)",runtime.Options.DownloadDlss);
   // The checkbox writes through at once. Build reads this option when it forms its arguments.
   dlss.Click+=(sender,e)=>{runtime.Options.DownloadDlss=dlss.IsChecked==true;runtime.Save();};
   controls.Children.Add(dlss);
   // First run offers only the build button. Later, Validate runs Build in check-only mode beside
   // a normal build.
   controls.Children.Add(firstRun?Buttons(build):Buttons(AsyncAction("Validate",()=>Build(true)),build));
   setupProgressPanel=new StackPanel{Margin=new Thickness(0,10,0,0),Visibility=Visibility.Collapsed};
   setupProgressSummary=Caption("",13,TextColor,0,true);
   setupProgressBar=new ProgressBar{Minimum=0,Maximum=100,Height=9,Margin=new Thickness(0,7,0,0),Foreground=Blue,Background=ControlColor,BorderBrush=Line};
   AutomationName(setupProgressBar,"Installation progress");
   setupActivity=Caption("",13,Muted,7,false);
   setupProgressPanel.Children.Add(setupProgressSummary);setupProgressPanel.Children.Add(setupProgressBar);setupProgressPanel.Children.Add(setupActivity);
   setup.Children.Add(setupProgressPanel);
   // Creating this line is what routes Report output into the setup card instead of the footer.
   if(firstRun){setupFeedback=Caption("",13,TextColor,7,false);setup.Children.Add(setupFeedback);}
  }
  /// <summary>
  /// With verify set, the script only checks the NUP. Otherwise the resolved folder is saved first,
  /// so a blank option becomes the default "Game files" path before building.
  /// </summary>
  private async Task Build(bool verify){
   if(!File.Exists(runtime.Options.Dump)){Report("Choose a NUP file that Windows can access.");return;}
   string root=InstallationFolder; if(!verify){runtime.Options.Install=root;runtime.Save();}
   List<string> args=new List<string>{"-InstallDirectory",root,"-Nup",runtime.Options.Dump};
   if(verify)args.Add("-CheckOnly");
   // Example: a real build without the optional download gets [-InstallDirectory, root, -Nup,
   // dump, -NoStreamline]. A validation adds -CheckOnly after the NUP path.
   if(!runtime.Options.DownloadDlss)args.Add("-NoStreamline");
   bool built=false;
   // Only real builds track progress. Validation leaves setupProgress null, so the progress panel
   // stays hidden.
   if(!verify)setupProgress=new SetupProgress(runtime.Options.DownloadDlss);
   try{
    // A build succeeds only if the runtime reports ready after the script. Otherwise the throw
    // becomes the reported result through Run. The refresh rebuilds page 0 only after success,
    // which switches from the setup layout to the play layout. A build's start message is empty,
    // which clears the old text.
    await Run(async()=>{string text=await runtime.PowerShell("Build-Game.ps1",args.ToArray());if(verify)return text;if(!runtime.Ready)throw new InvalidOperationException("Setup finished without the files needed to play. Check setup/setup.log in the installation folder.");built=true;return"Setup complete. Select Play game.";},verify?"Validating the NUP…":"",()=>{if(built)ShowPage(0);});
   }finally{
    // Clears the tracker even if Run itself throws, so later ticks hide the progress panel.
    setupProgress=null;
   }
   // The completion dialog is shown only if the window is still loaded after the await.
   if(built&&IsLoaded)MessageBox.Show(this,"Installation is complete. Select Play game to start.","Ready to play",MessageBoxButton.OK,MessageBoxImage.Information);
  }
  /// <summary>
  /// Refuses to start without a ready install or while the game runs. The auto-backup runs inside
  /// the same Run, so a failing backup stops the launch and its message is reported.
  /// </summary>
  private async Task Launch(bool vanilla){
   if(!runtime.Ready||runtime.Running){Report("A ready installation and a closed game are required.");return;}
   await Run(async()=>{
    if(runtime.Options.AutoBackup)await runtime.LocalData("backup","--label","before-play");
    // Falls back to vanilla content when asked, when the profile is Vanilla or an invalid name, or
    // when the profile's mods folder is missing.
    bool vanillaLaunch=vanilla||runtime.Options.Profile=="Vanilla"||!LocalFiles.ValidName(runtime.Options.Profile)||!Directory.Exists(runtime.ProfileMods);
    List<string> startArguments=new List<string>{"-InstallDirectory",runtime.Options.Install};
    if(vanillaLaunch)startArguments.Add("-Vanilla");
    else{startArguments.Add("-ModDirectory");startArguments.Add(runtime.ProfileMods);string disabledFile=Path.Combine(runtime.ProfileMods,".disabled.txt");if(File.Exists(disabledFile)){startArguments.Add("-DisabledMods");startArguments.Add(string.Join(",",File.ReadAllLines(disabledFile)));}}
    await runtime.PowerShell("Start-Baseline.ps1",startArguments.ToArray());
    return vanillaLaunch?"Started with vanilla game content.":"Started with profile "+runtime.Options.Profile+".";
   },"Starting the game…");
  }
  /// <summary>
  /// Adds a setup-required card and returns false, so the caller stops right after its header.
  /// </summary>
  private bool RequireInstall(){if(runtime.Ready)return true;Card("Game setup required","Open Play and choose an installation.");return false;}
  /// <summary>
  /// The throw reaches the button's catch and is shown by Report, so nothing is written while the
  /// game runs.
  /// </summary>
  private void EnsureStopped(){if(runtime.Running)throw new InvalidOperationException("Close this game session before changing these files.");}
  /// <summary>
  /// A key name starts with a letter or digit, followed by up to 30 letters, digits, spaces,
  /// underscores or hyphens, for at most 31 characters. "Left Ctrl" and "Mouse1" pass, while "-E"
  /// and an empty name fail.
  /// </summary>
  private static readonly Regex KeyPattern=new Regex("^[A-Za-z0-9][A-Za-z0-9 _-]{0,30}$",RegexOptions.Compiled);
  /// <summary>
  /// Reads nxrt.ini and controls.ini once to fill the page. Save writes both files, and a pair of
  /// write times detects changes made outside this page.
  /// </summary>
  private void Graphics(){
   Header("Graphics","Settings apply the next time the game starts.");if(!RequireInstall())return;
   Ini render=new Ini(runtime.RunPath("nxrt.ini")),controls=new Ini(runtime.RunPath("controls.ini"));
   StackPanel presets=Card("Graphics preset","Sets the output target and window scaling. The game can adjust its internal resolution.");
   UniformGrid tiles=new UniformGrid{Columns=Presets.Length,Margin=new Thickness(0,12,-7,0)};
   presets.Children.Add(tiles);
   TextBlock presetDetail=Caption("",13,Muted,7,false);
   presets.Children.Add(presetDetail);
   StackPanel image=Card("Display & image");
   // The page checks for this file to decide whether the dlss option is usable. It affects help
   // texts, whether the model picker is enabled and whether Save accepts "dlss".
   bool hasDlss=File.Exists(runtime.RunPath("user","streamline","sl.interposer.dll"));
   // Detects settings saved by the running game without restarting it.
   Func<Tuple<DateTime,DateTime>> readVersion=()=>Tuple.Create(File.GetLastWriteTimeUtc(runtime.RunPath("nxrt.ini")),File.GetLastWriteTimeUtc(runtime.RunPath("controls.ini")));
   // The snapshot taken when the page is built. Save and the activation hook compare it with the
   // files' current write times.
   Tuple<DateTime,DateTime> version=readVersion();
   // The empty value is the game-default entry. It is always first, so Save can recognise it by
   // index 0.
   ComboBox resolution=GraphicsRow(image,"Target resolution",render.Get("am","resolution",""),
    Choice("","Game default","Use the game's default resolution. Individual scenes can choose a lower size."),
    Choice("1280x720","720p  ·  1280 × 720","Requests the smallest output size for lighter rendering."),
    Choice("1920x1080","1080p  ·  1920 × 1080","Requests a lighter output size. A good starting point if busy scenes stutter."),
    Choice("2560x1440","1440p  ·  2560 × 1440","Requests a sharper picture on a 1440p display. The game can still render some scenes at a lower size."),
    Choice("3840x2160","4K  ·  3840 × 2160","Requests the highest output size here. The game can use lower resolutions and resize the picture."));
   // Window mode is shown on this page but stored in controls.ini, so Save writes that file
   // separately.
   ComboBox window=GraphicsRow(image,"Screen mode",controls.Get("display","window_mode","windowed"),
    Choice("windowed","Windowed","Play in a resizable window on your desktop."),
    Choice("borderless","Borderless fullscreen","Fill the screen and switch to other apps quickly."),
    Choice("exclusive","Exclusive fullscreen","Give the game its own fullscreen display mode."));
   ComboBox upscaler=GraphicsRow(image,"Image upscaling",render.Get("nvnhle","upscaler","console"),
    Choice("console","Automatic (recommended)",hasDlss?"Let the game choose when to upscale. It can use NVIDIA DLSS on this installation.":"Let the game choose when to upscale. It uses FSR 1 when NVIDIA DLSS is unavailable."),
    Choice("dlss","NVIDIA DLSS Super Resolution",hasDlss?"Uses information from past frames to keep fine details clearer in motion. Requires a GeForce RTX GPU.":"Requires a GeForce RTX GPU and the optional NVIDIA DLSS download under Installation."),
    Choice("fsr1","AMD FSR 1","Upscales each frame on its own and works across GPU brands. Fine details can shimmer in motion."),
    Choice("off","Basic scaling","Resizes the image without DLSS or FSR sharpening. It can look softer at low internal resolutions."));
   StackPanel advanced=new StackPanel{Margin=new Thickness(0,6,0,1)};
   image.Children.Add(new Expander{Header="Advanced graphics",Foreground=TextColor,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,14,0,3),Content=advanced});
   ComboBox sceneResolution=GraphicsRow(advanced,"Internal resolution",render.Get("nvnhle","scene_resolution","dynamic"),
    Choice("dynamic","Game default","Allow the game to lower its 3D resolution under load."),
    Choice("high","Higher dynamic resolution","Raise the game's requested dynamic resolution minimum. Individual render passes can still use other sizes."),
    Choice("full","Full resolution request","Turn off dynamic resolution in the game's graphics configuration. Individual render passes can still use other sizes."));
   ComboBox motionBlur=GraphicsRow(advanced,"Motion blur",render.Get("nvnhle","motion_blur","game"),
    Choice("game","Game default","Keep the game's usual motion blur."),Choice("off","Off","Disable the game's camera and object motion blur."));
   ComboBox anisotropy=GraphicsRow(advanced,"Anisotropic filtering",render.Get("nvnhle","anisotropy","X16"),
    Choice("Default","Game default","Keep the game's own texture filtering."),
    Choice("Automatic","Automatic","Let the renderer choose the texture filtering boost."),
    Choice("X2","2×","Gentle filtering boost for textures seen at an angle."),
    Choice("X4","4×","A moderate boost for angled textures."),
    Choice("X8","8×","A stronger boost for angled textures."),
    Choice("X16","16×","The highest boost, capped by the graphics card. This is the port's default."));
   ComboBox sync=GraphicsRow(advanced,"Screen refresh",render.Get("nvnhle","vsync","mailbox"),
    Choice("mailbox","Display the newest frame (default)","Waits for the display to refresh and uses the newest completed frame. Vulkan calls this Mailbox."),
    Choice("fifo","Standard VSync","Waits for the display to refresh and shows frames in order to avoid tearing. Vulkan calls this FIFO."),
    Choice("immediate","Show frames immediately","Sends each completed frame without waiting for the display. This can reduce delay but may tear."));
   ComboBox scale=GraphicsRow(advanced,"Window resizing",render.Get("nvnhle","window_filter","bilinear"),
    Choice("bilinear","Smooth and fast (Bilinear)","A simple, fast filter that can soften edges when the game image is resized."),
    Choice("bicubic","More detail (Bicubic)","Uses more neighbouring pixels to keep detail when resizing the completed image."),
    Choice("lanczos","Sharp resizing (Lanczos)","Keeps fine edges sharp. High-contrast edges can show a faint halo."),
    Choice("fsr","Sharpen a larger window (FSR)","Enlarges and sharpens the completed picture when the window is bigger than the game output."),
    Choice("sgsr","Lightweight sharpening (SGSR)","A spatial filter designed to keep edges clearer with a small graphics cost."),
    Choice("area","Shrink to a smaller window (Area)","Averages pixels when shrinking the picture to help reduce aliasing."));
   ComboBox model=GraphicsRow(advanced,"DLSS model",render.Get("nvnhle","dlss_model","K"),
    Choice("K","Recommended (Preset K)","Use the model selected by this port. Leave this here unless you are comparing DLSS results."),
    Choice("default","Let NVIDIA choose","Use the default model selected by the installed NVIDIA DLSS library."),
    Choice("J","Alternative model (Preset J)","An optional NVIDIA model to compare for image clarity and stability."),
    Choice("L","Alternative model (Preset L)","An optional NVIDIA model to compare for image clarity and stability."),
    Choice("M","Alternative model (Preset M)","An optional NVIDIA model to compare for image clarity and stability."));
   // Each tile sets only the resolution and window-filter pickers. The array follows Presets
   // order, which refreshPreset relies on when it pairs buttons with presets by index.
   Button[] presetButtons=Presets.Select(preset=>{
    Button button=Action(preset.Name,()=>{resolution.SelectedValue=preset.Resolution;scale.SelectedValue=preset.Filter;});
    StackPanel buttonBody=new StackPanel();
    buttonBody.Children.Add(Caption(preset.Name,15,TextColor,0,true));
    // A preset height of "2160" is labelled "4K"; any other height gets a p suffix, so "1080"
    // shows "1080p target".
    buttonBody.Children.Add(Caption((preset.Height=="2160"?"4K":preset.Height+"p")+" target",12,Muted,4,false));
    button.Content=buttonBody;
    button.Margin=new Thickness(0,0,7,0);button.HorizontalContentAlignment=HorizontalAlignment.Left;
    AutomationName(button,preset.Name+" graphics preset");
    tiles.Children.Add(button);
    return button;
   }).ToArray();
   Action refreshPreset=()=>{
    // Looks for a preset whose resolution and filter both equal the current picks, ignoring case.
    // If only one of the two matches, no tile lights up and the detail reads "Custom output and
    // scaling.".
    GraphicsPreset current=Presets.FirstOrDefault(preset=>string.Equals(preset.Resolution,(string)resolution.SelectedValue,StringComparison.OrdinalIgnoreCase)&&string.Equals(preset.Filter,(string)scale.SelectedValue,StringComparison.OrdinalIgnoreCase));
    presetDetail.Text=current==null?"Custom output and scaling.":current.Detail;
    for(int index=0;index<Presets.Length;index++){bool match=Presets[index]==current;presetButtons[index].Background=match?Active:ControlColor;presetButtons[index].BorderBrush=match?Accent:Line;}
   };
   resolution.SelectionChanged+=(sender,e)=>refreshPreset();
   scale.SelectionChanged+=(sender,e)=>refreshPreset();
   refreshPreset();
   // The model picker is enabled only when the optional files exist and the upscaler is "console"
   // or "dlss". Its value is still saved while it is disabled.
   Action refreshModel=()=>model.IsEnabled=hasDlss&&((string)upscaler.SelectedValue=="console"||(string)upscaler.SelectedValue=="dlss");
   upscaler.SelectionChanged+=(sender,e)=>refreshModel();refreshModel();
   // These handlers are attached after GraphicsRow set the initial selections, so loading the page
   // does not count as an edit. Preset clicks change the pickers and therefore do count.
   bool edited=false;SelectionChangedEventHandler markEdit=(sender,e)=>edited=true;
   foreach(ComboBox combo in new[]{resolution,window,upscaler,sceneResolution,motionBlur,anisotropy,sync,scale,model})combo.SelectionChanged+=markEdit;
   // Reloads only when nothing was edited and a write time differs, so unsaved choices are never
   // replaced behind the user's back.
   refreshSharedSettings=()=>{if(!edited&&!version.Equals(readVersion()))ShowPage(1);};
   image.Children.Add(Buttons(Action("Save graphics settings",()=>{
    // If either file changed since the page was built, the page reloads with the file's values and
    // nothing is written. The user's unsaved choices are replaced in that case.
    EnsureStopped();if(!version.Equals(readVersion())){ShowPage(1);Report("The game saved newer settings. The latest values are now shown.");return;}
    if((string)upscaler.SelectedValue=="dlss"&&!hasDlss)throw new InvalidOperationException("Install the optional NVIDIA DLSS component under Installation first.");
    Ini save=new Ini(runtime.RunPath("nxrt.ini"));
    // Index 0 is the game-default entry, so null is passed for it instead of its empty value.
    save.Set("am","resolution",resolution.SelectedIndex==0?null:(string)resolution.SelectedValue);
    save.Set("nvnhle","scene_resolution",(string)sceneResolution.SelectedValue);
    save.Set("nvnhle","motion_blur",(string)motionBlur.SelectedValue);
    save.Set("nvnhle","anisotropy",(string)anisotropy.SelectedValue);
    save.Set("nvnhle","vsync",(string)sync.SelectedValue);
    save.Set("nvnhle","window_filter",(string)scale.SelectedValue);
    save.Set("nvnhle","upscaler",(string)upscaler.SelectedValue);
    save.Set("nvnhle","dlss_model",(string)model.SelectedValue);
    save.Save();
    Ini displaySettings=new Ini(runtime.RunPath("controls.ini"));displaySettings.Set("display","window_mode",(string)window.SelectedValue);displaySettings.Save();
    // Takes the new write times after writing, so this page's own save is not later treated as an
    // outside change.
    version=readVersion();edited=false;Report("Graphics settings saved for the next launch.");
   },true)));
  }
  private static GraphicsChoice Choice(string value,string label,string help){return new GraphicsChoice{Value=value,Label=label,Help=help};}
  /// <summary>
  /// Matches the saved value ignoring case. A non-empty value missing from the list is appended as
  /// a "(current)" entry, so saving keeps it. For example, a saved anisotropy of "X32" adds "X32
  /// (current)". An empty value with no matching entry selects the first choice.
  /// </summary>
  private static ComboBox GraphicsRow(Panel parent,string label,string current,params GraphicsChoice[] choices){
   GraphicsChoice selected=choices.FirstOrDefault(option=>string.Equals(option.Value,current,StringComparison.OrdinalIgnoreCase));
   if(selected==null&&current.Length>0){selected=Choice(current,current+" (current)","This value was already saved in the game configuration.");choices=choices.Concat(new[]{selected}).ToArray();}
   StackPanel row=new StackPanel{Margin=new Thickness(0,5,0,0)};parent.Children.Add(row);
   ComboBox options=new ComboBox{MinHeight=31,Padding=new Thickness(8,4,8,4),ItemsSource=choices,Foreground=TextColor,Style=PickerStyle,
    DisplayMemberPath="Label",SelectedValuePath="Value"};
   Row(row,label,options);
   TextBlock help=Caption("",13,Muted,5,false);help.Margin=new Thickness(200,5,0,0);row.Children.Add(help);
   // Attached before the selection is set, so the help text, tooltip and automation help are
   // filled at once.
   options.SelectionChanged+=(sender,e)=>{GraphicsChoice choice=options.SelectedItem as GraphicsChoice;help.Text=choice==null?"":choice.Help;options.ToolTip=help.Text;AutomationProperties.SetHelpText(options,help.Text);};
   // Falls back to the first item if setting SelectedValue selected nothing.
   options.SelectedValue=selected==null?choices[0].Value:selected.Value;if(options.SelectedIndex<0)options.SelectedIndex=0;return options;
  }
  /// <summary>
  /// Only exact "1" or "true" count as on, so "True" or "yes" reads as off.
  /// </summary>
  private static bool On(string value){return value=="1"||value=="true";}
  private static string Number(TextBox box,double low,double high,string name){
   // Parses with the invariant culture and float styles, and accepts the range inclusively. NaN is
   // tested on its own because it fails both comparisons, and infinity fails the range test. For
   // example, " 0.25 " returns "0.25", while "0,2" is rejected because thousands separators are
   // not allowed.
   double value;if(!double.TryParse(box.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)||double.IsNaN(value)||value<low||value>high)throw new InvalidOperationException(name+" must be between "+low.ToString(CultureInfo.InvariantCulture)+" and "+high.ToString(CultureInfo.InvariantCulture)+".");return value.ToString(CultureInfo.InvariantCulture);
  }
  /// <summary>
  /// Edits one file, controls.ini, and guards it with a single write time. The bind buttons below
  /// write the same file.
  /// </summary>
  private void ControlsPage(){
   Header("Controls","Tune device prompts and the game’s input mappings.");if(!RequireInstall())return;
   Ini controls=new Ini(runtime.RunPath("controls.ini"));
   StackPanel basic=Card("Controller & mouse");
   ComboBox style=GraphicsRow(basic,"Button prompts",controls.Get("prompts","style","auto"),
    Choice("auto","Automatic (recommended)","The F1 guide follows your active device. In-game icons use the last device you played with when the game starts."),
    Choice("switch","Nintendo Switch","Use the original Nintendo Switch button icons."),
    Choice("xbox","Xbox","Show Xbox icons in supported menus and HUD prompts when the game starts."),
    Choice("playstation","PlayStation","Show PlayStation icons in supported menus and HUD prompts when the game starts."),
    Choice("keyboard","Keyboard and mouse","Show mapped keyboard and mouse inputs in supported menus and HUD prompts when the game starts."));
   TextBox left=Row(basic,"Left stick dead zone",Field(controls.Get("pad","deadzone","0.1")));
   TextBox right=Row(basic,"Right stick dead zone",Field(controls.Get("pad","right_deadzone","0.1")));
   TextBox sens=Row(basic,"Controller aim sensitivity",Field(controls.Get("pad","look_sens","1")));
   TextBox mouse=Row(basic,"Mouse camera sensitivity",Field(controls.Get("mouse","alt_sensitivity","2")));
   CheckBox rumble=Toggle("Controller vibration",On(controls.Get("pad","rumble","1")));
   basic.Children.Add(rumble);
   TextBlock padLine=Caption("",13,Muted,10,false);
   basic.Children.Add(padLine);
   Func<DateTime> readVersion=()=>File.GetLastWriteTimeUtc(runtime.RunPath("controls.ini"));
   DateTime version=readVersion();bool edited=false;
   style.SelectionChanged+=(sender,e)=>edited=true;
   foreach(TextBox box in new[]{left,right,sens,mouse})box.TextChanged+=(sender,e)=>edited=true;
   rumble.Click+=(sender,e)=>edited=true;
   // Reloads after an outside change only when nothing was edited on this page.
   refreshSharedSettings=()=>{if(!edited&&version!=readVersion())ShowPage(2);};
   basic.Children.Add(Buttons(Action("Save input settings",()=>{
    EnsureStopped();
    // A newer file on disk wins. The page reloads and this save is dropped.
    if(version!=readVersion()){ShowPage(2);Report("The game saved newer controls. The latest values are now shown.");return;}
    Ini save=new Ini(runtime.RunPath("controls.ini"));
    // All four numbers are validated before Save. A value out of range throws before anything is
    // written, so the file is never half updated.
    save.Set("pad","deadzone",Number(left,0,0.95,"Left stick dead zone"));
    save.Set("pad","right_deadzone",Number(right,0,0.95,"Right stick dead zone"));
    save.Set("pad","look_sens",Number(sens,0.05,10,"Controller aim sensitivity"));
    save.Set("mouse","alt_sensitivity",Number(mouse,0.05,10,"Mouse camera sensitivity"));
    save.Set("pad","rumble",rumble.IsChecked==true?"1":"0");
    save.Set("prompts","style",(string)style.SelectedValue);
    save.Save();version=readVersion();edited=false;Report("Input settings saved.");
   },true),Action("Detect XInput controllers",()=>padLine.Text=Pads.Status())));

   // Each bind writes one key straight to controls.ini, outside the version check of the settings
   // card above. If the card was current, it takes the new timestamp so the bind is not mistaken
   // for an outside change.
   StackPanel bindings=Card("Button mappings","Change one keyboard, mouse or controller binding at a time.");
   TextBox key=Row(bindings,"Key or mouse button",Field("E"));
   ComboBox action=Row(bindings,"Keyboard action",Select(new[]{"btn_a","btn_b","btn_x","btn_y","btn_l","btn_r","btn_zl","btn_zr","btn_plus","btn_minus","move_forward","move_back","move_left","move_right","dpad_up","dpad_down","dpad_left","dpad_right","look_up","look_down","look_left","look_right"},"btn_a"));
   ComboBox button=Row(bindings,"Controller button",Select(new[]{"south","east","west","north","left_shoulder","right_shoulder","left_trigger","right_trigger","start","back","left_stick","right_stick","dpad_up","dpad_down","dpad_left","dpad_right"},"south"));
   ComboBox output=Row(bindings,"Controller output",Select(new[]{"default","A","B","X","Y","L","R","ZL","ZR","PLUS","MINUS","LSTICK","RSTICK","UP","DOWN","LEFT","RIGHT"},"default"));
   // Checks the key name, then records whether the page was current before writing. The new write
   // time is adopted only in that case. If the file was already stale, the version stays old, so a
   // later settings save still reloads first.
   bindings.Children.Add(Buttons(Action("Bind key",()=>{EnsureStopped();string bind=key.Text.Trim();if(!KeyPattern.IsMatch(bind))throw new InvalidOperationException("Enter an SDL key name, such as E, Space, Left Ctrl or Mouse1.");bool current=version==readVersion();Ini save=new Ini(runtime.RunPath("controls.ini"));save.Set("bindings.all",bind,(string)action.SelectedItem);save.Save();if(current)version=readVersion();Report(bind+" is bound to "+action.SelectedItem+".");}),
    Action("Bind controller button",()=>{EnsureStopped();bool current=version==readVersion();Ini save=new Ini(runtime.RunPath("controls.ini"));save.Set("padmap",(string)button.SelectedItem,(string)output.SelectedItem);save.Save();if(current)version=readVersion();Report("Controller binding saved.");}),
    Action("Open controls file",()=>Open(runtime.RunPath("controls.ini")))));
  }
  /// <summary>
  /// Lists Vanilla plus every validly named profile folder. If the saved profile is gone, the
  /// option is reset to Vanilla in memory.
  /// </summary>
  private void Mods(){
   Header("Mods & cheats","Profiles apply at startup. Vanilla starts with original game content.");if(!RequireInstall())return;
   StackPanel profile=Card("Mod profile");
   string[] profiles=new[]{"Vanilla"}.Concat(LocalFiles.Folders(runtime.DataPath("profiles")).Where(LocalFiles.ValidName)).ToArray();
   if(!profiles.Contains(runtime.Options.Profile))runtime.Options.Profile="Vanilla";
   ComboBox select=Row(profile,"Active profile",Select(profiles,runtime.Options.Profile));
   // Saves the choice and rebuilds the page, because the import and package cards depend on the
   // active profile. It returns when no item is selected.
   select.SelectionChanged+=(sender,e)=>{if(select.SelectedItem==null)return;runtime.Options.Profile=(string)select.SelectedItem;runtime.Save();ShowPage(3);};
   TextBox name=Row(profile,"New profile name",Field(""));
   profile.Children.Add(Buttons(Action("Create profile",()=>{
    string value=name.Text.Trim();
    // Vanilla is reserved, matched ignoring case, so it cannot be created as a folder profile.
    if(!LocalFiles.ValidName(value)||value.Equals("Vanilla",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Use a distinct name with letters, numbers, spaces, dots, hyphens or underscores.");
    string path=runtime.DataPath("profiles",value);if(Directory.Exists(path))throw new InvalidOperationException("A profile with that name already exists.");
    // Creating the mods subfolder also creates the profile folder, and the new profile becomes
    // active right away.
    Directory.CreateDirectory(Path.Combine(path,"mods"));runtime.Options.Profile=value;runtime.Save();ShowPage(3);
   })));
   // Vanilla has no packages, so the page stops after the profile card.
   if(runtime.Options.Profile=="Vanilla")return;
   StackPanel importer=Card("Import","Import loose base-game RomFS replacements or build-matched cheats. Enable compatible cheats in F1 after starting with this profile.");
   TextBox packageName=Row(importer,"Package name",Field(""));
   importer.Children.Add(Buttons(AsyncAction("Import RomFS folder",async()=>{
    EnsureStopped();string folder=PickFolder("Select the folder containing romfs",runtime.Options.Install);if(folder==null)return;
    // The trimmed package name, profile and chosen folder go to runtime.LocalData. The page is
    // rebuilt afterwards so new packages show up.
    await Run(()=>runtime.LocalData("import-romfs",runtime.Options.Profile,packageName.Text.Trim(),folder),"Checking RomFS paths…",()=>ShowPage(3));
   }),AsyncAction("Import cheat file",async()=>{
    EnsureStopped();string file=PickFile("Select the build-matched Atmosphère cheat file","Cheat text|*.txt");if(file==null)return;
    await Run(()=>runtime.LocalData("import-cheats",runtime.Options.Profile,packageName.Text.Trim(),file),"Checking cheat build…",()=>ShowPage(3));
   })));
   StackPanel packages=Card("Installed packages");
   string mods=runtime.ProfileMods;
   string disabledFile=Path.Combine(mods,".disabled.txt");
   string enabledCheats=Path.Combine(mods,".cheats_enabled.tsv");
   // Both lists are read line by line. The cheats file holds identities of the form folder, a tab,
   // then the cheat name.
   HashSet<string> disabled=new HashSet<string>(File.Exists(disabledFile)?File.ReadAllLines(disabledFile):new string[0]);
   HashSet<string> selectedCheats=new HashSet<string>(File.Exists(enabledCheats)?File.ReadAllLines(enabledCheats):new string[0]);
   Dictionary<string,CheckBox> toggles=new Dictionary<string,CheckBox>();
   Dictionary<string,CheckBox> cheatToggles=new Dictionary<string,CheckBox>();
   foreach(string folder in LocalFiles.Folders(mods).Where(LocalFiles.ValidName)){
    // A package starts checked unless its folder name is listed in .disabled.txt.
    CheckBox enabled=Toggle(folder,!disabled.Contains(folder));
    toggles.Add(folder,enabled);packages.Children.Add(enabled);
    string cheatsPath=Path.Combine(mods,folder,"cheats");
    if(Directory.Exists(cheatsPath)){
     foreach(string file in Directory.GetFiles(cheatsPath,"*.txt"))
      foreach(Match match in Regex.Matches(File.ReadAllText(file),@"^\[([^\]\r\n\t]+)\]\s*$",RegexOptions.Multiline)){
       // Joins folder and name with a tab to match the cheats file. The same name seen again in
       // another file of that package is skipped.
       string identity=folder+"\t"+match.Groups[1].Value;if(cheatToggles.ContainsKey(identity))continue;
       CheckBox cheat=Toggle(match.Groups[1].Value,selectedCheats.Contains(identity));
       // Cheat boxes only show which cheats are selected and cannot be changed here.
       cheat.IsEnabled=false;cheat.Margin=new Thickness(20,6,0,0);
       cheatToggles.Add(identity,cheat);packages.Children.Add(cheat);
      }
    }
   }
   // With no packages there is nothing to remove or save, so the page ends. This also keeps First
   // from running on an empty key list.
   if(toggles.Count==0){packages.Children.Add(Caption("No packages in this profile.",13,Muted,5,false));return;}
   ComboBox remove=Row(packages,"Package to remove",Select(toggles.Keys,toggles.Keys.First()));
   Func<Task<string>> removeMod=()=>runtime.LocalData("remove-mod",runtime.Options.Profile,(string)remove.SelectedItem);
   packages.Children.Add(Buttons(Action("Save enabled packages",()=>{
    // Rewrites .disabled.txt with the names of the unchecked packages, one per line. Cheat
    // selections are left untouched.
    EnsureStopped();LocalFiles.Write(disabledFile,string.Join("\n",toggles.Where(p=>p.Value.IsChecked!=true).Select(p=>p.Key)));
    Report("Profile saved for the next launch.");
   },true),AsyncAction("Remove package",async()=>{EnsureStopped();await Run(removeMod,"Moving the package to the removed mods folder…",()=>ShowPage(3));})));
  }
  private void Saves(){
   Header("Saves","Keep recoverable snapshots of this installation’s saves.");if(!RequireInstall())return;
   StackPanel body=Card("Save backups");
   // The option writes through at once. Launch reads it to decide whether to back up before
   // starting.
   CheckBox auto=Toggle("Back up saves before each launch",runtime.Options.AutoBackup);
   auto.Click+=(sender,e)=>{runtime.Options.AutoBackup=auto.IsChecked==true;runtime.Save();};
   body.Children.Add(auto);
   // Snapshots are listed in reverse of the order LocalFiles.Folders returns. The empty current
   // value makes Select pick the first entry.
   ComboBox current=Row(body,"Snapshot",Select(LocalFiles.Folders(runtime.DataPath("save-backups")).Reverse(),""));
   Func<Task<string>> backup=()=>runtime.LocalData("backup");
   Func<Task<string>> restore=()=>runtime.LocalData("restore",(string)current.SelectedItem);
   body.Children.Add(Buttons(AsyncAction("Back up now",async()=>{EnsureStopped();await Run(backup,"Copying save files…",()=>ShowPage(4));},true),AsyncAction("Restore selected",async()=>{
    // With no snapshots nothing is selected, so restoring throws this message instead.
    EnsureStopped();if(current.SelectedItem==null)throw new InvalidOperationException("Select a backup first.");
    if(MessageBox.Show(this,"Restore this snapshot? The current save will be backed up first.","Restore saves",MessageBoxButton.OKCancel,MessageBoxImage.Question)!=MessageBoxResult.OK)return;
    await Run(restore,"Restoring saves…",()=>ShowPage(4));
   }),Action("Open save folder",()=>Open(runtime.RunPath("save")))));
  }
  private void Diagnostics(){
   Header("Diagnostics");if(!RequireInstall())return;
   StackPanel body=Card("Renderer");
   // Setting live is what makes the status timer refresh metrics on this page.
   live=Caption("",14,Accent,7,false);body.Children.Add(live);
   body.Children.Add(Buttons(
    Action("Open renderer log",()=>Open(runtime.RunPath("user","log","eden_log.txt"))),
    Action("Open setup log",()=>Open(runtime.RunPath("setup","setup.log"))),
    Action("Save report",ExportReport)));
   Func<Task<string>> archive=()=>runtime.LocalData("archive-cache");
   StackPanel support=Card("Maintenance","Archiving the cache keeps a backup and forces shader compilation on the next run.");
   support.Children.Add(Buttons(AsyncAction("Archive Vulkan shader cache",async()=>{EnsureStopped();await Run(archive,"Archiving shader cache…");}),
    AsyncAction("Check runtime updates",()=>Run(async()=>{
     // Compares the returned release name with the hard-coded tag and reports either a match or
     // the newer name.
     string latest=await Runtime.CheckUpdate();return latest=="v0.1.0"?"The pinned runtime matches Corvane’s latest release.":"Corvane’s latest release is "+latest+". This build still uses v0.1.0.";},"Checking the upstream release…"))));
  }
  private void ExportReport(){
   SaveFileDialog save=new SaveFileDialog{Filter="Text report|*.txt",FileName="Monado Next diagnostic.txt"};
   if(save.ShowDialog(this)!=true)return;
   // Reads the renderer log through LocalFiles.Tail with a limit of 128000, then splits it into
   // lines.
   string log=LocalFiles.Tail(runtime.RunPath("user","log","eden_log.txt"),128000);
   // Keeps lines mentioning errors, warnings, present timing, the graphics API or the upscaler,
   // ignoring case. Those lines and a count of 80 go to Sequence.TakeLastCompatible.
   string[] lines=log.Split('\n');string text=string.Join("\n",Sequence.TakeLastCompatible(lines.Where(s=>Regex.IsMatch(s,"error|warn|last 600 presents|Vulkan|DLSS",RegexOptions.IgnoreCase)),80));
   // Replaces the install, NUP and user profile paths with a placeholder, ignoring case.
   // Regex.Escape makes backslashes and dots match literally. The profile path comes last, so a
   // path inside it is replaced whole before its profile prefix could be.
   foreach(string path in new[]{runtime.Options.Install,runtime.Options.Dump,Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)})
    if(!string.IsNullOrWhiteSpace(path))text=Regex.Replace(text,Regex.Escape(path),"<local path>",RegexOptions.IgnoreCase);
   // The report starts with the release name and current metrics. A metrics read error throws out
   // of the button handler and is shown by Report.
   LocalFiles.Write(save.FileName,"Monado Next "+Program.ReleaseVersion+"\r\n"+runtime.Metrics()+"\r\n"+text);
   Report("Diagnostic report saved locally.");
  }
  /// <summary>
  /// Opens a file or folder with its associated program through the shell. Throws when neither
  /// exists, so the user sees a message instead of a failed start.
  /// </summary>
  private static void Open(string path){
   if(!Directory.Exists(path)&&!File.Exists(path))throw new InvalidOperationException("This file or folder has not been created yet.");
   Process.Start(new ProcessStartInfo(path){UseShellExecute=true});
  }

  private sealed class GraphicsChoice{
   public string Value{get;set;}
   public string Label{get;set;}
   public string Help{get;set;}
   /// <summary>
   /// Returns the label, so any place that turns an item into text shows the friendly name rather
   /// than the type name.
   /// </summary>
   public override string ToString(){return Label;}
  }
 }
}
