/*
 * Applies a downloaded portable update to the Windows build. StartAsync first checks that the
 * running app folder is a dedicated, unlinked folder inside the user profile. It then screens and
 * extracts the zip into a uniquely named sibling staging folder and copies any uninstaller files
 * across. Finally it writes a PowerShell helper and a JSON config under the data directory and
 * starts the helper. The helper waits for this process to exit, moves the app folder to a
 * ".previous" backup, moves the staging folder into its place, and restarts plainDB.exe.
 */
using System.Diagnostics;
using System.IO.Compression;
using EasyDB.Core.Store;

namespace EasyDB.App.Services;

public sealed record WindowsUpdate(string Version,string Url,string Sha256,long Size,string Notes,DateTimeOffset ExpiresAt);
public static class PortableUpdate
{
 /// <summary>
 /// Runs with -Config pointing at the JSON from StartAsync, so its pid, app, stage, backup and
 /// archive fields must match that object. movedOld and movedNew record how far the swap got, so
 /// the catch block reverses only the moves that happened. The finally block then deletes any
 /// leftover staging folder, the config and the script itself.
 /// </summary>
 internal const string HelperScript="""
param([Parameter(Mandatory=$true)][string]$Config)
$ErrorActionPreference = 'Stop'
$cfg = Get-Content -LiteralPath $Config -Raw | ConvertFrom-Json
$movedOld = $false
$movedNew = $false
try {
    $running = Get-Process -Id $cfg.pid -ErrorAction SilentlyContinue
    if ($running -and -not $running.WaitForExit(120000)) { throw 'plainDB did not exit' }
    if (Test-Path -LiteralPath $cfg.backup) { Remove-Item -LiteralPath $cfg.backup -Recurse -Force }
    [IO.Directory]::Move($cfg.app, $cfg.backup)
    $movedOld = $true
    [IO.Directory]::Move($cfg.stage, $cfg.app)
    $movedNew = $true
    Start-Process -FilePath (Join-Path $cfg.app 'plainDB.exe') -WorkingDirectory $cfg.app
    Remove-Item -LiteralPath $cfg.archive -Force -ErrorAction SilentlyContinue
} catch {
    if ($movedOld) {
        try {
            if ($movedNew) { [IO.Directory]::Move($cfg.app, $cfg.stage) }
            [IO.Directory]::Move($cfg.backup, $cfg.app)
            Start-Process -FilePath (Join-Path $cfg.app 'plainDB.exe') -WorkingDirectory $cfg.app
        } catch { }
    }
    Add-Content -LiteralPath (Join-Path (Split-Path $Config) 'update-status.txt') -Value 'Update failed; the previous app was retained or restored. Retry the download or reinstall plainDB.'
} finally {
    if (Test-Path -LiteralPath $cfg.stage) { Remove-Item -LiteralPath $cfg.stage -Recurse -Force -ErrorAction SilentlyContinue }
    Remove-Item -LiteralPath $Config -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
}
""";
 /// <summary>
 /// Returns the full app path without a trailing separator. Within adds a separator before
 /// comparing, so a root of "C:\Users\me\plain" does not count as containing "C:\Users\me\plainDB".
 /// </summary>
 public static string ValidateInstallDirectory(string directory)
 {bool Within(string path,string root)=>path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
  // AppContext.BaseDirectory ends with a separator, and trimming it keeps the comparisons and the
  // ".previous" suffix consistent.
  var app=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
  var user=Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd(Path.DirectorySeparatorChar);
  var data=Path.GetFullPath(AppPaths.DataDir).TrimEnd(Path.DirectorySeparatorChar);
  if(!Within(app,user)||app.Equals(data,StringComparison.OrdinalIgnoreCase)||Within(app,data)||Within(data,app)||!File.Exists(Path.Combine(app,"plainDB.exe")))throw new InvalidOperationException("Portable updates require a dedicated writable app folder inside your user profile. Install the download there first; your database storage cannot be used as an app folder.");
  // reject the folder itself or any parent inside the user profile that is a Windows link point.
  for(var d=new DirectoryInfo(app);d!=null&&Within(d.FullName,user);d=d.Parent)if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Portable updates cannot replace a linked app folder.");
  // This is the helper's backup path, which it deletes recursively before moving the app folder
  // there, so a linked one is refused.
  var previous=app+".previous";if(Directory.Exists(previous)&&(File.GetAttributes(previous)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("The rollback folder is linked. Remove that link before updating.");
  return app;
 }
 /// <summary>
 /// Files are created with CreateNew, so a name already present in destination makes extraction
 /// fail instead of overwriting it.
 /// </summary>
 internal static async Task ExtractAsync(string archive,string destination,CancellationToken ct=default)
 {
  using var zip=ZipFile.OpenRead(archive);
  if(zip.Entries.Count>3000||zip.Entries.Count==0)throw new InvalidDataException("Unexpected update archive file count.");
  // SingleOrDefault throws when more than one entry matches, so an archive holding two plainDB.exe
  // files is refused as well.
  var exePath=(zip.Entries.SingleOrDefault(e=>e.FullName.Replace('\\','/').EndsWith("/plainDB.exe",StringComparison.OrdinalIgnoreCase)||e.FullName.Equals("plainDB.exe",StringComparison.OrdinalIgnoreCase))??throw new InvalidDataException("The update archive does not contain plainDB.exe.")).FullName.Replace('\\','/');
  // For example, "plainDB-win-x64/plainDB.exe" gives the prefix "plainDB-win-x64/", and a bare
  // "plainDB.exe" gives "". Any other folder fails.
  var prefix=exePath[..^"plainDB.exe".Length];if(prefix is not ""and not "plainDB-win-x64/" and not "EasyDB-win-x64/")throw new InvalidDataException("Unexpected update archive app folder.");
  var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  long expanded=0;
  Directory.CreateDirectory(destination);
  foreach(var entry in zip.Entries)
  {ct.ThrowIfCancellationRequested();
   // Stripping the prefix from the prefix folder's own entry would leave an empty name, so that
   // entry is skipped.
   var path=entry.FullName.Replace('\\','/');if(path==prefix)continue;
   // The high 16 bits of ExternalAttributes hold a Unix mode, where type 0xA000 means symbolic
   // link. 0x400 is the DOS reparse-point attribute.
   if(!path.StartsWith(prefix,StringComparison.Ordinal)||path.StartsWith('/')||path.Contains(':')||((entry.ExternalAttributes>>16)&0xF000)==0xA000||(entry.ExternalAttributes&0x400)!=0)throw new InvalidDataException("The update archive contains an unsafe path or link.");
   path=path[prefix.Length..];var parts=path.TrimEnd('/').Split('/');
   // Windows drops trailing dots and spaces from names, and treats "aux.txt" as a device, so such
   // parts are refused.
   if(parts.Any(p=>p is ""or"."or".."||p.EndsWith('.')||p.EndsWith(' ')||p.IndexOfAny(new[]{'<','>','"','|','?','*'})>=0||IsDeviceName(p)))throw new InvalidDataException("The update archive contains an unsafe Windows path.");
   // The set ignores case, as Windows does, so "A.dll" and "a.dll" count as duplicates.
   if(!paths.Add(path.TrimEnd('/')))throw new InvalidDataException("The update archive contains duplicate paths.");
   // Limits apply to each entry's declared uncompressed size: 256 MiB per file and 1500 MiB in
   // total. The copy loop below holds each file to that declared size.
   expanded+=entry.Length;if(entry.Length>256*1024*1024||expanded>1500L*1024*1024)throw new InvalidDataException("The expanded update archive is too large.");
   var target=Path.GetFullPath(Path.Combine(destination,path));
   // This repeats the containment check on the fully resolved path, after any remaining path
   // normalisation.
   if(!target.StartsWith(Path.GetFullPath(destination)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The update archive escapes its app folder.");
   if(path.EndsWith('/'))Directory.CreateDirectory(target);
   else{Directory.CreateDirectory(Path.GetDirectoryName(target)!);await using var input=entry.Open();await using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true);var buffer=new byte[65536];long written=0;int read;
    // Copying stops as soon as the bytes read exceed the declared length, and a short file fails
    // afterwards, so the size budget matches what is written.
    while((read=await input.ReadAsync(buffer,ct))!=0){written+=read;if(written>entry.Length)throw new InvalidDataException("An update archive file exceeds its declared size.");await output.WriteAsync(buffer.AsMemory(0,read),ct);}if(output.Length!=entry.Length)throw new InvalidDataException("An update archive file is incomplete.");}
  }
  foreach(var required in new[]{"plainDB.exe","plainDB.dll","plainDB.runtimeconfig.json","plainDB.deps.json","Assets/windows-update-public-key.pem"})if(!File.Exists(Path.Combine(destination,required)))throw new InvalidDataException($"The update archive is missing {required}.");
 }
 /// <summary>
 /// Only the text before the first dot is tested, so "con.txt" matches. COM and LPT match only with
 /// a digit from 1 to 9, so "COM0" does not.
 /// </summary>
 static bool IsDeviceName(string part){var n=part.Split('.')[0].ToUpperInvariant();return n is"CON"or"PRN"or"AUX"or"NUL"||(n.Length==4&&(n.StartsWith("COM")||n.StartsWith("LPT"))&&n[3]is>='1'and<='9');}
 // preserve the normal uninstaller so a portable upgrade does not orphan it.
 internal static void PreserveUninstaller(string app,string stage)
 {
  // Only names such as unins000.exe, .dat or .msg are copied. Because overwrite is false, a
  // same-named file already in the archive makes the copy throw.
  foreach(var file in Directory.EnumerateFiles(app,"unins*"))
   if(System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file),@"^unins\d{3}\.(exe|dat|msg)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase))
      {if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("The installed uninstaller is linked.");File.Copy(file,Path.Combine(stage,Path.GetFileName(file)),false);}
 }
 /// <summary>
 /// blocker returns a reason string when updating must not proceed, or null. The method returns
 /// once the helper starts; the folder swap happens after this process exits.
 /// </summary>
 public static async Task StartAsync(string archive,Func<string?> blocker,Action persist,CancellationToken ct)
 {
  var app=ValidateInstallDirectory(AppContext.BaseDirectory);
  // The staging folder sits beside the app folder, so the helper's Directory.Move stays on one
  // volume, as that call requires.
  var stage=app+".update-"+Guid.NewGuid().ToString("N");
  // Any failure before the helper starts, including cancellation, deletes the staging folder and
  // rethrows.
  try
  {
   await ExtractAsync(archive,stage,ct);PreserveUninstaller(app,stage);
   // blocker is asked after the slow extraction and again just before launch, since its answer can
   // change while awaiting.
   if(blocker() is{}e)throw new InvalidOperationException(e);
   ct.ThrowIfCancellationRequested();
   persist();
   var dir=Path.Combine(AppPaths.DataDir,"updates");Directory.CreateDirectory(dir);
   var id=Guid.NewGuid().ToString("N");var script=Path.Combine(dir,id+".ps1");var config=Path.Combine(dir,id+".json");
   await File.WriteAllTextAsync(script,HelperScript,ct);
   await File.WriteAllTextAsync(config,System.Text.Json.JsonSerializer.Serialize(new{pid=Environment.ProcessId,app,stage,backup=app+".previous",archive}),ct);
   if(blocker() is{}again)throw new InvalidOperationException(again);
   ct.ThrowIfCancellationRequested();
   // Windows PowerShell is started from its full system path. Bypass lets the script just written
   // run whatever the execution policy is.
   var start=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true};
   foreach(var a in new[]{"-NoProfile","-ExecutionPolicy","Bypass","-File",script,"-Config",config})start.ArgumentList.Add(a);
   if(Process.Start(start)==null)throw new IOException("Windows could not start the update helper.");
  }catch{if(Directory.Exists(stage))Directory.Delete(stage,true);throw;}
 }
}
