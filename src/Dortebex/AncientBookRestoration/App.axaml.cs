/*
 * Holds the desktop application's startup class and a console self-test of instance activation and
 * shortcut parsing. The self-test listens on a fresh named pipe, has ActivationBridge notify it
 * and checks the single byte that arrives. It then checks how the Windows and Mac shortcut
 * normalizers format and reject combinations, and writes a pass report. App loads its XAML, fixes
 * the UI culture, then creates the main window.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.IO.Pipes;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dortebex.AncientBookRestoration.Views;
namespace Dortebex.AncientBookRestoration;
internal static class ActivationSelfTest{
internal static void Run(){
// The listener task starts before NotifyExisting, so the connection has somewhere to land. The
// byte must be 1 for clean=false and 2 for clean=true, and Result is read only after the 3000 ms
// wait succeeds.
foreach(var clean in new[]{false,true}){var pipe="SELTETIX_ActivationTest_"+Guid.NewGuid().ToString("N");using var server=new NamedPipeServerStream(pipe,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);var waiter=Task.Run(async()=>{await server.WaitForConnectionAsync();return server.ReadByte();});if(!Services.ActivationBridge.NotifyExisting(clean,pipe)||!waiter.Wait(3000)||waiter.Result!=(clean?2:1))throw new Exception("唤醒路由错误");}
if(Services.ShortcutInstaller.Normalize("alt + r")!="ALT+R"||Services.ShortcutInstaller.Normalize("")!="")throw new Exception("快捷键格式错误");
// A combination passes only if Normalize throws ArgumentException; returning normally fails the
// test, and other exception types escape uncaught.
foreach(var bad in new[]{"R","ALT+F12","SHIFT+R"}){var rejected=false;try{Services.ShortcutInstaller.Normalize(bad);}catch(ArgumentException){rejected=true;}if(!rejected)throw new Exception("错误快捷键未拦截");}
if(Services.MacHotKeyService.Normalize("control + option + d")!="CTRL+ALT+D")throw new Exception("Mac快捷键格式错误");
// CTRL+ALT+D must map to key code 2 and the modifier flags 0x1000 plus 0x0800.
var parts=Services.MacHotKeyService.Parse("CTRL+ALT+D");if(parts.KeyCode!=2U||parts.Modifiers!=0x1000U+0x0800U)throw new Exception("Mac快捷键映射错误");
if(Services.ShortcutInstaller.Normalize("ctrl + alt + r")!="CTRL+ALT+R")throw new Exception("Windows换字快捷键格式错误");
Directory.CreateDirectory("BY/验收/V1.4.1");File.WriteAllText("BY/验收/V1.4.1/快捷键路由测试.txt","PASS: replace=1, clean=2; both Windows shortcut combinations normalize; invalid combinations rejected.");Console.WriteLine("ACTIVATION_SELF_TEST_OK");}
}

public partial class App : Application
{
    public override void Initialize() { AvaloniaXamlLoader.Load(this); }
    
    public override void OnFrameworkInitializationCompleted()
    {
        // Windows 图标字体受当前用户界面语言影响较大，与软件显示语言脱开以避免箭头等图标落到宽度为零的字符上。
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

        // Only the classic desktop lifetime gets a MainWindow; under other lifetimes none is
        // assigned.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d) {
            d.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
