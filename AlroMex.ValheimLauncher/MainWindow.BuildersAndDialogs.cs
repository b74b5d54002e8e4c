/*
 * Builds the launcher window's UI in code and drives its mock server session. Builders such as
 * FieldShell, Select, Toggle, Pair, Table and Badge assemble controls, and their inputs write
 * straight back into the shared state object, so pages rebuilt later read the edited values.
 * Navigate picks a page, replacing PageHost content and the header actions that PageMeta fills.
 * Start, stop and restart go through Confirm, which changes state only after the modal's confirm
 * button, then rebuilds the current page and shows a toast. SettingsError and CommandPreview read
 * the same state to validate settings and to render a display-only launch line.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AlroMex.ValheimLauncher.Models;
using AlroMex.ValheimLauncher.Core;

namespace AlroMex.ValheimLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stacks a label, the input and an optional hint. An empty hint adds no hint element and no
    /// top margin, so the input ends the stack.
    /// </summary>
    FrameworkElement FieldShell(string title, UIElement input, string hint = "") {
        var label = T(title,12,"#5D6B65",true);label.Margin=new Thickness(0,0,0,7);
        var help = T(hint,10,"#8B9389",false);help.Margin=new Thickness(0,hint.Length==0?0:5,0,0);
        return hint.Length == 0 ? Stack(label,input) : Stack(label,input,help);
    }
    /// <summary>
    /// values must hold at least one entry, since values[0] is the fallback. If the stored value is
    /// not among values, the index is forced to 0. SelectionChanged is subscribed only after that,
    /// so the fallback is not written back to state until the user picks an item.
    /// </summary>
    FrameworkElement Select(string title,string key,params string[] values) {
        var combo = new ComboBox{ItemsSource=values,SelectedItem=state.Get(key,values[0])};if(combo.SelectedIndex==-1)combo.SelectedIndex=0;AutomationProperties.SetName(combo,title);AutomationProperties.SetAutomationId(combo,"field-"+key);combo.SelectionChanged+=(_,_)=>state.Values[key]=(string)combo.SelectedItem!;GuardServerSetting(combo,key);return FieldShell(title,combo);
    }
    /// <summary>
    /// The label column stretches and the checkbox column sizes to its content, which keeps the
    /// switch at the right edge. Checked and Unchecked each write the flag, so state follows the
    /// control in both directions.
    /// </summary>
    FrameworkElement Toggle(string title,string key,string hint="") {
        var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        var text=Stack(T(title,13,"#354941",true));if(hint.Length>0)text.Children.Add(T(hint,10,"#879286",false));text.VerticalAlignment=VerticalAlignment.Center;grid.Children.Add(text);
        var check=new CheckBox{Style=(Style)FindResource("Toggle"),IsChecked=state.Flag(key)};Grid.SetColumn(check,1);grid.Children.Add(check);AutomationProperties.SetName(check,title);AutomationProperties.SetAutomationId(check,"toggle-"+key);check.Checked+=(_,_)=>state.Flags[key]=true;check.Unchecked+=(_,_)=>state.Flags[key]=false;GuardServerSetting(grid,key);return Box(grid,"#F2F5EF",13);
    }
    static Grid Pair(string label,string value,string color="#3C5148") {
        var grid=new Grid{Margin=new Thickness(0,6,0,6)};grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});grid.Children.Add(T(label,13,"#7B867D",false));var txt=T(value,14,color,true);Grid.SetColumn(txt,1);grid.Children.Add(txt);return grid;
    }
    /// <summary>
    /// Column widths are star-proportional and default to 1 each. When widths is given it needs an
    /// entry for every header, and every row array needs at least headers.Length elements. The
    /// header takes row 0 at a fixed height of 37, and data rows start at 1 with automatic height.
    /// </summary>
    static Border Table(string[] headers,IEnumerable<UIElement[]> rows,double[]? widths=null) {
        var grid=new Grid();for(int i=0;i<headers.Length;i++)grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(widths?[i] ?? 1,GridUnitType.Star)});grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(37)});
        for(int i=0;i<headers.Length;i++){var h=new Border{Background=B("#E5E8DD"),BorderBrush=B("#B5AE90"),BorderThickness=new Thickness(0,0,0,1),Padding=new Thickness(12,8,8,8),Child=T(headers[i],11,"#57664E",true)};Grid.SetColumn(h,i);grid.Children.Add(h);} int r=1;
        // r is the grid row index, so the first data row (r=1) is transparent and the second (r=2)
        // is tinted, which gives alternating stripes.
        foreach(var row in rows){grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});for(int i=0;i<headers.Length;i++){var c=new Border{Background=r%2==0?B("#50E4E7D9"):Brushes.Transparent,Padding=new Thickness(12,13,8,13),BorderBrush=B("#DEDFD0"),BorderThickness=new Thickness(0,0,0,1),Child=row[i]};Grid.SetRow(c,r);Grid.SetColumn(c,i);grid.Children.Add(c);}r++;}
        return new Border{Child=grid,CornerRadius=new CornerRadius(4),ClipToBounds=true};
    }
    static FrameworkElement Badge(string text,bool good=true) => new Border{Child=T(text,10,good?"#427257":"#95713C",true),Background=B(good?"#EAF2E5":"#F6EDDC"),CornerRadius=new CornerRadius(4),Padding=new Thickness(8,5,8,5),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center};
    void Navigate(string id) {
        // If the page's radio is not yet checked, this only checks it and returns without
        // rendering. The page is built only on a call where the radio is already checked, or where
        // the id has no radio, in which case every radio is cleared.
        page=id;if(navigation.TryGetValue(id,out var item)){ if(item.IsChecked != true){item.IsChecked=true;return;}}else foreach(var radio in navigation.Values)radio.IsChecked=false;
        // pages.First throws for an id that is missing from pages, before any content changes. The
        // action area is emptied so each page adds only its own buttons.
        PageTitle.Text=pages.First(p=>p.Key==id).Title;PageActions.Children.Clear();
        // With a runtime, live bindings are cleared before the page is built, so earlier ones are
        // dropped. If the build fails, the runtime-redacted message is shown in place of the page,
        // and the method returns before reaching the mock switch.
        if(runtime!=null) {liveBindings.Clear();try{PageHost.Content=LivePage(id);} catch(Exception ex){PageHost.Content=Info(runtime.Redact(ex.Message),true);}RefreshLive();PageScroller.ScrollToTop();return;}
        // Unknown ids throw here instead of leaving the previous page visible.
        PageHost.Content = page switch {"dashboard"=>Dashboard(),"install"=>InstallPage(),"settings"=>SettingsPage(),"modifiers"=>ModifiersPage(),"worlds"=>WorldsPage(),"players"=>PlayersPage(),"mods"=>ModsPage(),"backups"=>BackupsPage(),"automation"=>AutomationPage(),"discord"=>DiscordPage(),"console"=>ConsolePage(),_=>throw new ArgumentOutOfRangeException(nameof(id),id,"Unknown page.")};PageScroller.ScrollToTop();
    }
    void PageMeta(string subtitle,params Button[] buttons) {PageSubtitle.Text=subtitle;foreach(var b in buttons){b.Margin=new Thickness(8,0,0,0);PageActions.Children.Add(b);}}
    /// <summary>
    /// Stopping and then starting the timer restarts its interval, so a new toast gets the full
    /// display time even while an earlier one is still showing.
    /// </summary>
    void ToastMessage(string text) {ToastText.Text=text;Toast.Visibility=Visibility.Visible;toastTimer.Stop();toastTimer.Start();}
    /// <summary>
    /// The focused element is saved so HideDialog can restore it. A cancel button appears only when
    /// an action is given; without an action, the confirm button just closes the dialog. Focus then
    /// moves to the confirm button.
    /// </summary>
    void ShowDialog(string title,string description,UIElement? body=null,string confirm="확인",Action? action=null,double width=580) {
        priorFocus=Keyboard.FocusedElement;ModalCard.Width=width;ModalTitle.Text=title;ModalDescription.Text=description;ModalBody.Content=body;ModalButtons.Children.Clear();
        if(action!=null)ModalButtons.Children.Add(Btn("취소",HideDialog,null,"modal-cancel"));
        var go=Btn(confirm,()=>{if(action!=null)action();else HideDialog();},"Primary","modal-confirm");go.Margin=new Thickness(10,0,0,0);ModalButtons.Children.Add(go);
        Modal.Visibility=Visibility.Visible;go.Focus();
    }
    /// <summary>
    /// Clearing the body detaches the element the dialog was showing.
    /// </summary>
    void HideDialog() {Modal.Visibility=Visibility.Collapsed;ModalBody.Content=null;if(priorFocus!=null)Keyboard.Focus(priorFocus);}
    void Preview(string label,string? details=null) {ShowDialog(label,details??"이 버튼의 동작을 확인하는 디자인 프리뷰입니다. 실제 서버 작업과 외부 연결은 다음 구현 단계에서 제공됩니다.",Info("현재 단계에서는 화면과 사용 흐름만 확인할 수 있습니다.",false));}
    /// <summary>
    /// Order matters here. The change runs first, then the dialog closes, then Navigate(page)
    /// rebuilds the current page from the updated state, so the toast appears over the refreshed
    /// screen.
    /// </summary>
    void Confirm(string label,string details,Action done) {ShowDialog(label,details,Info("목업 상태만 변경됩니다. 실제 파일이나 서버는 변경되지 않습니다.",false),"목업에 적용",()=>{done();HideDialog();Navigate(page);ToastMessage(label+" · 샘플 화면에 반영했습니다.");});}
    UIElement Dashboard() {
        PageMeta($"{state.CurrentWorld} · {(state.Flag("crossplay")?"코드 접속 기본 · 포트포워딩 불필요":"Steam 직접 접속 · 고급 설정 사용 중")} · 샘플 데이터",
            Btn("프로필 전환",()=>Navigate("worlds")), Btn("설정 저장",SaveSettings,"Primary","save-settings"));
        var statusText=T(state.Running?"온라인":"서버 대기 중",25,state.Running?"#376B50":"#7A8578",true);
        var top=Box(Columns(Stack(T("SERVER STATUS",10,"#869583",false),Gap(5),statusText),Stack(Badge("DEMO",false),Gap(6),T(state.Running?"●  정상 실행 예시":"○  시작할 준비 완료",11,"#668360",false)),1.9,1),state.Running?"#EEF5E7":"#EFF1EA",17);
        var body=Stack(top,Gap(2),Pair("업타임",state.Running?"02:14:38":"—"),Pair("접속 플레이어",$"{OnlinePlayers} / 10"),Pair("현재 월드",state.CurrentWorld),Line(),
            Columns(Stack(T("친구에게 전달할 코드  ·  샘플",10,"#8A9388",false),Gap(4),JoinCodeText(19)),Btn(state.Flag("crossplay")?"코드 · 초대 안내":"직접 접속 안내",ShowJoinInfo,null,"join-info"),1,1));
        var left=Card("서버 상태","WORLD CONNECTION  /  샘플 수치",body,"\uE968");
        var right=Card("주요 환경 설정","자주 사용하는 설정 · 실제 구현 시 재시작 후 적용",Matrix(2,Field("서버 이름","name"),Field("월드 이름","world"),
            Toggle("서버 목록 공개","public","게임 내 서버 목록 표시"),Box(Stack(T(state.Flag("crossplay")?"코드 접속 · 기본":"Steam 직접 접속",13,"#354941",true),T(state.Flag("crossplay")?"크로스플레이 · 공유기 설정 없이":"고급 연결 설정 사용 중",10,"#879286",false)),"#F2F5EF",13),
            FieldShell("친구 초대",Btn("접속 방법 보기",ShowJoinInfo),""),FieldShell("최대 플레이어",Box(T("10명   ·   공식 기본 기준",13,"#243239",false),"#F2F4EE",10),"")),"\uE713");
        // Enabled states mirror Running: start works only when stopped, and stop and restart only
        // when running. They are fixed when the page is built, which is why Confirm rebuilds the
        // page after a change.
        var start=Btn("▷  서버 시작",StartServer,"Primary","server-start"); start.IsEnabled=!state.Running;
        var stop=Btn("□  서버 중지",StopServer,"Danger","server-stop"); stop.IsEnabled=state.Running;
        var restart=Btn("↻  재시작",RestartServer,null,"server-restart"); restart.IsEnabled=state.Running;
        var actions=Card("빠른 작업","한 번의 클릭으로 다음 작업으로 이동합니다.",Stack(Matrix(3,start,stop,restart,
            Btn("↓  서버 설치",()=>Navigate("install"),null,"open-install"),Btn("▣  월드 백업",CreateBackup),Btn("▤  콘솔 열기",()=>Navigate("console"))),
            Columns(Btn("게임 폴더 열기",()=>Preview("게임 폴더",state.Get("install","")),null),
                Btn("실행 인수 미리보기",ShowCommand),1,1)),"\uE945");
        var news=Card("운영 가이드 · 소식","VALHEIM 1.0  /  안내 콘텐츠",Stack(
            Notice("1.0, Deep North로 향하는 여정","새 월드와 기존 월드 전환 전에 확인할 내용","09.09",()=>Preview("Valheim 1.0 안내","1.0은 2026년 9월 9일 출시되었습니다. 기존 월드를 사용할 수 있지만 새로운 지역 생성은 미탐험 구역의 영향을 받습니다. 월드 관리에서 이전 전환 흐름을 확인하세요.")),Line(),
            Notice("백업은 새로운 모험의 첫 단계","업데이트 전 월드 전체 백업을 준비하세요.","GUIDE",()=>Navigate("backups")),Gap(8),
            Columns(Btn("디스코드 연동 보기",()=>Navigate("discord")),Btn("노바랩 채널",()=>Preview("노바랩 유튜브","채널 이동 버튼의 디자인 프리뷰입니다. 실제 링크 연결은 다음 단계에서 추가합니다.")),1,1)),"\uE789");
        return Stack(Columns(left,right,.88,1.12),Gap(18),Columns(actions,news,.88,1.12));
    }
    UIElement Notice(string title,string sub,string stamp,Action action) {
        // A transparent, borderless, unpadded button makes the whole row clickable while showing
        // only the title, subtitle and stamp. Stretched content lets the stamp column reach the
        // right edge.
        var b=Btn("",action); b.Background=Brushes.Transparent; b.BorderThickness=new Thickness(0); b.Padding=new Thickness(0);
        b.HorizontalContentAlignment=HorizontalAlignment.Stretch; b.Content=Columns(Stack(T(title,14,"#394E44",true),Gap(6),T(sub,11,"#83907F",false)),T(stamp,10,"#9A997E",false),5,.8);return b;
    }
    /// <summary>
    /// A running server is left alone, and a missing install sends the user to the install page
    /// instead. The log entry is added inside the confirmed action, so cancelling leaves no entry.
    /// </summary>
    void StartServer() {if(state.Running)return;if(!state.Installed){Navigate("install");return;}Confirm("서버 시작",state.CurrentWorld+" 월드를 실행하는 흐름을 확인합니다.",()=>{state.Running=true;AddLog("INFO","서버 시작 예시");});}
    void StopServer() {if(!state.Running)return;Confirm("서버를 중지할까요?","저장 완료 → 안전 종료 → 오프라인 상태로 바뀌는 흐름입니다.",()=>{state.Running=false;AddLog("INFO","서버 안전 종료 예시");});}
    void RestartServer() {Confirm("서버 재시작","플레이어 안내 → 저장 → 안전 종료 → 다시 시작하는 흐름입니다.",()=>{state.Running=true;AddLog("INFO","서버 재시작 예시");});}
    /// <summary>
    /// Entries are stamped with local time on a 24-hour clock and carry a demo prefix.
    /// </summary>
    void AddLog(string level,string message) => state.Logs.Add(new LogSample(DateTime.Now.ToString("HH:mm:ss"),level,"[DEMO] "+message));
    /// <summary>
    /// Checks run in a fixed order and the message of the first failure is returned, so only the
    /// earliest problem is reported at a time. Null means every field passed.
    /// </summary>
    string? SettingsError() {
        if(string.IsNullOrWhiteSpace(state.Get("name","")))return "서버 이름을 입력해 주세요.";
        if(string.IsNullOrWhiteSpace(state.Get("world","")))return "월드 이름을 입력해 주세요.";
        // The world name must not contain any character the file system rejects in file names.
        if(state.Get("world","").IndexOfAny(Path.GetInvalidFileNameChars())>=0)return "월드 이름에 파일 이름으로 쓸 수 없는 문자가 있습니다.";
        // The upper bound is 65534 because the next port is used as well: 65534 also takes 65535,
        // while 65535 would need 65536, beyond the port range. Values below 1024 and non-numbers
        // fail too.
        if(!int.TryParse(state.Get("port",""),out var port)||port<1024||port>65534)return "기본 포트는 1024~65534 사이의 숫자로 입력해 주세요. 다음 포트도 사용합니다.";
        // Passwords under five characters fail: "abcd" is rejected and "abcde" passes.
        if(state.Get("password","").Length<5)return "접속 비밀번호는 5자 이상으로 입력해 주세요.";
        // All three intervals must parse and be above zero, so "0" or "-5" fails. The backup count
        // below, by contrast, allows 0.
        foreach(var key in new[]{"saveinterval","backupshort","backuplong"})if(!int.TryParse(state.Get(key,""),out var interval)||interval<=0)return "저장·백업 간격은 0보다 큰 초 단위 숫자로 입력해 주세요.";
        if(!int.TryParse(state.Get("backups",""),out var backups)||backups<0)return "백업 보관 수는 0 이상의 숫자로 입력해 주세요.";
        return null;
    }
    /// <summary>
    /// Saving only validates. On success the values stay in the session state and nothing is
    /// written to disk.
    /// </summary>
    void SaveSettings() {var error=SettingsError();if(error!=null)ToastMessage(error);else ToastMessage("설정을 현재 목업 세션에 보관했습니다. 실제 서버 설정 파일은 생성하지 않습니다.");}
    string CommandPreview() {
        // Q wraps a value in double quotes, replaces embedded quotes with a [quote] marker and
        // turns line breaks into spaces, so each value stays one quoted token on its line. For
        // example, My "Hall" becomes "My [quote]Hall[quote]".
        string Q(string key)=>"\""+state.Get(key,"").Replace("\"","[quote]").Replace("\r"," ").Replace("\n"," ")+"\"";
        // Only flags that are set become -setkey entries, in this fixed order. With none set, the
        // last line is empty.
        string keys=string.Join(" ",new[]{"nobuildcost","playerevents","passivemobs","nomap"}.Where(state.Flag).Select(k=>"-setkey "+k));
        // A modifier appears only when its value differs from the default label, in the form
        // "-modifier key value". For example, combat set to hard gives "-modifier combat hard".
        string mods=string.Join(" ",new[]{"combat","deathpenalty","resources","raids","portals"}.Where(k=>state.Get(k,"")!="기본값").Select(k=>"-modifier "+k+" "+state.Get(k,"")));
        // The password is never inserted; a fixed mask always takes its place. -public is 1 or 0
        // from the flag, and the crossplay and instance id part is added only when crossplay is
        // on. Port and interval values are inserted without quotes.
        return $"표시 전용 · 실행할 수 없는 목업 인수\n\nvalheim_server.exe -nographics -batchmode\n-name {Q("name")} -world {Q("world")}\n-port {state.Get("port","")} -password \"[비밀번호 숨김]\"\n-public {(state.Flag("public")?1:0)}{(state.Flag("crossplay")?" -crossplay -instanceid "+Q("instanceid"):"")}\n-savedir {Q("savedir")}\n-logFile {Q("logFile")}\n-saveinterval {state.Get("saveinterval","")} -backups {state.Get("backups","")}\n-backupshort {state.Get("backupshort","")} -backuplong {state.Get("backuplong","")}\n-preset {state.Get("preset","").ToLowerInvariant()} {mods}\n{keys}";
    }
    void ShowCommand() {ShowDialog("실행 인수 미리보기","입력한 옵션의 연결 구조입니다. 비밀번호는 항상 숨깁니다.",Code(CommandPreview()));}
    static Border Code(string text) {var txt=T(text,12,"#A9C8B5",false);txt.FontFamily=new FontFamily("Consolas");txt.LineHeight=21;return Box(txt,"#152C2F",18);}
    /// <summary>
    /// Runs at ApplicationIdle, so pending layout and rendering work finishes first. Single
    /// requires exactly one visible window of type T and throws otherwise; in that case window
    /// stays null and nothing is closed. After a successful lookup, the finally block closes the
    /// window even when review throws.
    /// </summary>
    DispatcherOperation ReviewDialog<T>(Action<T> review) where T : Window => Dispatcher.InvokeAsync(() => {
        T? window=null;
        try{
            // Review the one visible window, never the oldest entry in Application.Windows.
            window=Application.Current.Windows.OfType<T>().Single(w=>w.IsVisible);
            window.UpdateLayout();review(window);
        } finally { if(window!=null && window.IsVisible) window.Close(); }}, DispatcherPriority.ApplicationIdle);
    /// <summary>
    /// Draws the dialog's content through a VisualBrush into a bitmap sized from the window's Width
    /// and Height at 96 DPI. It then writes the bitmap as a PNG, replacing any existing file at
    /// path.
    /// </summary>
    static void SaveDialogCapture(Window dialog,string path) {
        dialog.UpdateLayout();
        var visual=new DrawingVisual();
        using(var d=visual.RenderOpen()) {
            d.DrawRectangle(new VisualBrush((Visual)dialog.Content),null,new Rect(0,0,dialog.Width,dialog.Height));
        }
        // Pixel size is the Width and Height cast to int, so fractional sizes are truncated.
        var bitmap=new RenderTargetBitmap((int)dialog.Width,(int)dialog.Height,96,96,PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream=File.Create(path);encoder.Save(stream);
    }
}
