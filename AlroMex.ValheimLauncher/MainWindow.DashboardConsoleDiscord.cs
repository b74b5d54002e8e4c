/*
 * Builds the live pages of the main window: the dashboard with server stats, invite code, quick
 * actions and key settings; the log terminal and console; connection settings with the firewall
 * and network checks; the Discord webhook page; and the world-modifier page. Most displayed values
 * are passed as delegates to LiveText, LiveButton or liveBindings instead of being read once, so
 * they can be evaluated again whenever the bindings run. Controls read and write the shared state
 * draft (Values, Flags, LogFilter) and act through R (Profile, Server, Mods, Discord). Log text
 * shown on screen or exported is built by LiveLogText, and exports pass through SupportRedact
 * before anything is written.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using AlroMex.ValheimLauncher.Core;
using AlroMex.ValheimLauncher.Models;
namespace AlroMex.ValheimLauncher;
public partial class MainWindow:Window
{
 /// <summary>
 /// Metric also registers a binding that copies the value into the tooltip, so a value cut off by
 /// the ellipsis can still be read in full. Uptime is formatted as days.hours:minutes:seconds; a
 /// server started 1 day, 2 h, 3 min and 4 s ago shows "01.02:03:04". A null player count shows "—
 /// / 10".
 /// </summary>
 UIElement LiveDashboardControls(){
  UIElement Metric(string label,Func<string> value){TextBlock text=LiveText(value,13,"#344D42",true);text.TextWrapping=TextWrapping.NoWrap;text.TextTrimming=TextTrimming.CharacterEllipsis;liveBindings.Add(()=>text.ToolTip=value());return Stack(T(label,11,"#7B847A"),Gap(4),text);}Grid stats=new();for(int i=0;i<3;i++)stats.ColumnDefinitions.Add(new());UIElement[] cells={Metric("가동 시간",()=>(R.Server.Snapshot.StartedAt is DateTimeOffset started)?(DateTimeOffset.Now-started).ToString(@"dd\.hh\:mm\:ss"):"—"),
   Metric("접속 인원",()=>$"{R.Server.Snapshot.Players?.ToString()??"—"} / 10"),Metric("현재 월드",()=>R.Profile.Get("world"))};
  // The three metric cells go into columns 0, 1 and 2 of the stats grid.
  for(int i=0;i<cells.Length;i++){Grid.SetColumn(cells[i],i);stats.Children.Add(cells[i]);}
  // The copy action throws with a readable message when no join code exists yet; the last argument
  // passes LiveButton a check on the same condition.
  var copy=LiveButton("초대코드 복사",()=>CopyText(R.Server.Snapshot.JoinCode?? throw new InvalidOperationException("접속 코드를 아직 확인하지 못했습니다.")),null,false,()=>R.Server.Snapshot.JoinCode!=null);
  AutomationProperties.SetAutomationId(copy,"dashboard-copy-code");
  // The cast assumes Toggle returns a Border for this key; any other element type would throw
  // InvalidCastException here.
  var publicToggle=(Border)Toggle("서버 목록 공개","public","");publicToggle.Height=37;publicToggle.Padding=new Thickness(12,0,12,0);publicToggle.VerticalAlignment=VerticalAlignment.Bottom;
  // Both footer lines are delegates over the draft flags, so they are worded from the unsaved
  // crossplay and public toggles rather than from the saved profile.
  return DashboardSurface(Stack(T("서버 관리",16,"#263F36",true),LiveServerIllustration(null,true),stats,Gap(12),Columns(Stack(
   T("초대코드",11,"#7B847A"),Gap(4),LiveText(()=>R.Server.Snapshot.JoinCode??"발급 대기",16,"#344D42",true)),
   Columns(copy,LiveButton("접속 안내",JoinLiveAsync),1,1),0.8,1.8),DashboardDivider(),T("빠른 작업",13,"#344D42",true),Gap(8),Matrix(3,
   LiveButton("서버 설치",()=>{Navigate("install");return Task.CompletedTask;}),LiveButton("월드 백업",()=>ConfirmLive("월드 백업","중지된 서버의 전체 저장 데이터를 백업합니다.",()=>R.BackupAsync("수동 백업")),null,true,null,true,true),
   LiveButton("게임 폴더",()=>OpenLocation(R.Profile.PathValue("install"))),LiveButton("▷ 서버 시작",StartLiveAsync,"Primary",false,()=>!R.Server.Running,true),
   LiveButton("□ 중지",()=>ConfirmLive("서버 중지","저장 후 서버를 안전 종료합니다.",()=>R.StopAsync()),"Danger",false,()=>R.Server.Running,true),
   LiveButton("↻ 재시작",()=>ConfirmLive("서버 재시작","현재 접속이 종료된 뒤 저장된 설정으로 다시 시작합니다.",()=>R.RestartAsync()),null,false,()=>R.Server.Running,true)),
   T("주요 환경 설정",13,"#344D42",true),Gap(8),Stack(Columns(Field("서버 이름","name"),Field("월드 이름","world"),1,1),Gap(9),Columns(SecretField("접속 비밀번호","password"),publicToggle,1,1)),Gap(8),
   LiveText(()=>(state.Flag("crossplay")?"코드 접속 · 크로스플레이":"Steam 직접 접속")+"   /   최대 10명",11,"#778078",false),Gap(4),
   LiveText(()=>state.Flag("public")?"공개 서버: 비밀번호 5자 이상 · 다음 서버 시작에 적용":"비공개 서버: 비밀번호 생략 가능 · 다음 서버 시작에 적용",10,"#858B81",false)));
 }
 /// <summary>
 /// Title and diagnostics button share the header grid's single cell; the button's right alignment
 /// keeps them apart. The log panel is built in compact mode.
 /// </summary>
 UIElement LiveDashboardTerminal(){Grid header=new();header.Children.Add(T("터미널 로그",16,"#263F36",true));var diagnostics=LiveButton("로그 · 진단",()=>{Navigate("console");return Task.CompletedTask;});diagnostics.HorizontalAlignment=HorizontalAlignment.Right;diagnostics.Padding=new Thickness(12,4,12,4);header.Children.Add(diagnostics);return DashboardSurface(Stack(header,Gap(10),LiveLogPanel(396,true)));}
 /// <summary>
 /// The settings and the button's action both use the profile clone taken when the dialog opens, so
 /// the port shown and the port configured come from the same snapshot. The method itself finishes
 /// at once; the firewall work starts only from the dialog's button.
 /// </summary>
 Task ShowFirewallSetupAsync()
 {var profile=R.Profile.Clone();var settings=FirewallSettings.FromProfile(profile);
  // Without an installed server there is no program to allow, so only a notice is shown.
  if(!SteamInstaller.IsInstalled(profile.PathValue("install"))){ShowDialog("서버 설치 필요","서버를 먼저 설치한 뒤 UDP 방화벽을 허용해 주세요.",null,"확인",null,580);return Task.CompletedTask;}
  ShowDialog("설치 후 연결 준비 · UDP 방화벽","아래 버튼을 누르면 Windows 관리자 권한 승인이 표시됩니다.",Stack(
   Pair("허용 포트","UDP "+settings.Ports),Pair("방향 · 네트워크","수신 · 개인 / 공용 / 도메인"),Gap(10),
   T("허용할 서버 프로그램",13,"#354F45",true),Code(settings.Program),Gap(12),
   Info("저장된 서버 설정의 포트에 맞춰 Windows 방화벽 허용 규칙을 만듭니다. 다른 프로그램과 포트를 모두 개방하지 않습니다."),
   Gap(10),Info("코드 접속에는 공유기 포트포워딩이 필요 없습니다. Steam 직접 접속은 공유기 설정이 별도로 필요할 수 있습니다."),
   Gap(12),LiveButton("UDP 방화벽 허용",async()=>{await ConfigureFirewallAsync(profile);ToastMessage("UDP "+settings.Ports+" 방화벽 규칙을 준비했습니다.");},"Primary")),"나중에",null,580);return Task.CompletedTask;}
 UIElement FirewallInstallStep()=>Card("설치 후 · UDP 방화벽 허용","Windows 방화벽에 서버 통신 규칙을 추가합니다.",Stack(Info("서버 설치를 마친 뒤 한 번 실행하세요. 서버 포트나 설치 폴더를 바꾸면 설정을 저장한 후 다시 적용해 주세요."),Gap(10),LiveButton("UDP 방화벽 설정",ShowFirewallSetupAsync)),"\uE8A5");
 UIElement LiveConnectionSettings()
 {
  return Card("접속 방식 · 진단","기본값: 코드 접속",Stack(Toggle("코드 접속 · 크로스플레이","crossplay","Steam과 다른 플랫폼 · PlayFab 릴레이"),Gap(12),
   Matrix(2,Field("내부 UDP 포트","port","기본 2456 및 +1"),Field("서버 인스턴스 ID","instanceid")),LiveButton("연결 설정 저장",SaveLiveAsync,"Primary",false,null,true,true),Gap(12),
   Info("크로스플레이를 끄면 Steam 직접 접속으로 바뀝니다. 직접 접속의 외부 통신은 별도의 공유기·방화벽 설정이 필요할 수 있습니다.",true),
   Gap(12),Actions(LiveButton("연결 진단",NetworkReportAsync,null,false,null,true),LiveButton("접속 문제 안내",()=>Detail("접속 확인","1. 서버 로그에서 Game server connected와 현재 접속 코드를 확인하세요.\n2. 친구도 같은 게임 버전으로 실행해야 합니다.\n3. 코드 접속에서는 로컬 IP·127.0.0.1 대신 코드를 사용하세요.\n4. Windows 방화벽에서 valheim_server.exe 통신을 허용하세요.\n5. VPN·보안 프로그램이 릴레이 통신을 막는지 확인하세요."),null,false,null,true),LiveButton("UDP 방화벽 허용",ShowFirewallSetupAsync),LiveButton("Windows 방화벽",()=>{Process.Start(new ProcessStartInfo("control.exe"){Arguments="/name Microsoft.WindowsFirewall",UseShellExecute=true});return Task.CompletedTask;},null,false,null,true))),"\uE8A5");}
 string InviteText()=>R.Profile.Get("name")+" · Valheim\n접속 코드: "+(R.Server.Snapshot.JoinCode??throw new InvalidOperationException("현재 접속 코드가 없습니다. 서버 준비 상태를 확인하세요."))+"\n게임 참가 → 서버 추가 → 코드 입력\n서버 비밀번호는 별도로 전달받으세요.";
 /// <summary>
 /// The crossplay flag defaults to true here, so a profile without the flag gets the join-code
 /// dialog; only an explicit false shows the Steam direct-connect text with the saved port.
 /// </summary>
 Task JoinLiveAsync()
 {if(!R.Profile.Flag("crossplay",true))return Detail("Steam 직접 접속","게임 참가 → 서버 추가에서 서버 주소와 UDP 포트를 입력하세요.\n포트: "+R.Profile.Get("port")+"\n외부 주소는 서버가 있는 네트워크의 주소를 사용하세요.");
  // When no code exists the code box shows a waiting text, while InviteText would throw for the
  // same state.
  ShowDialog("친구 초대","게임 참가 → 서버 추가 → 접속 코드 → 비밀번호",Stack(Code(R.Server.Snapshot.JoinCode??"서버 준비 후 현재 접속 코드가 표시됩니다."),Gap(12),LiveButton("초대 문구 복사",()=>CopyText(InviteText()),null,false,()=>R.Server.Snapshot.JoinCode!=null,true)),"확인",null,580);return Task.CompletedTask;}
 /// <summary>
 /// WaitAsync stops waiting after 5 seconds but does not stop the lookup itself; the resulting
 /// TimeoutException, like any other failure, is caught and shown as "실패 · " plus its message.
 /// </summary>
 async Task NetworkReportAsync(){string dns;try{dns=(await Dns.GetHostAddressesAsync("store.steampowered.com").WaitAsync(TimeSpan.FromSeconds(5))).Length>0?"성공":"응답 없음";}catch(Exception ex){dns="실패 · "+ex.Message;}
  // The upper bound 65534 leaves room for port+1; with port 2456 the report checks 2456 and 2457.
  // Only local active UDP listeners are examined, which says nothing about reachability from
  // outside.
  int port=ConfigurationValidation.Number(Draft(),"port",1024,65534);var udp=System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();
  // The report appends the messages of at most the last six WARN or ERROR log entries.
  await Detail("연결 진단","현재 서버: "+R.Server.Snapshot.State+"\n코드: "+(R.Server.Snapshot.JoinCode??"없음")+"\nSteam DNS: "+dns+"\nUDP "+port+": "+(udp.Any(p=>p.Port==port)?"사용 중":"미사용")+"\nUDP "+(port+1)+": "+(udp.Any(p=>p.Port==port+1)?"사용 중":"미사용")+"\n\nUDP 바인딩 확인은 외부에서 접속할 수 있다는 보장이 아닙니다. 친구가 게임에서 코드로 접속하여 최종 확인하세요.\n\n"+string.Join("\n",R.Server.Logs.Where(l=>l.Level=="WARN"||l.Level=="ERROR").TakeLast(6).Select(l=>l.Message)));}
 UIElement LiveDiscord()
 {PageMeta("실제 Discord Webhook · 비밀 URL은 Windows 계정으로 암호화",LiveButton("메시지 미리보기",()=>Detail("메시지 미리보기 · 전송 없음",DiscordPreview()),null,false,null,true),LiveButton("연동 설정 저장",SaveLiveAsync,"Primary",true,null,true));
  // The test action saves the draft first so the send uses the saved webhook, and the toast
  // appears only when the send returns without an exception. Disconnect blanks the webhook value
  // in the draft and then saves.
  return Columns(Card("디스코드 연결","DISCORD WEBHOOK",Stack(SecretField("Webhook URL","webhook","discord.com/api/webhooks/…"),Gap(12),Field("알림 표시 이름","discordName"),Gap(14),
   Actions(LiveButton("테스트 메시지 보내기",async()=>{await SaveLiveAsync();await R.ExecuteProAsync("Discord 테스트 전송",async ct=>await R.Discord.SendAsync(R.Profile,DiscordPreview(),ct));ToastMessage("테스트 메시지를 전송했습니다.");},"Primary",true,null,true),LiveButton("연결 해제",()=>ConfirmLive("디스코드 연결 해제","저장된 Webhook URL을 지웁니다.",async()=>{state.Values["webhook"]="";await SaveLiveAsync();}),null,true,null,true)),Gap(18),
   Info("선택한 이벤트만 전송합니다. 메시지에는 비밀번호·접속 코드·플레이어 ID를 넣지 않습니다.")),"\uE8A5"),
   Card("알림 이벤트","NOTIFICATIONS",Stack(Matrix(2,Toggle("서버 시작","notifyStart"),Toggle("서버 중지","notifyStop"),Toggle("접속 인원 변화","notifyJoin"),Toggle("백업 완료","notifyBackup"),Toggle("서버 오류","notifyError"),Toggle("예약 완료","scheduledNotify")),Gap(12),
   Box(Stack(T("T2 VALHEIM",13,"#D2B17D",true),Gap(12),LiveText(()=>"월드: "+R.Profile.Get("world"),18,"#E7EDD9",true),Gap(12),LiveText(()=>"상태: "+R.Server.Snapshot.State,14,"#B2C7B8",false)),"#1E3737",20)),"\uE8A5"),1,1);}
 /// <summary>
 /// The preview button and the test send both use this text, so what is previewed is what is sent.
 /// </summary>
 string DiscordPreview()=>"T2 Valheim 연결 테스트\n월드: "+R.Profile.Get("world")+"\n서버 상태: "+R.Server.Snapshot.State;
 UIElement LiveConsole()
 {PageMeta("서버 출력 · 작업 기록 · 비밀값 마스킹",LiveButton("로그 내보내기",ExportLiveLogs,null,false,null,true),LiveButton("진단 리포트",ExportDiagnosticsAsync,"Primary",false,null,true));
  return Stack(Card("서버 콘솔","LIVE OUTPUT",LiveLogPanel(315),"\uE756"),Gap(18),Card("진단 · 문제 해결","TROUBLESHOOTING",Matrix(4,LiveButton("접속 진단",NetworkReportAsync,null,false,null,true),LiveButton("설치 파일 검사",()=>{Navigate("install");return Task.CompletedTask;}),LiveButton("월드 · 경로 확인",()=>Detail("경로 확인",PathsReport(R.Profile)),null,false,null,true),LiveButton("모드 진단",()=>Detail("모드 진단",R.Mods.Diagnose(R.Profile)),null,false,null,true)),"\uE8A5"));}
 UIElement LiveLogPanel(double height,bool compact=false)
 {ComboBox filter=new(){ItemsSource=new[]{"전체","INFO","WARN","ERROR","LOG","INSTALL"},SelectedItem=state.LogFilter};
  // The state comparison skips a refresh when the selection already matches the stored filter.
  filter.SelectionChanged+=(_,_)=>{if(filter.SelectedItem is string value&&state.LogFilter!=value){state.LogFilter=value;RefreshLive();}};
  // In compact mode a search edit only reruns the live bindings; the full view calls RefreshLive.
  TextBox search=Input("logSearch");search.TextChanged+=(_,_)=>{if(compact)ApplyLiveBindings();else RefreshLive();};
  TextBox text=new(){IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.NoWrap,FontFamily=new("Consolas"),FontSize=12,Background=B("#14292D"),Foreground=B("#BAD1BD"),BorderThickness=new(0),Padding=new(12),VerticalContentAlignment=VerticalAlignment.Top,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,Height=height};
  AutomationProperties.SetAutomationId(text,"live-log-output");
  // The text box scrolls to the end once loaded, and a binding keeps its text current through
  // RefreshLiveLogText. The follow checkbox starts from followLiveLogs and switches following on
  // or off through its Checked and Unchecked events.
  text.Loaded+=(_,_)=>text.ScrollToEnd();liveBindings.Add(()=>RefreshLiveLogText(text));CheckBox auto=new(){Style=(Style)FindResource("Toggle"),IsChecked=followLiveLogs};AutomationProperties.SetAutomationId(auto,"follow-live-logs");AutomationProperties.SetName(auto,"새 로그 자동 스크롤");auto.Checked+=(_,_)=>FollowLiveLogs(text);auto.Unchecked+=(_,_)=>StopFollowingLiveLogs();UIElement follow=Box(Columns(T(compact?"자동 스크롤":"새 로그 자동 스크롤",compact?12:13,"#243239"),auto,compact?3:4,1),"#F2F5EF",compact?7:13);Button cancel=Btn("진행 중 작업 취소",CancelLiveLogOperation,"Danger");liveBindings.Add(()=>UpdateLiveLogCancel(cancel));Button clear=LiveButton("화면 비우기",ClearLiveLogs);
  // The placeholder lies over the search box in the same grid cell and ignores hit testing, so
  // clicks reach the box underneath; a second TextChanged handler updates it as text changes.
  if(compact){TextBlock? placeholder=null;cancel.Content="작업 취소";Grid queryField=new();queryField.Children.Add(search);placeholder=T("로그 검색",12,"#858B81");placeholder.Margin=new Thickness(11,0,0,0);placeholder.IsHitTestVisible=false;UpdateLogSearchPlaceholder(search,placeholder);search.TextChanged+=(_,_)=>UpdateLogSearchPlaceholder(search,placeholder!);queryField.Children.Add(placeholder);AutomationProperties.SetName(search,"로그 검색");return Stack(Columns(filter,queryField),Gap(8),text,Gap(8),Columns(follow,Actions(cancel,clear),0.8,1.2));}
  return Stack(Matrix(2,filter,search),text,Gap(12),Columns(follow,Actions(cancel,clear)));}
 /// <summary>
 /// A line is kept when the filter is "전체" or equals the entry's level, and its message contains
 /// the search text ignoring case. Each line reads like "14:05:09 [WARN] message".
 /// </summary>
 string LiveLogText()=>string.Join("\n",R.Server.Logs.Where(l=>(state.LogFilter=="전체"||l.Level==state.LogFilter)&&l.Message.Contains(state.Get("logSearch"),StringComparison.OrdinalIgnoreCase)).Select(l=>$"{l.Time:HH:mm:ss} [{l.Level}] {l.Message}"));
 /// <summary>
 /// The steps run in order: R.Redact first, then the user profile path becomes %USERPROFILE%, then
 /// player IDs, dotted IPv4 addresses, join-code digits and quoted network or custom IDs are
 /// replaced. For example "join code 123456" becomes "join code [숨김]". The IP pattern matches any
 /// four groups of one to three digits.
 /// </summary>
 string SupportRedact(string value)
 {
  value=R.Redact(value).Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"%USERPROFILE%",StringComparison.OrdinalIgnoreCase);
  value=Regex.Replace(value,@"\b(?:Steam|PlayFab|Xbox|PSN)_[A-Za-z0-9:-]+\b","[플레이어 ID 숨김]",RegexOptions.IgnoreCase);
  value=Regex.Replace(value,@"\b(?:\d{1,3}\.){3}\d{1,3}\b","[IP 숨김]");
  value=Regex.Replace(value,@"(?i)(join code\s+)\d+","$1[숨김]");
  value=Regex.Replace(value,@"(?i)(network|custom ID set to)\s+""[^""]+""","$1 [연결 식별자 숨김]");
  return value;
 }
 /// <summary>
 /// Exports the log as currently filtered and searched, not the full log. A cancelled save dialog
 /// writes nothing.
 /// </summary>
 async Task ExportLiveLogs()
 {var file=SaveFile("Valheim-logs.txt","로그|*.txt");if(file!=null)await File.WriteAllTextAsync(file,SupportRedact(LiveLogText()));}
 /// <summary>
 /// A failing PathsReport is recorded in the text instead of aborting the export; the mod diagnosis
 /// and the last 100 log entries, timestamped in round-trip format, follow. The toast appears only
 /// after the file is written.
 /// </summary>
 async Task ExportDiagnosticsAsync()
 {string diagnostics="T2 Valheim 1.0\nWindows: "+Environment.OSVersion+"\n서버: "+R.Server.Snapshot.State+"\n설치 빌드: "+SteamInstaller.InstalledBuild(R.Profile.PathValue("install"))+"\n\n";
  try{diagnostics+=PathsReport(R.Profile);}catch(Exception ex){diagnostics+="설정 점검 실패: "+ex.Message;}
  diagnostics+="\n\n모드\n"+R.Mods.Diagnose(R.Profile)+"\n\n최근 로그\n"+string.Join("\n",R.Server.Logs.TakeLast(100).Select(l=>$"{l.Time:O} [{l.Level}] {l.Message}"));
  var file=SaveFile("Valheim-diagnostics.txt","진단 TXT|*.txt");if(file!=null){await File.WriteAllTextAsync(file,SupportRedact(diagnostics));ToastMessage("비밀값·플레이어 ID·IP를 가린 진단 파일을 저장했습니다.");}}
 /// <summary>
 /// The same host is given to RenderWorldOptions and to the reset action, so resetting can redraw
 /// the page in place.
 /// </summary>
 UIElement LiveModifiers()
 {var host=new ContentControl();
  PageMeta("프리셋 · 플레이 규칙 · 고급 배율 / 저장 후 다음 서버 시작에 적용",LiveButton("기본값",()=>ConfirmLive("기본값으로 되돌리기","초대코드·서버 이름·비밀번호는 유지하고 나머지 설정을 초기화합니다.",()=>ResetWorldPreset(host)),null,true,null,false,true),LiveButton("설정 저장",SaveLiveAsync,"Primary",true,null,true,true));
  RenderWorldOptions(host);
  return host;}
}
