/*
 * Lists Photoshop COM registrations, attaches to a running instance and runs script text built
 * from embedded resources. macOS calls go to a separate adapter, and other non-Windows platforms
 * are rejected. On Windows, the COM work runs on its own STA thread, and a 20-second timer fails
 * the task only if the script has not yet started. Script and CleanScript build the text that
 * ExecuteAsync sends.
 */
using System.Text.Json;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dortebex.AncientBookRestoration.Services;

/// <summary>
/// ProgId is passed back to ExecuteAsync as the application, and Label is the text a list shows.
/// </summary>
public sealed record PhotoshopInstallation(string ProgId,string Label){public override string ToString()=>Label;}
public sealed class PhotoshopBridge
{
    [System.Runtime.InteropServices.DllImport("oleaut32.dll",PreserveSig=false)] private static extern void GetActiveObject(ref Guid clsid,nint reserved,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object result);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool ShowWindowAsync(nint hWnd,int nCmdShow);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool SetForegroundWindow(nint hWnd);

    public static PhotoshopInstallation[] InstalledApplications()
    {
        if(OperatingSystem.IsMacOS())return[new("com.adobe.Photoshop","自动连接已运行的 Photoshop（Mac）")];
        if(!OperatingSystem.IsWindows())return[];
        return DescribeApplications();}
    [SupportedOSPlatform("windows")]private static PhotoshopInstallation[] DescribeApplications()
    {
        // The first entry is the generic id meaning whichever instance is running. The loop skips
        // it and adds only the versioned ids.
        var applications=new List<PhotoshopInstallation>{new("Photoshop.Application","自动连接已运行的 Photoshop")};
        var processedPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var progId in ReadApplications().Skip(1))
        {
            var type=Type.GetTypeFromProgID(progId);if(type==null)continue;
            using var ole=Registry.ClassesRoot.OpenSubKey(@"CLSID\"+type.GUID.ToString("B")+@"\LocalServer32");
            // The regex takes the executable path from the server command, with or without a
            // leading quote, up to ".exe". Ids whose executable is missing or already listed are
            // skipped, so one install appears only once.
            var command=ole?.GetValue(null) as string??"";var match=Regex.Match(command,"^\"?(.+?\\.exe)",RegexOptions.IgnoreCase);
            if(!match.Success||!File.Exists(match.Groups[1].Value)||!processedPaths.Add(match.Groups[1].Value))continue;
            var executable=match.Groups[1].Value;var version=FileVersionInfo.GetVersionInfo(executable);
            // The label is the install folder name plus the file's major.minor version.
            applications.Add(new(progId,Path.GetFileName(Path.GetDirectoryName(executable))+" · "+version.FileMajorPart+"."+version.FileMinorPart));
        }return applications.ToArray();
    }
    [SupportedOSPlatform("windows")]private static string[] ReadApplications()
    {
        var roots=Registry.ClassesRoot;
        // Versioned keys must contain exactly two dots, as in Photoshop.Application.N. The generic
        // id is always placed first.
        return new[]{"Photoshop.Application"}.Concat(roots.GetSubKeyNames().Where(x=>x.StartsWith("Photoshop.Application.",StringComparison.OrdinalIgnoreCase)&&x.Count(c=>c=='.')==2)).ToArray();
    }
    public Task<string> ExecuteAsync(string application,string script)
    {
        if(OperatingSystem.IsMacOS())return Adapters.MacPhotoshopBridge.ExecuteAsync(script);
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("此测试版的 Photoshop 连接暂支持 Windows。");
        return ExecuteWindowsAsync(application,script);
    }

    public Task ActivateAsync(string application)
    {
        if(OperatingSystem.IsMacOS())return Adapters.MacPhotoshopBridge.ActivateAsync();
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("此功能仅支持 Windows 和 macOS。");
        return ActivateWindowsAsync();
    }
    [SupportedOSPlatform("windows")]private static Task ActivateWindowsAsync()
    {
        // Each process is disposed. The first one with a main window is shown and brought forward;
        // failing to take the foreground throws instead of passing silently.
        foreach(var process in System.Diagnostics.Process.GetProcessesByName("Photoshop"))
        using(process){
        var window=process.MainWindowHandle;
        if(window==nint.Zero)continue;
        ShowWindowAsync(window,9);
        if(!SetForegroundWindow(window))throw new InvalidOperationException("处理已完成，但无法自动切回 Photoshop。");
        return Task.CompletedTask;
        }
        throw new InvalidOperationException("处理已完成，但没有找到可激活的 Photoshop 窗口。");
    }
    [SupportedOSPlatform("windows")]private Task<string> ExecuteWindowsAsync(string application,string script)
    {
        // Continuations run asynchronously so awaiting code does not run on the COM thread when
        // the result is set.
        var completion=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // These three values are shared between the worker and the timeout under one lock.
        // Whichever side takes the lock first decides whether the script is sent or the task times
        // out.
        var gate=new object();var executing=false;var abandoned=false;
        var thread=new Thread(()=>{
            object? app=null;
            try{
                // The generic id expands to every registered id so any running version can be
                // found, while a specific id is tried alone. Ids that share a CLSID are tried
                // once.
                var ids=application=="Photoshop.Application"?ReadApplications():new[]{application};
                var checkedIds=new HashSet<Guid>();
                foreach(var progId in ids){
                    var type=Type.GetTypeFromProgID(progId);if(type==null||!checkedIds.Add(type.GUID))continue;
                    var guid=type.GUID;
                    // GetActiveObject attaches to an instance that is already registered as
                    // running. The one HRESULT caught here moves on to the next id, and any other
                    // COM error fails the call.
                    try{GetActiveObject(ref guid,nint.Zero,out var candidate);app=candidate;break;}
                    catch(System.Runtime.InteropServices.COMException ex)when(ex.HResult==unchecked((int)0x800401E3)){}
                }
                // As a fallback, the paths of running processes are matched against each id's
                // registered executable. Unreadable process paths are ignored. Exactly one match
                // is instantiated; more than one is ambiguous and fails.
                if(app==null){
                    var running=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach(var process in System.Diagnostics.Process.GetProcessesByName("Photoshop")){using(process)try{var path=process.MainModule?.FileName;if(path!=null)running.Add(path);}catch(System.ComponentModel.Win32Exception){}}
                    var instances=new Dictionary<string,Type>(StringComparer.OrdinalIgnoreCase);
                    foreach(var progId in ids){var type=Type.GetTypeFromProgID(progId);if(type==null)continue;using var exe=Registry.ClassesRoot.OpenSubKey(@"CLSID\"+type.GUID.ToString("B")+@"\LocalServer32");var match=Regex.Match(exe?.GetValue(null) as string??"","^\"?(.+?\\.exe)",RegexOptions.IgnoreCase);if(match.Success&&running.Contains(match.Groups[1].Value))instances[match.Groups[1].Value]=type;}
                    if(instances.Count>1)throw new InvalidOperationException("多个 Photoshop 版本同时运行，请在列表中指定一个版本注册项。");
                    if(instances.Count==1)app=Activator.CreateInstance(instances.Values.First());
                }
                if(app==null)throw new InvalidOperationException("未连接到已运行的 Photoshop，请打开目标版本或指定注册项。");
                // Once executing is set the timeout can no longer fire, so a long script is waited
                // for. If the timeout fired first, the worker exits without sending anything.
                lock(gate){if(abandoned)return;executing=true;}object? result=null;
                // Photoshop may be between another COM call and its message loop; retry only that known transient state.
                for(var attempt=0;attempt<10;attempt++)try{result=app.GetType().InvokeMember("DoJavaScript",System.Reflection.BindingFlags.InvokeMethod,null,app,new[]{script});break;}catch(System.Reflection.TargetInvocationException ex)when(ex.InnerException is System.Runtime.InteropServices.COMException rejected&&rejected.HResult==unchecked((int)0x8001010A)&&attempt<9){Thread.Sleep(200);}catch(System.Runtime.InteropServices.COMException rejected)when(rejected.HResult==unchecked((int)0x8001010A)&&attempt<9){Thread.Sleep(200);}
                // Up to 10 attempts run 200 ms apart, and a rejection on the tenth is no longer
                // caught, which fails the task. Two catch clauses handle the rejection whether it
                // arrives wrapped or bare. A null return counts as busy.
                if(result==null)throw new InvalidOperationException("Photoshop 暂时忙碌，请完成当前操作后重试快捷键。");
                var value=Convert.ToString(result)??"";
                // The script signals failure by returning text that starts with ERROR|. For
                // example, "ERROR|no document" fails with "no document".
                if(value.StartsWith("ERROR|",StringComparison.Ordinal))throw new InvalidOperationException(value[6..]);
                completion.TrySetResult(value);
            }catch(Exception ex){var failure=ex is System.Reflection.TargetInvocationException{InnerException:{} inner}?inner:ex;
                completion.TrySetException(new InvalidOperationException("Photoshop："+failure.Message+"（请确保所选版本已打开且没有模态对话框。）",failure));
            }finally{if(app!=null&&System.Runtime.InteropServices.Marshal.IsComObject(app))System.Runtime.InteropServices.Marshal.ReleaseComObject(app);}
        }){IsBackground=true,Name="SELTETIX Photoshop bridge"};
        // COM objects here are apartment-bound, so the worker is STA. As a background thread it
        // does not keep the process alive.
        thread.SetApartmentState(ApartmentState.STA);thread.Start();
        // The timer runs on the thread pool. It fails the task only if the script has not started
        // and the task is unfinished, and it sets abandoned so the worker quits.
        Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_=>{lock(gate){if(executing||completion.Task.IsCompleted)return;abandoned=true;completion.TrySetException(new TimeoutException("Photoshop 连接超时，未发送替换脚本。请检查 Photoshop 是否正常启动、是否有对话框，以及两个程序是否使用相同权限运行。"));}},TaskScheduler.Default);
        return completion.Task;
    }
    /// <summary>
    /// The result is the shared adapter resource, then the clean envelope, then one
    /// SELTETIX_CleanRun call. JSON serialization turns each argument into a quoted, escaped string
    /// literal.
    /// </summary>
    public static string CleanScript(string command,string token,string path,string operation="剔除游离点")
    {
        using var stream = typeof(PhotoshopBridge).Assembly.GetManifestResourceStream("Dortebex.Photoshop.jsx");
        using var envelope=typeof(PhotoshopBridge).Assembly.GetManifestResourceStream("Dortebex.PhotoshopClean.jsx");
        using var reader = new StreamReader(stream!);
        using var envelopeReader=new StreamReader(envelope!);
        return reader.ReadToEnd() + "\n" + envelopeReader.ReadToEnd() + $"\nSELTETIX_CleanRun({JsonSerializer.Serialize(command)},{JsonSerializer.Serialize(token)},{JsonSerializer.Serialize(path)},{JsonSerializer.Serialize(operation)});";
    }
    /// <summary>
    /// A null path is sent as an empty string, and a missing resource throws FileNotFoundException.
    /// </summary>
    public static string Script(string command, string token, string? path = null)
    {
        using var stream = typeof(PhotoshopBridge).Assembly.GetManifestResourceStream("Dortebex.Photoshop.jsx") ?? throw new FileNotFoundException("Photoshop 适配脚本缺失。");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd() + $"\nSELTETIX_Run({JsonSerializer.Serialize(command)},{JsonSerializer.Serialize(token)},{JsonSerializer.Serialize(path??"")});";
    }
}
