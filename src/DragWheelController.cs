/*
 * Installs a global low-level mouse hook that watches left-button presses over Explorer windows or
 * the desktop, recording the press point, whether the pointer has moved, and the release. A 20 ms
 * timer does the heavier work off the hook path: it checks the held modifiers, queries the
 * selection once per drag, and opens a WheelWindow of conversion items (Shift) or tool options
 * (Alt, when allowed). A DragThumbWindow shows a fan of selection thumbnails that the hook moves
 * with the cursor. Releasing the button stops polling and dismisses the wheel after half a second
 * unless it is busy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace NordeTra;

internal sealed class DragThumbWindow:Window
{
/// <summary>
/// Window size is 112 by 116; each 80-unit card sits at (16,20), leaving room for rotation, shadow
/// and the count badge.
/// </summary>
const double W=112,H=116,CardX=16,CardY=20,Card=80;
/// <summary>
/// DPI factor captured in ShowAt so MoveTo can turn its DIP offsets into device pixels.
/// </summary>
double scale=1;
/// <summary>Borderless thumbnail fan that follows the cursor while dragging.</summary>
public DragThumbWindow(IReadOnlyList<string> files)
{
WindowStyle=WindowStyle.None;
AllowsTransparency=true;
Background=Brushes.Transparent;
ShowInTaskbar=false;
ShowActivated=false;
Topmost=true;
ResizeMode=ResizeMode.NoResize;
Width=W;
Height=H;
Focusable=false;
IsHitTestVisible=false;
var cv=new Canvas{Width=W,Height=H,IsHitTestVisible=false};
Content=cv;
// Builds up to three cards back to front: k=2 (-6°, 5 left, 3 up), then k=1 (+6°, 5 right, 3 up),
// then k=0 straight and on top, so the first file is uppermost.
for(int k=Math.Min(3,files.Count)-1;k>=0;k--)
{
double rot=k==0?0:(k==1?6:-6);
double dx=k==0?0:(k==1?5:-5);
double dy=k==0?0:-3;
var img=new Image{Stretch=System.Windows.Media.Stretch.Uniform,IsHitTestVisible=false};
var clip=new Border{Width=Card,Height=Card,CornerRadius=new CornerRadius(8),Child=img};
// A Border's CornerRadius does not clip its child, so the image gets an explicit rounded clip
// matching the 8-unit radius.
clip.Clip=new System.Windows.Media.RectangleGeometry(new Rect(0,0,Card,Card),8,8);
var bg=new Border{Width=Card,Height=Card,CornerRadius=new CornerRadius(8),Background=Theme.Brush("ThumbBg")};
var frame=new Border{Width=Card,Height=Card,CornerRadius=new CornerRadius(8),BorderThickness=new Thickness(2),
BorderBrush=Theme.Brush("ThumbStroke"),IsHitTestVisible=false};
var tile=new Grid{Width=Card,Height=Card,IsHitTestVisible=false,Effect=new DropShadowEffect{BlurRadius=8,ShadowDepth=2,Opacity=.3,Color=Colors.Black}};
var rt=new TransformGroup();
rt.Children.Add(new RotateTransform(rot,Card/2,Card/2));
rt.Children.Add(new TranslateTransform(dx,dy));
tile.RenderTransform=rt;
tile.Children.Add(bg);
tile.Children.Add(clip);
tile.Children.Add(frame);
Canvas.SetLeft(tile,CardX);
Canvas.SetTop(tile,CardY);
cv.Children.Add(tile);
// The continuation runs off the UI thread, so the Source assignment is marshalled through the
// Dispatcher; a null result leaves only the background card.
_=ThumbnailProvider.GetAsync(files[k],160).ContinueWith(t=>
{
if(t.Result is null) return;
Dispatcher.BeginInvoke(new Action(()=>img.Source=t.Result));
});
}
if(files.Count>1)
{
var badge=new Grid{Width=26,Height=26,IsHitTestVisible=false};
badge.Children.Add(new System.Windows.Shapes.Ellipse
{
Fill=Theme.Brush("Accent"),Stroke=Theme.Brush("ThumbStroke"),StrokeThickness=2
});
badge.Children.Add(new TextBlock
{
Text=files.Count>99?"99+":files.Count.ToString(),
Foreground=Theme.Brush("AccentText"),FontFamily=Fonts.InterMedium,FontSize=12,
HorizontalAlignment=System.Windows.HorizontalAlignment.Center,
VerticalAlignment=System.Windows.VerticalAlignment.Center
});
Canvas.SetLeft(badge,82);
Canvas.SetTop(badge,8);
cv.Children.Add(badge);
}
// The HWND only exists after SourceInitialized; these styles stop the window taking activation,
// let clicks pass through, and keep it out of the taskbar and Alt-Tab.
SourceInitialized+=(_,_)=>
{
var h=new System.Windows.Interop.WindowInteropHelper(this).Handle;
int ex=NativeMethods.GetWindowLong(h,NativeMethods.GWL_EXSTYLE);
NativeMethods.SetWindowLong(h,NativeMethods.GWL_EXSTYLE,
ex|NativeMethods.WS_EX_NOACTIVATE|NativeMethods.WS_EX_TRANSPARENT|NativeMethods.WS_EX_TOOLWINDOW);
};
}
/// <summary>Show at the cursor.</summary>
public void ShowAt(int x,int y)
{
// Shown far off-screen first so the DPI can be read from the realised window before it is placed
// at the cursor.
Left=-20000;Top=-20000;
Show();
scale=VisualTreeHelper.GetDpi(this).DpiScaleX;
MoveTo(x,y);
}
/// <summary>Follow the pointer while the drag is in progress.</summary>
public void MoveTo(int x,int y)
{
var h=new System.Windows.Interop.WindowInteropHelper(this).Handle;
if(h==IntPtr.Zero) return;
// The cursor lands 56 DIPs right and 92 down inside the window; at 150% scale, cursor (1000,800)
// gives origin (916,662). -1 is HWND_TOPMOST.
NativeMethods.SetWindowPos(h,new IntPtr(-1),x-(int)(56*scale),y-(int)(92*scale),
0,0,NativeMethods.SWP_NOACTIVATE|NativeMethods.SWP_NOSIZE);
}
}

/// <summary>
/// Watches the left button over Explorer windows and the desktop and, while a drag is
/// held with Shift, shows the conversion wheel at the cursor; with Alt (when enabled in
/// the settings) it shows the tool options instead.
/// </summary>
public sealed class DragWheelController:IDisposable
{
const int WM_MOUSEMOVE=0x200,WM_LBUTTONDOWN=0x201,WM_LBUTTONUP=0x202;
const int VK_SHIFT=0x10,VK_MENU=0x12;
readonly AppSettings settings;
readonly Action<LogEntry> log;
/// <summary>
/// Held in a field so the delegate stays alive while native code keeps calling it.
/// </summary>
readonly NativeMethods.LowLevelMouseProc callback;
readonly DispatcherTimer poll=new(){Interval=TimeSpan.FromMilliseconds(20)};
IntPtr hook;
/// <summary>
/// armed: press began over Explorer or desktop; moved: 12-pixel threshold passed; isOptions: which
/// item set the wheel shows; noted: the no-format log entry was already written this drag.
/// </summary>
bool armed,moved,isOptions,noted;
NativeMethods.POINT down;
IntPtr root;
WheelWindow? wheel;
DragThumbWindow? thumb;
List<string>? selection;
WheelItem[]? mainItems;
WheelItem[]? optionItems;

/// <param name="settings">Shared settings store.</param>
/// <param name="log">Session log sink.</param>
public DragWheelController(AppSettings settings,Action<LogEntry> log)
{
this.settings=settings;
this.log=log;
poll.Tick+=(_,_)=>Poll();
callback=Hook;
hook=NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL,callback,NativeMethods.GetModuleHandle(null),0);
if(hook==IntPtr.Zero)
throw new InvalidOperationException(Lx.T("hook_error",Marshal.GetLastWin32Error()));
}

IntPtr Hook(int n,IntPtr w,IntPtr l)
{
// Exceptions are swallowed so every message still reaches CallNextHookEx and mouse input keeps
// flowing.
if(n>=0)
{
try
{
var hs=Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(l);
switch(w.ToInt32())
{
case WM_LBUTTONDOWN:Start(hs.pt);break;
case WM_MOUSEMOVE:Move(hs.pt);break;
case WM_LBUTTONUP:End();break;
}
}
catch{}
}
return NativeMethods.CallNextHookEx(hook,n,w,l);
}

void Start(NativeMethods.POINT p)
{
// Each press clears the cached selection and items, so Ensure queries afresh.
armed=moved=noted=false;
selection=null;
mainItems=null;
optionItems=null;
if(!settings.WheelOnDrag) return;
root=RootAt(p);
if(root==IntPtr.Zero) return;// not Explorer or the desktop: let a normal drag through untouched
down=p;
armed=true;
poll.Start();
}

void Move(NativeMethods.POINT p)
{
thumb?.MoveTo(p.X,p.Y);
// Manhattan distance: 7 right and 5 down (12) counts as a drag; 6 and 5 does not.
if(armed&&!moved&&(Math.Abs(p.X-down.X)+Math.Abs(p.Y-down.Y)>=12))
moved=true;
}

void End()
{
armed=false;
moved=false;
poll.Stop();
if(wheel is null) return;// plain click / drag that never opened the menu
// Dismiss the wheel shortly after release unless it is busy.
var dismiss=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(500)};
dismiss.Tick+=(_,_)=>
{
dismiss.Stop();
// The wheel is read again because its Closed handler may have cleared it during the delay.
if(wheel is not null&&!wheel.Busy) wheel.Dismiss();
};
dismiss.Start();
}

/// <summary>Explorer windows are CabinetWClass; the desktop is Progman / WorkerW.</summary>
static IntPtr RootAt(NativeMethods.POINT p)
{
var h=NativeMethods.WindowFromPoint(p);
if(h==IntPtr.Zero) return IntPtr.Zero;
var root=NativeMethods.GetAncestor(h,NativeMethods.GA_ROOT);
if(root==IntPtr.Zero) root=h;
var sb=new StringBuilder(128);
NativeMethods.GetClassName(root,sb,128);
var cls=sb.ToString();
return cls is "CabinetWClass" or "Progman" or "WorkerW" ? root : IntPtr.Zero;
}

/// <summary>Query the selection and build the wheels once per drag, off the mouse path.</summary>
void Ensure()
{
// A null selection means not yet queried; an empty list counts as queried and is not retried.
if(selection is not null) return;
selection=ExplorerSelection.Get(root,down);
// Conversion items come from the first selected file only.
mainItems=selection.Count==0?Array.Empty<WheelItem>():Actions.ConvertItems(selection[0]);
optionItems=Actions.ToolItems(selection,settings);
}

void Poll()
{
if(!armed||!moved||!NativeMethods.IsDown(NativeMethods.VK_LBUTTON)) return;
bool main=NativeMethods.IsDown(VK_SHIFT);
bool alt=NativeMethods.IsDown(VK_MENU);
// Shift takes precedence, so Alt opens options only when Shift is up.
bool options=!main&&alt&&settings.AltOpensOptions;
if(options) Ensure();
// With no wheel wanted, an open wheel is closed unless it is busy.
if(!main&&!(options&&optionItems!.Length>0))
{
if(wheel is not null&&!wheel.Busy) wheel.Dismiss();
return;
}
// Opening consumes the tick; mode switches are handled on later ticks.
if(wheel is null)
{
OpenWheel(options);
return;
}
if(wheel.Busy) return;
bool wantOptions=options&&optionItems!.Length>0;
// Items are replaced only when the wanted mode changes, not on every tick.
if(wantOptions!=isOptions)
{
isOptions=wantOptions;
wheel.SetItems(wantOptions?optionItems!:mainItems!,
wantOptions?Lx.T("wheel_options"):Lx.T("wheel_convert"));
}
}

void OpenWheel(bool alt)
{
Ensure();
// Alt with an empty option list falls back to the conversion items.
bool wantOptions=alt&&optionItems!.Length>0;
var items=wantOptions?optionItems!:mainItems!;
if(items.Length==0)
{
if(!noted)
{
noted=true;
log(LogEntry.Info(Lx.T("wheel_nofmt")));
}
return;
}
NativeMethods.GetCursorPos(out var c);
isOptions=wantOptions;
var w=new WheelWindow(null,items,settings,log,dragMode:true,
wantOptions?Lx.T("wheel_options"):Lx.T("wheel_convert"),selection);
wheel=w;
DragThumbWindow? th=null;
// Thumbnails are a courtesy: a selection we cannot enumerate simply gets no thumbnail.
if(selection is not null&&selection.Count>0)
try{th=new DragThumbWindow(selection);}catch{}
thumb=th;
void HideThumb()
{
// The comparison keeps a later drag's thumbnail from being cleared by an older wheel's close.
if(ReferenceEquals(this.thumb,th)) this.thumb=null;
try{th?.Close();}catch{}
}
w.Suspended+=HideThumb;
w.Closed+=(_,_)=>
{
// Only clears the field if it still refers to this wheel.
if(ReferenceEquals(this.wheel,w)) this.wheel=null;
HideThumb();
};
w.Prefetch(optionItems!);
w.ShowAt(c.X,c.Y);
th?.ShowAt(c.X,c.Y);
}

/// <inheritdoc/>
public void Dispose()
{
poll.Stop();
if(hook!=IntPtr.Zero)
{
NativeMethods.UnhookWindowsHookEx(hook);
hook=IntPtr.Zero;
}
wheel?.Dismiss();
}
}
