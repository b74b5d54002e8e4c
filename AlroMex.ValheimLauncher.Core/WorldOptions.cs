/*
 * Turns a profile's stored world settings into a sorted list of server command-line switches.
 * ApplyPreset and RestoreSettings write the profile's preset, its per-modifier choices, its rule
 * overrides and its rate overrides. Resolve reads these back, fills any gaps from the chosen
 * preset, validates everything and merges the result into one key table. Arguments turns that
 * table into switches, and InheritedRate shows what a rate would be without its override. The
 * preset table is positional, so its arrays must stay in the same order as Modifiers.
 */
using System.Globalization;
using System.IO;

namespace AlroMex.ValheimLauncher.Core;
/// <summary>
/// Min and Max are in multiplier units for ordinary rates; when Integer is set the value must be a
/// whole number and is passed on unscaled.
/// </summary>
public record WorldRate(string Key, string Label, string Hint, decimal Min = .01m, decimal Max = 10, bool Integer = false);
public record ResolvedWorldOptions(Dictionary<string,string>Modifiers, Dictionary<string,bool>Rules, Dictionary<string,string>Keys);
public static class WorldOptions
{
    public static readonly WorldChoice[] Presets=[new("Normal","보통 · Normal"),new("Casual","편안함 · Casual"),new("Easy","쉬움 · Easy"),new("Hard","어려움 · Hard"),new("Hardcore","하드코어 · Hardcore"),new("Immersive","몰입형 · Immersive"),new("Hammer","건설 · Hammer")];
    public static readonly WorldModifier[] Modifiers=[
        new("combat","전투",new WorldChoice("veryeasy","매우 쉬움"),new WorldChoice("easy","쉬움"),new WorldChoice("default","보통"),new WorldChoice("hard","어려움"),new WorldChoice("veryhard","매우 어려움")),
        new("deathpenalty","사망 불이익",new WorldChoice("casual","장착 장비 유지"),new WorldChoice("veryeasy","매우 낮음"),new WorldChoice("easy","낮음"),new WorldChoice("default","보통"),new WorldChoice("hard","높음"),new WorldChoice("hardcore","모든 아이템·스킬 상실")),
        new("resources","자원",new WorldChoice("muchless","0.5배"),new WorldChoice("less","0.75배"),new WorldChoice("default","1배"),new WorldChoice("more","1.5배"),new WorldChoice("muchmore","2배"),new WorldChoice("most","3배")),
        new("raids","습격",new WorldChoice("none","없음"),new WorldChoice("muchless","매우 적음"),new WorldChoice("less","적음"),new WorldChoice("default","보통"),new WorldChoice("more","많음"),new WorldChoice("muchmore","매우 많음")),
        new("portals","포탈",new WorldChoice("casual","모든 아이템 운반"),new WorldChoice("default","기본 운반 제한"),new WorldChoice("hard","제한 강화 · Hard"),new WorldChoice("veryhard","포탈 사용 안 함"))];
    public static readonly WorldRule[] Rules=[new("nobuildcost","건설 비용 없음","건축 재료를 소모하지 않음"),new("playerevents","플레이어 기반 이벤트","플레이어 진행도 기준 습격"),new("passivemobs","적 비공격적","먼저 공격받기 전까지 비공격적"),new("nomap","지도 사용 안 함","월드 지도 비활성화"),new("fire","화재 확산","Ashlands 밖에서도 불이 번짐")];
    public static readonly WorldRate[] Rates=[
        new("playerdamage","플레이어 공격력","주는 피해 · 전투 설정보다 우선",.01m,10),
        new("enemydamage","적 공격력","받는 피해 · 전투 설정보다 우선",.01m,10),
        new("resourcerate","자원 획득량","자원 설정보다 우선",.01m,10),
        new("skillgainrate","스킬 획득량","클수록 스킬 성장 증가",.01m,10),
        new("skillreductionrate","사망 시 스킬 감소량","작을수록 손실 감소 · 스킬 초기화 규칙은 별도",0,10),
        new("staminarate","전체 스태미나 소모","이동 포함 · 작을수록 소모 감소",.01m,10),
        new("movestaminarate","이동 스태미나 소모","전체 소모 배율에 추가로 곱함",.01m,10),
        new("staminaregenrate","스태미나 회복","클수록 회복 증가",.01m,10),
        new("eitrrate","에이트르 소모","작을수록 소모 감소",.01m,10),
        new("adrenalinerate","아드레날린 획득","클수록 획득 증가",.01m,10),
        new("durabilityrate","내구도 소모","작을수록 소모 감소",.01m,10),
        new("foodrate","음식 효과 감소 속도","작을수록 음식 효과가 천천히 감소",.01m,10),
        new("carryweightrate","운반 무게 한도","클수록 운반량 증가",.01m,10),
        new("enemyspeedsize","적 속도·크기","전투 설정보다 우선",.1m,3),
        new("enemyleveluprate","적 등급 상승 확률","전투 설정보다 우선",0,10),
        new("eventrate","습격 간격","클수록 드묾 · 0은 습격 없음",0,10),
        new("worldlevel","월드 레벨","일반 난이도와 별도의 고급 월드 단계",0,10,true)];
    /// <summary>
    /// Each array holds one choice per entry of Modifiers, in that order (combat, deathpenalty,
    /// resources, raids, portals); for example, Casual's fourth entry "none" is its raids choice.
    /// Preset lookups ignore case.
    /// </summary>
    static readonly Dictionary<string,string[]> PresetModifiers=new(StringComparer.OrdinalIgnoreCase){
        ["Normal"]=["default","default","default","default","default"],["Casual"]=["veryeasy","casual","more","none","casual"],["Easy"]=["easy","default","default","less","default"],["Hard"]=["hard","default","default","more","default"],["Hardcore"]=["veryhard","hardcore","default","more","hard"],["Immersive"]=["default","default","default","default","veryhard"],["Hammer"]=["default","default","default","none","default"]};
    /// <summary>
    /// Keyed by "modifier:choice"; each string is a key name, optionally followed by a space and
    /// its value. Choices with no entry, such as every "default", add no keys.
    /// </summary>
    static readonly Dictionary<string,string[]> ModifierKeys=new() {
        ["combat:veryeasy"]=["playerdamage 125","enemydamage 50","enemyspeedsize 90"],["combat:easy"]=["playerdamage 110","enemydamage 75","enemyspeedsize 95"],["combat:hard"]=["playerdamage 85","enemydamage 150","enemyspeedsize 110","enemyleveluprate 120"],["combat:veryhard"]=["playerdamage 70","enemydamage 200","enemyspeedsize 120","enemyleveluprate 140"],
        ["deathpenalty:casual"]=["deathkeepequip","skillreductionrate 15"],["deathpenalty:veryeasy"]=["skillreductionrate 15"],["deathpenalty:easy"]=["skillreductionrate 50"],["deathpenalty:hard"]=["deathdeleteunequipped","skillreductionrate 150"],["deathpenalty:hardcore"]=["deathdeleteitems","deathskillsreset"],
        ["resources:muchless"]=["resourcerate 50"],["resources:less"]=["resourcerate 75"],["resources:more"]=["resourcerate 150"],["resources:muchmore"]=["resourcerate 200"],["resources:most"]=["resourcerate 300"],
        ["raids:none"]=["eventrate 0"],["raids:muchless"]=["eventrate 200"],["raids:less"]=["eventrate 150"],["raids:more"]=["eventrate 60"],["raids:muchmore"]=["eventrate 30"],
        ["portals:casual"]=["teleportall"],["portals:hard"]=["nobossportals"],["portals:veryhard"]=["noportals"]};
    /// <summary>
    /// Throws for an unknown preset, so Resolve also calls it just to validate the preset name; the
    /// modifier's position in Modifiers picks the array slot.
    /// </summary>
    public static string PresetValue(string preset,string key){if(!PresetModifiers.TryGetValue(preset,out var v))throw new InvalidDataException("지원하지 않는 월드 프리셋입니다.");int i=Array.FindIndex(Modifiers,m=>m.Key==key);return v[i];}
    /// <summary>
    /// Lower-cases the preset so it matches without regard to case, as PresetModifiers does;
    /// Normal, Easy and Hard enable no rule here.
    /// </summary>
    public static bool PresetRule(string preset,string key)=>preset.ToLowerInvariant() switch{"casual"=>key=="passivemobs"||key=="playerevents","hardcore"=>key=="nomap","immersive"=>key=="nomap"||key=="fire","hammer"=>key=="nobuildcost"||key=="passivemobs",_=>false};
    /// <summary>
    /// Ordinal, case-sensitive prefix check; keys with these prefixes hold the per-rule and
    /// per-rate overrides.
    /// </summary>
    public static bool IsProValue(string key)=>key.StartsWith("rule.",StringComparison.Ordinal)||key.StartsWith("rate.",StringComparison.Ordinal);
    public static void RestoreSettings(ServerProfile source,ServerProfile destination)
    {
        // Resolving the source first makes an invalid backup throw before the destination is
        // changed; the result itself is discarded.
        if(source.Values is null||source.Flags is null)throw new InvalidDataException("백업 월드 설정 형식이 올바르지 않습니다."); Resolve(source,true);
        // ToArray takes a snapshot first, because the loop removes entries from the same
        // dictionary it enumerates.
        foreach(var key in destination.Values.Keys.Where(k=>IsProValue(k)||k=="preset"||Modifiers.Any(m=>m.Key==k)).ToArray()) destination.Values.Remove(key);
        foreach(var pair in source.Values.Where(p=>IsProValue(p.Key)||p.Key=="preset"||Modifiers.Any(m=>m.Key==p.Key))) destination.Values[pair.Key]=pair.Value;
        // Each rule flag is cleared first, so a flag that is absent from the backup does not
        // survive from the destination.
        foreach(var rule in Rules){destination.Flags.Remove(rule.Key);if(source.Flags.TryGetValue(rule.Key,out var enabled))destination.Flags[rule.Key]=enabled;}
    }
    /// <summary>
    /// Setting each modifier to the sentinel "기본값" makes Resolve take its value from the preset;
    /// removing the rule overrides and flags leaves the rules decided by PresetRule alone.
    /// </summary>
    public static void ApplyPreset(ServerProfile p,string preset)
    {if(!PresetModifiers.ContainsKey(preset))throw new InvalidDataException("지원하지 않는 월드 프리셋입니다.");p.Values["preset"]=preset;foreach(var m in Modifiers)p.Values[m.Key]="기본값";foreach(var r in Rules){p.Values.Remove("rule."+r.Key);p.Flags.Remove(r.Key);}foreach(var r in Rates)p.Values.Remove("rate."+r.Key);}
    public static ResolvedWorldOptions Resolve(ServerProfile p,bool includeAdvanced=true)
    {var preset=p.Get("preset","Normal");var mods=new Dictionary<string,string>();var rules=new Dictionary<string,bool>();var keys=new Dictionary<string,string>();
        // An explicit choice still calls PresetValue, so an unknown preset throws even when no
        // modifier falls back to it. Example: combat "hard" adds playerdamage 85, enemydamage 150,
        // enemyspeedsize 110 and enemyleveluprate 120; a bare key such as "deathkeepequip" gets an
        // empty value.
        foreach(var m in Modifiers){var v=p.Get(m.Key,"기본값");if(v=="기본값")v=PresetValue(preset,m.Key);else{PresetValue(preset,m.Key);if(!m.Choices.Any(c=>c.Id==v))throw new InvalidDataException(m.Label+": 지원하지 않는 선택값입니다.");}mods[m.Key]=v;if(ModifierKeys.TryGetValue(m.Key+":"+v,out var ks))foreach(var k in ks){var parts=k.Split(' ',2);keys[parts[0]]=parts.Length==2?parts[1]:"";}}
        // "on" and "off" override the rule. An empty override enables the rule if either the
        // preset or the stored flag does, so a flag cannot turn off a rule the preset enables.
        // Enabled rules become keys with no value.
        foreach(var r in Rules){bool on=p.Get("rule."+r.Key,"") switch{"on"=>true,"off"=>false,""=>PresetRule(preset,r.Key)||p.Flag(r.Key,false),_=>throw new InvalidDataException(r.Label+": 올바르지 않은 규칙 값입니다.")};rules[r.Key]=on;if(on)keys[r.Key]="";}
        // Rejects any rule. or rate. key that does not match a known entry, even when
        // includeAdvanced is false.
        foreach(var key in p.Values.Keys.Where(IsProValue)) if(!Rules.Any(r=>key=="rule."+r.Key)&&!Rates.Any(r=>key=="rate."+r.Key))throw new InvalidDataException("지원하지 않는 고급 월드 설정: "+key);
        // Rates run last, so they overwrite keys already set by modifiers. After trimming, only
        // digits and a decimal point are accepted. Non-integer rates are stored as percentages
        // with trailing zeros dropped: "1.5" becomes "150" and "0.015" becomes "1.5"; worldlevel
        // "3" stays "3".
        if(includeAdvanced)foreach(var r in Rates){var raw=p.Get("rate."+r.Key,"").Trim();if(raw.Length>0){if(!decimal.TryParse(raw,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var value)||value<r.Min||value>r.Max||(r.Integer&&value!=decimal.Truncate(value)))throw new InvalidDataException($"{r.Label}: {r.Min}~{r.Max}{(r.Integer?" 범위의 정수를 입력하세요.":"배 범위의 숫자를 입력하세요. 소수점은 .을 사용합니다.")}");keys[r.Key]=(r.Integer?value:value*100m).ToString("0.############################",CultureInfo.InvariantCulture);}}
        return new(mods,rules,keys);
    }
    /// <summary>
    /// "-resetmodifiers" comes first, then one "-setkey" pair per key in ordinal order, for example
    /// "-setkey", "playerdamage 85"; keys with no value pass their name alone.
    /// </summary>
    public static IReadOnlyList<string> Arguments(ServerProfile p)
    {var r=Resolve(p);var args=new List<string>{"-resetmodifiers"}; foreach(var k in r.Keys.OrderBy(k=>k.Key,StringComparer.Ordinal))args.AddRange(["-setkey",k.Key+(k.Value.Length==0?"":" "+k.Value)]);return args;}
    /// <summary>
    /// Resolves without rate overrides to show the value a rate would inherit from modifiers; a
    /// missing key counts as 100 percent, or 0 for integer rates. Example: combat "hard" stores
    /// playerdamage 85, which is shown as "0.85배".
    /// </summary>
    public static string InheritedRate(ServerProfile p,WorldRate rate){decimal v=Resolve(p,false).Keys.TryGetValue(rate.Key,out var stored)?decimal.Parse(stored,CultureInfo.InvariantCulture):(rate.Integer?0:100);return((rate.Integer?v:v/100).ToString("0.##",CultureInfo.InvariantCulture))+(rate.Integer?" 단계":"배");}}
