/*
 * Event handlers and view builders for the window's live log viewer, world options editor, mod
 * list, mod loader install page and cleanup of an older mod setup. They share the window's state:
 * the followLiveLogs flag, the advancedWorldExpanded flag, and the state.Values and state.Flags
 * dictionaries that hold edited settings and mod filters. World edits take a Draft() snapshot,
 * pass it through WorldOptions, write the chosen values back into state and usually rebuild the
 * whole view. Long-running mod work goes through R.MutateProAsync, and R.Busy and R.Server.Running
 * decide which buttons and status texts are live.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using AlroMex.ValheimLauncher.Core;

namespace AlroMex.ValheimLauncher;
public partial class MainWindow:Window{
  // Live log view.
  void ScrollLiveLogs(TextBox text,double? preservedOffset=null){
    // The scroll is queued at Loaded priority so it runs after the layout pass for the new text;
    // an offset applied earlier would be measured against the old content.
    Dispatcher.BeginInvoke(DispatcherPriority.Loaded,(Action)(()=>{
      if(!text.IsLoaded)
        return; // Dialog replaced while the view was queued.
      if(followLiveLogs){
        text.ScrollToEnd();
        return;
      }
      // When the view is not following and no offset was captured, the scroll position is left as
      // it is.
      if(preservedOffset is {} oldOffset)
        text.ScrollToVerticalOffset(oldOffset);
    }));
  }
  void RefreshLiveLogText(TextBox text){
    var full=LiveLogText();
    // Skipping identical text keeps the scroll position and caret from being reset on every
    // refresh.
    if(text.Text==full)
      return;
    // The offset is read before Text is replaced, because replacing the text resets the scroll;
    // ScrollLiveLogs restores it unless the view is following.
    var offset=text.VerticalOffset;
    text.Text=full;
    ScrollLiveLogs(text,offset);
  }
  void FollowLiveLogs(TextBox text){
    // Following stays on until StopFollowingLiveLogs clears it, so every later refresh jumps to
    // the end.
    followLiveLogs=true;
    ScrollLiveLogs(text);
  }
  void StopFollowingLiveLogs()=>followLiveLogs=false;
  void CancelLiveLogOperation()=>R.CancelOperation();
  void UpdateLiveLogCancel(Button cancel)=>cancel.IsEnabled=R.Busy;
  Task ClearLiveLogs(){
    R.Server.ClearLogs();
    return Task.CompletedTask;
  }
  void UpdateLogSearchPlaceholder(TextBox search,TextBlock placeholder)
    =>placeholder.Visibility=search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;

  // World options.
  void ApplyWorldPreset(ContentControl host,string id){
    var draft=Draft();
    WorldOptions.ApplyPreset(draft,id);
    // State is emptied and refilled from the draft, so it ends up holding exactly the draft's
    // values and flags once the preset has been applied.
    state.Values.Clear();
    foreach(var pair in draft.Values)
      state.Values[pair.Key]=pair.Value;
    state.Flags.Clear();
    foreach(var flag in draft.Flags)
      state.Flags[flag.Key]=flag.Value;
    RenderWorldOptions(host);
  }
  Task ResetWorldPreset(ContentControl host){
    ApplyWorldPreset(host,"Normal");
    return Task.CompletedTask;
  }
  void RenderWorldOptions(ContentControl host){
    var draft=Draft();
    // Rendering resolves with false; Validate resolves with true, which can throw
    // InvalidDataException, and shows that message instead of failing the render.
    var resolved=WorldOptions.Resolve(draft,false);
    var preset=WorldSelect("프리셋","preset",WorldOptions.Presets,draft.Get("preset","Normal"),id=>ApplyWorldPreset(host,id));
    var presetCard=Card("플레이 프리셋","WORLD PRESET",Stack(preset,Gap(14),Info("프리셋을 바꾸면 개별 설정과 고급 배율도 초기화됩니다. 아래에서 원하는 항목만 다시 조정하세요.",false),Gap(10),
      LiveButton("서버 실행 전체 명령어 확인",CommandLive,null,false,null,false,false)),"\uE8A5");
    var rulesCard=Card("플레이 규칙","WORLD RULES",Matrix(2,WorldOptions.Rules.Select(Rule).ToArray<UIElement>()),"\uE8A5");
    var modifiersCard=Card("상세 난이도 · 배율","프리셋 따름은 현재 값을 표시합니다. 보통을 직접 선택하면 해당 항목만 기본으로 돌아갑니다.",Matrix(3,WorldOptions.Modifiers.Select(Modifier).ToArray<UIElement>()),"\uE8A5");
    var validation=T("",12,"#B14732",false);
    AutomationProperties.SetAutomationId(validation,"world-validation");
    var rates=WorldOptions.Rates.Select(Rate).ToArray<UIElement>();
    var advanced=new Expander{Header="고급 환경 배율 · 17개 항목",IsExpanded=advancedWorldExpanded,FontSize=14,Foreground=B("#354941"),Padding=new Thickness(14),Background=B("#F8F6EE"),BorderBrush=B("#B0A788"),BorderThickness=new Thickness(1),
      Content=Stack(Gap(12),Info("빈칸은 위 설정을 따릅니다. 숫자를 입력하면 해당 항목에 우선 적용됩니다. 소수점은 .을 사용하세요. 입력 범위는 구동기의 제한이며, 월드 레벨은 일반 난이도와 다른 고급 설정입니다.",false),Gap(14),Matrix(3,rates),validation,Gap(8),
        Btn("고급 배율 초기화",()=>ResetWorldRates(host),null,"reset-world-rates"))};
    AutomationProperties.SetAutomationId(advanced,"advanced-world-options");
    // RenderWorldOptions rebuilds every control, so the expander's open state is kept in a field
    // to survive each re-render.
    advanced.Expanded+=(_,_)=>advancedWorldExpanded=true;
    advanced.Collapsed+=(_,_)=>advancedWorldExpanded=false;
    // Validation runs once at build time so values that are already invalid show their message
    // before any edit.
    Validate();
    host.Content=Stack(Columns(presetCard,rulesCard,0.85,1.15),Gap(12),modifiersCard,Gap(12),advanced);

    UIElement Rule(WorldRule rule){
      var grid=new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
      grid.Children.Add(Stack(T(rule.Label,13,"#354941",true),T(rule.Hint,10,"#879286",false)));
      var toggle=new CheckBox{Style=(Style)FindResource("Toggle"),IsChecked=resolved.Rules[rule.Key],Margin=new Thickness(10,0,0,0)};
      GuardServerSetting(toggle,"rule."+rule.Key);
      AutomationProperties.SetName(toggle,rule.Label);
      AutomationProperties.SetAutomationId(toggle,"toggle-"+rule.Key);
      // Toggles store "on" or "off" strings under "rule." plus the key and do not re-render.
      toggle.Checked+=(_,_)=>state.Values["rule."+rule.Key]="on";
      toggle.Unchecked+=(_,_)=>state.Values["rule."+rule.Key]="off";
      Grid.SetColumn(toggle,1);
      grid.Children.Add(toggle);
      return Box(grid,"#F2F5EF",10);
    }
    UIElement Modifier(WorldModifier m){
      // Single throws unless exactly one choice matches the preset's value for this key. Example:
      // with no preset set, "Normal" is used, and its value's label is shown in the first choice.
      var presetLabel=m.Choices.Single(c=>c.Id==WorldOptions.PresetValue(draft.Get("preset","Normal"),m.Key)).Label;
      // The extra first choice stands for following the preset; draft.Get returns its id when the
      // key is unset, so it starts out selected.
      WorldChoice[] choices=[new WorldChoice("기본값","프리셋 따름 · "+presetLabel),..m.Choices];
      // Each modifier change re-renders the whole view, so the preset labels and inherited rate
      // hints pick up the new value.
      return WorldSelect(m.Label,m.Key,choices,draft.Get(m.Key,"기본값"),value=>{
        state.Values[m.Key]=value;
        RenderWorldOptions(host);
      });
    }
    void Validate(){
      try{
        WorldOptions.Resolve(Draft(),true);
        validation.Text="";
      }catch(InvalidDataException e){
        validation.Text=e.Message;
      }
    }
    UIElement Rate(WorldRate rate){
      var input=Input("rate."+rate.Key,null);
      AutomationProperties.SetName(input,rate.Label);
      // Rate inputs only revalidate while typing and never re-render, which keeps focus inside the
      // text box.
      input.TextChanged+=(_,_)=>Validate();
      // Invariant culture keeps "." as the decimal sign. Example: Min 0.5 and Max 2 on a
      // non-integer rate give "0.5~2" followed by the multiplier suffix.
      var range=rate.Min.ToString(CultureInfo.InvariantCulture)+"~"+rate.Max.ToString(CultureInfo.InvariantCulture)+(rate.Integer?" 정수":"배");
      return FieldShell(rate.Label+(rate.Integer?" · 단계":" · 배"),input,"비워 두면 "+WorldOptions.InheritedRate(draft,rate)+" / "+range+"\n"+rate.Hint);
    }
  }
  void ResetWorldRates(ContentControl host){
    // A true result means editing must stop, so no rate is cleared.
    if(StopEditIfRunning())
      return;
    foreach(var rate in WorldOptions.Rates)
      state.Values.Remove("rate."+rate.Key);
    RenderWorldOptions(host);
  }

  // Mod list.
  void FilterMods(TextBox search,ComboBox filter,List<(ModPackage Mod,string? Warning,UIElement Card)> entries,Border empty){
    // The search text and filter are saved in state so a rebuilt list can restore them.
    state.Values["modSearch"]=search.Text;
    state.Values["modFilter"]=filter.SelectedItem as string??"전체";
    var visible=0;
    foreach(var (mod,warning,card) in entries){
      // The search is trimmed, so blank input matches every name because Contains of an empty
      // string is true. Any filter label other than the three listed shows every mod.
      var shown=mod.Name.Contains(search.Text.Trim(),StringComparison.OrdinalIgnoreCase) && state.Get("modFilter","") switch{
        "켜짐"=>mod.Enabled,
        "꺼짐"=>!mod.Enabled,
        "준비 필요"=>warning!=null,
        _=>true};
      card.Visibility=shown?Visibility.Visible:Visibility.Collapsed;
      if(shown)
        visible++;
    }
    // The empty notice shows whenever no card is visible, including when the list has no entries.
    empty.Visibility=visible==0?Visibility.Visible:Visibility.Collapsed;
  }
  void BindModFilter(TextBox search,ComboBox filter,List<(ModPackage Mod,string? Warning,UIElement Card)> entries,Border empty){
    // Binding does not run the filter once, so the current search applies only after the first
    // change.
    search.TextChanged+=(_,_)=>FilterMods(search,filter,entries,empty);
    filter.SelectionChanged+=(_,_)=>FilterMods(search,filter,entries,empty);
  }
  UIElement[] ModConfigRow(string file)=>[
    T(Path.GetRelativePath(Path.Combine(R.Profile.PathValue("install"),"BepInEx","config"),file),13,"#243239",false),
    LiveButton("내용 편집",()=>EditModConfig(file),null,true,null,true,true)];
  Task ConfirmDisableAllMods()
    =>ConfirmLive("모드 모두 끄기","BepInEx와 등록된 모드를 모두 끕니다. 모드 파일과 설정은 보관하며 목록에서 다시 켤 수 있습니다. 수동 설치한 모드가 있으면 작업을 중단합니다.",
      ()=>R.MutateProAsync("모드 모두 끄기",ct=>R.Mods.DisableAllAsync(R.Profile,ct),true));
  Task OpenBepInExFolder()=>OpenLocation(Path.Combine(R.Profile.PathValue("install"),"BepInEx"));
  Task DiagnoseMods()=>Detail("모드 구성 확인",R.Mods.Diagnose(R.Profile));
  Task ToggleModOrShowDetails(ModPackage package,string? issue){
    // An enabled mod can always be switched off, and a disabled one is switched on only when it
    // has no issue; otherwise its details open instead.
    if(package.Enabled||issue==null)
      return R.MutateProAsync("모드 "+(package.Enabled?"끄기":"켜기"),ct=>R.Mods.SetEnabledAsync(R.Profile,package,!package.Enabled,ct),true);
    return ShowModDetails(package);
  }

  // BepInEx installation.
  void OpenThunderstoreClick(object sender,RoutedEventArgs e)=>UiAsync(()=>OpenUrl("https://thunderstore.io/c/valheim/"),false,false);
  void OpenBepInExDownloadClick(object sender,RoutedEventArgs e)=>UiAsync(()=>OpenUrl(BepInExDownloadUrl),false,false);
  void ShowBepInExHelpClick(object sender,RoutedEventArgs e)=>UiAsync(ShowBepInExHelp,false,false);
  void SelectBepInExZipClick(object sender,RoutedEventArgs e){
    if(!StopEditIfRunning())
      UiAsync(InstallModsLive,true,true);
  }
  void UpdateBepInExSelect(Button select)=>select.IsEnabled=!R.Busy;
  Task OpenInstallPage(){
    Navigate("install");
    return Task.CompletedTask;
  }
  void UpdateBepInExStatus(TextBlock status,bool installed){
    // Status checks run in order: a running server first, then a missing install, then a busy job,
    // then ready.
    status.Text=R.Server.Running?"서버 실행 중 · 먼저 서버를 종료해 주세요":!installed?"서버 설치 후 이용할 수 있습니다":R.Busy?"작업 진행 중 · 잠시 기다려 주세요":"서버 중지됨 · 지금 설치할 수 있습니다";
    status.Foreground=B(R.Server.Running?"#976633":"#68766B");
  }

  // Cleanup of an existing mod setup.
  void StartModCleanup(Func<CancellationToken,Task<string>> cleanup){
    HideDialog();
    UiAsync(()=>CleanupModsLive(cleanup),true,true);
  }
  async Task CleanupModsLive(Func<CancellationToken,Task<string>> cleanup){
    // archive stays empty unless the cleanup delegate completes and returns a folder path.
    var archive="";
    await R.MutateProAsync("기존 모드 정리",async ct=>archive=await cleanup(ct),true);
    Navigate("mods");
    ShowDialog("기존 모드 정리 완료","이제 BepInEx ZIP을 다시 선택해 설치할 수 있습니다.",Stack(
      Info("정리한 원본과 이전 모드 목록은 아래 폴더에 보관했습니다.",false),Gap(10),Code(archive),Gap(12),
      Actions(LiveButton("원본 보관 폴더",()=>OpenLocation(archive),null,false,null,false,false),
        LiveButton("ZIP 파일 선택",SelectModsZipAfterCleanup,"Primary",true,null,true,true))),"확인",null,580);
  }
  async Task SelectModsZipAfterCleanup(){
    // The cleanup dialog is closed before the install flow starts its own UI.
    HideDialog();
    await InstallModsLive();
  }
}
