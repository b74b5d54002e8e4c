/*
 * Validates mod packages for a server install. It maps archive files to install-relative targets,
 * checks for a configured Doorstop-based BepInEx loader, and matches dependency strings against
 * registered packages. Enable and Disable signal rejection by throwing.
 */
using System.IO;
using System.Text.RegularExpressions;
namespace AlroMex.ValheimLauncher.Core;
internal static class ModValidation
{
 /// <summary>
 /// Owner and name allow only letters, digits and underscores, so a hyphenated name fails; the
 /// version must have three numeric parts, e.g. "Owner_1-ModName-1.2.3".
 /// </summary>
 static readonly Regex Dependency=new("^(?<owner>[A-Za-z0-9_]+)-(?<name>[A-Za-z0-9_]+)-(?<version>\\d+\\.\\d+\\.\\d+)$");
 /// <summary>
 /// Given "Foo-Bar-1.0.0.zip" with Name "Bar" and Version "1.0.0", returns "Foo-Bar"; any mismatch,
 /// which is case-sensitive, returns an empty string.
 /// </summary>
 public static string Identity(string archive,ModPackage package)
 {
  var match=Dependency.Match(Path.GetFileNameWithoutExtension(archive));
  return match.Success&&match.Groups["name"].Value==package.Name&&match.Groups["version"].Value==package.Version?match.Groups["owner"].Value+"-"+package.Name:"";
 }
 /// <summary>
 /// Only top-level metadata files match; prefixes also catch names like README.md or LICENSE.txt.
 /// </summary>
 static bool Documentation(string relative)=>!relative.Contains('/') &&
  (relative.Equals("manifest.json",StringComparison.OrdinalIgnoreCase)||relative.Equals("icon.png",StringComparison.OrdinalIgnoreCase)||
   relative.StartsWith("README",StringComparison.OrdinalIgnoreCase)||relative.StartsWith("CHANGELOG",StringComparison.OrdinalIgnoreCase)||relative.StartsWith("LICENSE",StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// Being an iterator, it throws only once enumeration reaches the failing step, possibly after
 /// earlier pairs were yielded.
 /// </summary>
 public static IEnumerable<(string Source,string Target)> MapPackage(string extracted,Guid id)
 {
  // Separators become '/' so the BepInEx prefix checks below work on Windows paths.
  var files=SafeFiles.Files(extracted).Select(f=>(Source:f,Relative:Path.GetRelativePath(extracted,f).Replace('\\','/'))).ToArray();
  // Each root is the text before the first "BepInEx/", e.g. "pkg/BepInEx/plugins/a.dll" gives
  // "pkg/" and "BepInEx/core/x.dll" gives "".
  var roots=files.Where(f=>f.Relative.StartsWith("BepInEx/",StringComparison.OrdinalIgnoreCase)||f.Relative.Contains("/BepInEx/",StringComparison.OrdinalIgnoreCase)).Select(f=>f.Relative[..f.Relative.IndexOf("BepInEx/",StringComparison.OrdinalIgnoreCase)]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  if(roots.Length>1) throw new InvalidDataException("여러 BepInEx 루트가 있는 ZIP입니다. 패키지를 나누어 추가하세요.");
  foreach(var file in files)
  {
   if(Documentation(file.Relative)) continue;
   // Without a BepInEx folder, files go under a plugin folder named by the id in 32-digit hex.
   if(roots.Length==0)
   {
    // Loader proxy files without a BepInEx folder mean an incomplete loader archive.
    if(Path.GetFileName(file.Source).Equals("winhttp.dll",StringComparison.OrdinalIgnoreCase)||Path.GetFileName(file.Source).StartsWith("doorstop_config",StringComparison.OrdinalIgnoreCase))
     throw new InvalidDataException("로더 ZIP에 BepInEx 폴더가 없습니다. 완전한 Windows 패키지를 선택하세요.");
    yield return (file.Source,$"BepInEx/plugins/{id:N}/{file.Relative}"); continue;
   }
   if(!file.Relative.StartsWith(roots[0],StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("BepInEx 루트 밖에 부속 파일이 있습니다. 서버용 폴더 구조를 확인하세요: "+file.Relative);
   // Stripping the root makes the target install-relative; metadata nested under the root is
   // skipped here.
   var rel=file.Relative[roots[0].Length..];
   if(Documentation(rel)) continue;
   var first=rel.Split('/')[0];
   // An unknown first segment aborts the whole mapping rather than skipping the file.
   if(!new[]{"BepInEx","unstripped_corlib","doorstop_libs","winhttp.dll","version.dll","doorstop_config.ini",".doorstop_version","start_game_bepinex.sh","start_server_bepinex.sh"}.Contains(first,StringComparer.OrdinalIgnoreCase))
    throw new InvalidDataException("설치 위치가 불명확한 부속 파일입니다. 파일을 생략하지 않고 등록을 중단했습니다: "+rel);
   yield return (file.Source,rel);
  }
 }
 public static bool HasLoader(string install,string? overlay=null)
 {
  // Looks in the overlay first, then the install; a null overlay is dropped.
  string? P(string relative)=>new[]{overlay,install}.OfType<string>().Select(r=>SafeFiles.Child(r,relative)).FirstOrDefault(File.Exists);
  var config=P("doorstop_config.ini");
  if((P("winhttp.dll")==null&&P("version.dll")==null)||P("BepInEx/core/BepInEx.dll")==null||config==null)return false;
  // Oversized configs (over 100000 bytes) are rejected before reading.
  if(new FileInfo(config).Length>100000)return false;
  string section="";
  bool enabled=false; string target="";
  foreach(var raw in File.ReadLines(config))
  {
   // Text after ';' or '#' is dropped; lines without '=' are skipped.
   var line=raw.Split(';','#')[0].Trim();
   if(line.StartsWith('[') && line.EndsWith(']')){
    section=line[1..^1].Trim().ToLowerInvariant();
    continue;
   }
   var parts=line.Split('=',2);
   if(parts.Length!=2)continue;
   var key=parts[0].Trim().ToLowerInvariant();
   var value=parts[1].Trim().Trim('"');
   // Later lines override earlier ones; any value other than "true" disables.
   if((section=="unitydoorstop"||section=="general")&&key=="enabled") enabled=value.Equals("true",StringComparison.OrdinalIgnoreCase);
   if((section=="unitydoorstop"||section=="unitymono"||section=="general")&&(key=="targetassembly"||key=="target_assembly")) target=value.Replace('\\','/');
  }
  // The target must lie under BepInEx/core/ and exist, e.g. "BepInEx\core\BepInEx.Preloader.dll".
  return enabled&&target.StartsWith("BepInEx/core/",StringComparison.OrdinalIgnoreCase)&&P(target)!=null;
 }
 /// <summary>
 /// Versions compare numerically, so 1.10.0 satisfies 1.9.0; an unparsable package version fails.
 /// </summary>
 public static bool Satisfies(ModPackage package,string dependency)
 {
  var match=Dependency.Match(dependency);
  return match.Success&&package.PackageId==match.Groups["owner"].Value+"-"+match.Groups["name"].Value&&
   Version.TryParse(package.Version,out var have)&&Version.TryParse(match.Groups["version"].Value,out var need)&&have>=need;
 }
 public static void Enable(ServerProfile profile,ModPackage candidate,string source,IReadOnlyList<ModPackage> packages)
 {
  var install=profile.PathValue("install");
  // The source is searched before the install, so a candidate supplying the loader can pass.
  if(!HasLoader(install,source))
   throw new InvalidDataException("모드 실행에 필요한 BepInEx가 준비되지 않았습니다. ‘모드 설치’에서 발헤임 서버용 Windows BepInEx ZIP을 선택하세요. 이미 등록했다면 목록에서 먼저 켜 주세요.");
  // A provider counts only if it deployed files and all of them still exist under the install.
  foreach(var dependency in candidate.Dependencies)
   if(!packages.Any(p=>p.Id!=candidate.Id&&p.Enabled&&Satisfies(p,dependency)&&p.DeployedHashes.Count>0&&p.DeployedHashes.Keys.All(r=>File.Exists(SafeFiles.Child(install,r)))))
    throw new InvalidDataException($"먼저 설치하고 켜야 할 모드: {dependency}\n해당 모드 파일을 함께 선택해 설치하세요. ZIP 파일은 내려받은 제작자-모드명-버전 이름을 유지해 주세요.");
 }
 public static void Disable(ModPackage candidate,IReadOnlyList<ModPackage> packages,ModPackage? replacement=null)
 {
  var enabled=packages.Where(p=>p.Enabled&&p.Id!=candidate.Id).ToArray();
  // Loader status comes from the deployed core DLL, not the IsLoader flag.
  bool loader=candidate.DeployedHashes.Keys.Any(k=>k.Replace('\\','/').Equals("BepInEx/core/BepInEx.dll",StringComparison.OrdinalIgnoreCase));
  bool replacementLoader=replacement?.IsLoader==true;
  if(loader&&enabled.Length>0&&!replacementLoader)throw new InvalidOperationException("다른 모드가 사용 중입니다. 플러그인을 먼저 해제하거나 바닐라로 전환하세요.");
  // Blocks when an enabled package needs something the candidate satisfies and the replacement
  // does not; only the first is named.
  var dependent=enabled.FirstOrDefault(p=>p.Dependencies.Any(d=>Satisfies(candidate,d)&&(replacement==null||!Satisfies(replacement,d))));
  if(dependent!=null)throw new InvalidOperationException(dependent.Name+" 모드가 이 패키지에 의존합니다. 해당 모드를 먼저 해제하거나 필요한 버전을 유지하세요.");
 }
}
