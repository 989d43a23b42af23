/*
 * A Windows Forms launcher window lets the player pick a game folder, update the launcher itself,
 * compare the folder with the latest release, download what is missing and start the game. The
 * constructor places fixed-position labels and custom buttons over painted artwork, restores the
 * saved folder, and on the first Shown event runs SelfUpdater.Check and then Scan. Scan stores an
 * UpdatePlan in the plan field. The check button then runs Install while that plan lists missing
 * files, and Play is enabled only when none are missing. Long operations share the busy flag, the
 * cancellation source and the timer through BeginWork and EndWork, and report progress to the UI
 * through the object built by Reporter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Net.Http;
using System.Linq;
using System.IO.Compression;
using System.Reflection;

namespace BradeVo {
public class LauncherForm : Form {
    /// <summary>
    /// Three text colours reused by the labels on this form and by the control settings dialog.
    /// </summary>
    private readonly Color muted = Color.FromArgb(156, 172, 194), white = Color.FromArgb(235, 244, 249), accent = Color.FromArgb(96, 224, 198);
    private TextBox folder; private Label state, details, transfer, version;
    private Button browse, check, play, pause;
    private GlowProgress progress;
    /// <summary>
    /// BeginWork replaces this for each operation, and the pause button and FormClosing cancel
    /// whichever source is current.
    /// </summary>
    private System.Threading.CancellationTokenSource cancellation;
    /// <summary>
    /// Result of the last successful Scan, or null before one succeeds. It is cleared when the
    /// folder text is edited while idle, when a scan starts or fails, and when Install hits invalid
    /// data.
    /// </summary>
    private UpdatePlan plan;
    /// <summary>
    /// busy is true between BeginWork and EndWork; closing records a close request made while busy
    /// so that EndWork can complete it.
    /// </summary>
    private bool busy, closing;
    private Stopwatch timer;
    /// <summary>
    /// When true, the window is shown without taking focus and the Shown handler skips the launcher
    /// check and the scan.
    /// </summary>
    private readonly bool preview;
    private Image artwork, brandmark;

    protected override bool ShowWithoutActivation { get { return preview; } }

    public LauncherForm(bool previewMode = false){
        preview = previewMode;
        Text = "BradeVo — навстречу приключениям"; ClientSize = new Size(1120, 680);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(13,22,37); ForeColor = white; Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi; DoubleBuffered = true;
        // Each image is copied into a new Bitmap so the decoded original and its MemoryStream can
        // be disposed at once; a GDI+ image read from a stream otherwise needs that stream kept
        // open.
        using (MemoryStream artworkSource = new MemoryStream(App.Resource("launcher-background.jpg"))) {
            using (Image original = Image.FromStream(artworkSource)) artwork = new Bitmap(original);
        }
        using (MemoryStream logoSource = new MemoryStream(App.Resource("brand-logo.png"))) {
            using (Image original = Image.FromStream(logoSource)) brandmark = new Bitmap(original);
        }
        // If the icon cannot be loaded, the error is ignored and the form keeps its default icon.
        try { Icon = new Icon(new MemoryStream(App.Resource("bradevo.ico"))); } catch {}

        LabelText("ТВОЯ ИСТОРИЯ ПРОДОЛЖАЕТСЯ", 44, 547, 560, 25, 10, Color.FromArgb(250,218,148), FontStyle.Bold);
        LabelText("Мир магии. Встречи. Приключения.", 42, 577, 590, 36, 19, white, FontStyle.Bold);
        LabelText("BRADEVO  /  ТЕСТОВЫЙ МИР", 694, 57, 360, 22, 9, accent, FontStyle.Bold);
        LabelText("Навстречу\nприключениям", 690, 96, 380, 93, 27, white, FontStyle.Bold);
        LabelText("Твой персонаж уже ждёт.\nВыбери установленную игру или новую папку.", 693, 205, 363, 48, 10, Color.FromArgb(184,205,213));
        LabelText("ПАПКА ИГРЫ", 694, 278, 350, 22, 9, Color.FromArgb(219,193,139), FontStyle.Bold);
        folder = new TextBox { Location=new Point(696, 310), Size=new Size(276,29), BackColor=Color.FromArgb(12,32,49), ForeColor=white, BorderStyle=BorderStyle.FixedSingle, Font=new Font("Segoe UI",10F) };
        Controls.Add(folder);
        browse = ButtonText("Папка…", 986, 306, 70, 36, false); browse.AccessibleName="Выбрать папку игры"; browse.Click += delegate { Choose(); };
        // Editing the folder while idle discards the scan result, so Play stays disabled until the
        // new folder has been scanned.
        folder.TextChanged += delegate { if (!busy) { plan=null; play.Enabled=false; check.Text="ПРОВЕРИТЬ ФАЙЛЫ"; } };
        state = LabelText("Подключи свою папку клиента", 694, 372, 364,54, 16, white, FontStyle.Bold);
        details = LabelText("Повторная загрузка всей игры не нужна.", 694, 432, 364,65, 10, Color.FromArgb(184,205,213));
        progress = new GlowProgress { Location=new Point(696,505), Size=new Size(360,6) }; Controls.Add(progress);
        transfer = LabelText("Только необходимые обновления", 694, 526, 276, 42, 9, muted);
        // Pause only cancels the token; the running Scan or Install then shows its stopped message
        // from its OperationCanceledException handler.
        pause = ButtonText("Пауза", 983, 526, 73, 29, false); pause.Visible=false; pause.Click += delegate { if(cancellation!=null) cancellation.Cancel(); };
        check = ButtonText("ПРОВЕРИТЬ ФАЙЛЫ", 694, 580, 176,52, false);
        // The same button installs when the last scan found missing files and scans otherwise;
        // EndWork sets its caption to match.
        check.Click += async delegate { if(plan!=null&&plan.missing.Count>0) await Install(); else await Scan(); };
        play = ButtonText("ИГРАТЬ  ›", 882, 580, 176,52, true); play.Enabled=false; play.Click += delegate { Launch(); };

        version = LabelText("Лаунчер "+App.Version+"  ·  Windows", 695, 647, 368,21, 8, muted);
        ButtonText("САЙТ ИГРЫ  ↗", 44, 629, 180, 34, false).Click += delegate { Process.Start(new ProcessStartInfo(App.Server + "/") { UseShellExecute=true }); };
        Button shortcut = ButtonText("ЯРЛЫК НА РАБОЧИЙ СТОЛ", 238, 629, 267, 34, false);
        shortcut.Click += delegate { try { CreateDesktopShortcut(); shortcut.Text="ЯРЛЫК СОЗДАН  ✓"; } catch(Exception ex){ MessageBox.Show(this,ex.Message,"BradeVo",MessageBoxButtons.OK,MessageBoxIcon.Information); } };
        Button control = ButtonText("УПРАВЛЕНИЕ", 519, 629, 134, 34, false);
        control.AccessibleName = "Настройки управления A и D";
        control.Click += delegate { if(!busy) ControlSettings(); };

        // Unreadable or malformed settings are ignored, and the fallbacks below then choose the
        // folder.
        try { string file=Path.Combine(App.SettingsDir,"settings.json"); if(File.Exists(file)) folder.Text=new JavaScriptSerializer().Deserialize<SavedSettings>(File.ReadAllText(file)).folder; }
        catch {}
        // With no saved folder, the launcher's own directory is used when it holds
        // system\Asda2.exe; otherwise the default install root is used.
        if(string.IsNullOrWhiteSpace(folder.Text)) { string here=Path.GetDirectoryName(Application.ExecutablePath); if(File.Exists(Path.Combine(here,"system","Asda2.exe"))) folder.Text=here; }
        if(string.IsNullOrWhiteSpace(folder.Text)) folder.Text=UpdateEngine.DefaultInstallRoot;
        // The launcher checks itself before the game. If SelfUpdater asks for a restart, the form
        // closes and the client scan is skipped, as it is when the window was closed meanwhile.
        Shown += async delegate { if(preview) return; BeginWork("Проверяем лаунчер"); bool restart=false;
            // The reporter is built on the UI thread before Task.Run, so its Progress callbacks
            // are posted back to that thread.
            try { var report=Reporter(); restart=await Task.Run(()=>SelfUpdater.Check(cancellation.Token,x=>report.Report(x),null)); }
            catch(OperationCanceledException) {} catch(Exception ex) { ShowError(ex); } finally { EndWork(); }
            if(restart) { Close(); return; }
            if(!closing&&!string.IsNullOrWhiteSpace(folder.Text)) await Scan(); };
        // A close while busy is deferred: the close is refused and the work cancelled, and EndWork
        // calls Close again once busy is false, which then goes through.
        FormClosing += delegate(object s, FormClosingEventArgs e){ if(busy){ closing=true; e.Cancel=true; cancellation.Cancel(); } };
    }

    /// <summary>
    /// Creates a transparent label in Segoe UI at the given point size, adds it to the form and
    /// returns it so callers can keep a reference.
    /// </summary>
    private Label LabelText(string text,int x,int y,int w,int h,float size,Color color,FontStyle style=FontStyle.Regular) {
        Label l=new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),Font=new Font("Segoe UI",size,style),ForeColor=color, BackColor=Color.Transparent}; Controls.Add(l); return l; }
    /// <summary>
    /// Returns a FantasyButton typed as Button; primary selects its main-action style.
    /// </summary>
    private Button ButtonText(string text,int x,int y,int w,int h,bool primary) {
        var b=new FantasyButton{Primary=primary,Text=text,Location=new Point(x,y),Size=new Size(w,h),Cursor=Cursors.Hand,Font=new Font("Segoe UI",9F,FontStyle.Bold)}; Controls.Add(b); return b; }
    private void ControlSettings() {
        try {
            using(Form dlg=BuildControlSettingsDialog()) dlg.ShowDialog(this);
        } catch(Exception ex){ MessageBox.Show(this,ex.Message,"BradeVo",MessageBoxButtons.OK,MessageBoxIcon.Information); }
    }

    private Form BuildControlSettingsDialog() {
            // The mode read from the game folder selects a radio button: 0 checks rotation, 1
            // checks strafing, and any other value leaves both unchecked.
            int current=App.ReadADMode(folder.Text);
            var dlg=new Form{Text="BradeVo — управление",ClientSize=new Size(480,265),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,BackColor=Color.FromArgb(13,29,44),ForeColor=white,Font=new Font("Segoe UI",10F),AutoScaleMode=AutoScaleMode.Dpi};
            var title=new Label{Text="Как работают клавиши A и D",Location=new Point(24,20),Size=new Size(430,30),Font=new Font("Segoe UI",14F,FontStyle.Bold),ForeColor=Color.FromArgb(250,218,148)};
            var rotate=new RadioButton{Text="Поворот камеры  ·  по умолчанию",Location=new Point(26,68),Size=new Size(425,30),Checked=current==0};
            var strafe=new RadioButton{Text="Движение в стороны  ·  прежний режим",Location=new Point(26,107),Size=new Size(425,30),Checked=current==1};
            var note=new Label{Text="W и S — движение вперёд и назад в обоих режимах.\nИзменение применяется при следующем запуске игры.",Location=new Point(26,153),Size=new Size(430,44),ForeColor=muted,Font=new Font("Segoe UI",9F)};
            // DialogResult is None so the dialog stays open when SaveADMode throws; the click
            // handler sets OK and closes only after a successful save.
            var save=new FantasyButton{Text="СОХРАНИТЬ",Primary=true,Location=new Point(265,212),Size=new Size(185,35),DialogResult=DialogResult.None};
            var cancel=new FantasyButton{Text="Отмена",Location=new Point(26,212),Size=new Size(125,35),DialogResult=DialogResult.Cancel};
            save.Click += delegate { try { App.SaveADMode(folder.Text,strafe.Checked?1:0); dlg.DialogResult=DialogResult.OK; dlg.Close(); } catch(Exception ex){ MessageBox.Show(dlg,ex.Message,"BradeVo",MessageBoxButtons.OK,MessageBoxIcon.Information); } };
            dlg.Controls.AddRange(new Control[]{title,rotate,strafe,note,save,cancel}); dlg.AcceptButton=save; dlg.CancelButton=cancel;
            return dlg;
    }
    /// <summary>
    /// Paint order matters: the artwork fills the client area, then a dark veil behind the
    /// bottom-left tagline, then the translucent right panel with its border, inner frame and two
    /// separators between the intro, folder and status sections, and the logo last.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e){ var g=e.Graphics; g.Clear(BackColor); if(artwork!=null) g.DrawImage(artwork,ClientRectangle);
        g.SmoothingMode=SmoothingMode.AntiAlias;
        // At 90 degrees the gradient runs from transparent at the top of the 205-pixel strip to
        // nearly opaque dark blue at the bottom.
        using(var veil=new LinearGradientBrush(new Rectangle(0,475,654,205),Color.Transparent,Color.FromArgb(235,5,23,38),90F)) g.FillRectangle(veil,0,475,654,205);
        using(var panel=new SolidBrush(Color.FromArgb(211,7,26,43))) g.FillRectangle(panel,665,26,421,612);
        using(var border=new Pen(Color.FromArgb(132,190,163,103))) g.DrawRectangle(border,665,26,421,612);
        using(var line=new Pen(Color.FromArgb(70,129,203,201))) { g.DrawRectangle(line,672,33,407,598); g.DrawLine(line,694,264,1056,264); g.DrawLine(line,694,356,1056,356); }
        if(brandmark!=null) g.DrawImage(brandmark,new Rectangle(38,29,420,140));
    }
    protected override void Dispose(bool disposing){ if(disposing && artwork!=null){artwork.Dispose();artwork=null;} if(disposing && brandmark!=null){brandmark.Dispose();brandmark=null;} base.Dispose(disposing); }
    /// <summary>
    /// The dialog starts at the current folder only if it exists, and the chosen path goes through
    /// ChooseInstallRoot before it is shown and saved.
    /// </summary>
    private void Choose(){ using(var fb=new FolderBrowserDialog{Description="Выберите установленную игру или место для установки. В общей папке лаунчер сам создаст подпапку BradeVo.",ShowNewFolderButton=true,SelectedPath=Directory.Exists(folder.Text)?folder.Text:""})
        if(fb.ShowDialog(this)==DialogResult.OK){ folder.Text=UpdateEngine.ChooseInstallRoot(fb.SelectedPath); Save(); } }
    /// <summary>
    /// The shortcut is built through the WScript.Shell COM object by late binding with
    /// InvokeMember, so no interop assembly is referenced.
    /// </summary>
    private static void CreateDesktopShortcut(){
        string exe=Application.ExecutablePath, link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"BradeVo.lnk");
        object shell=null, shortcut=null;
        try {
            Type shellType=Type.GetTypeFromProgID("WScript.Shell"); if(shellType==null) throw new IOException("Windows не разрешила создать ярлык.");
            shell=Activator.CreateInstance(shellType); shortcut=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{link});
            Type t=shortcut.GetType();
            // An existing BradeVo.lnk is overwritten only when it already targets this executable,
            // compared case-insensitively; otherwise the thrown message is shown by the button
            // handler and the file is left alone.
            if(File.Exists(link)) { string currentTarget=Convert.ToString(t.InvokeMember("TargetPath",BindingFlags.GetProperty,null,shortcut,null)); if(!string.Equals(currentTarget,exe,StringComparison.OrdinalIgnoreCase)) throw new IOException("На рабочем столе уже есть ярлык BradeVo из другой папки. Существующий ярлык сохранён."); }
            // IconLocation with ",0" takes the first icon resource of the launcher executable.
            foreach(var item in new[]{Tuple.Create("TargetPath",exe),Tuple.Create("WorkingDirectory",Path.GetDirectoryName(exe)),Tuple.Create("IconLocation",exe+",0"),Tuple.Create("Description","BradeVo")})
                t.InvokeMember(item.Item1,BindingFlags.SetProperty,null,shortcut,new object[]{item.Item2});
            t.InvokeMember("Save",BindingFlags.InvokeMethod,null,shortcut,null);
        } finally {
            // Both COM objects are released in finally, including when the existing-shortcut check
            // throws.
            if(shortcut!=null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            if(shell!=null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
    /// <summary>
    /// Only the folder is persisted; this runs after a folder is chosen and after DetectRoot
    /// normalises it in Scan.
    /// </summary>
    private void Save(){ Directory.CreateDirectory(App.SettingsDir); File.WriteAllText(Path.Combine(App.SettingsDir,"settings.json"),UpdateEngine.Json(new SavedSettings{folder=folder.Text})); }
    /// <summary>
    /// Disables every input, Play included, shows Pause, resets the bar and starts the rate timer;
    /// every caller pairs it with EndWork in a finally block.
    /// </summary>
    private void BeginWork(string text){ busy=true; cancellation=new System.Threading.CancellationTokenSource(); browse.Enabled=check.Enabled=play.Enabled=folder.Enabled=false; pause.Visible=true; state.Text=text; progress.Fraction=0; progress.Invalidate(); timer=Stopwatch.StartNew(); }
    /// <summary>
    /// Play is enabled only when a plan exists with nothing missing. For example, 120 of 120 files
    /// missing gives the install caption, and 3 of 120 gives the update caption.
    /// </summary>
    private void EndWork(){ busy=false; browse.Enabled=check.Enabled=folder.Enabled=true; pause.Visible=false; play.Enabled=plan!=null && plan.missing.Count==0;
        check.Text=plan!=null&&plan.missing.Count>0?(plan.missing.Count==plan.release.files.Count?"УСТАНОВИТЬ ИГРУ":"ОБНОВИТЬ КЛИЕНТ"):"ПРОВЕРИТЬ ФАЙЛЫ"; if(closing) Close(); }
    private IProgress<UpdateProgress> Reporter(){ return new Progress<UpdateProgress>(p=>{
        // A zero total shows a full bar instead of dividing by zero.
        state.Text=p.text; progress.Fraction=p.total>0?(double)p.done/p.total:1; progress.Invalidate();
        // Messages starting with "Проверяем" show file counts; others show bytes and the average
        // rate since BeginWork, with elapsed seconds floored at 1. For example, 50,000,000 bytes
        // after 20 seconds shows 2.5 МБ/с.
        transfer.Text=p.text.StartsWith("Проверяем")?string.Format("Файлы: {0:N0} / {1:N0}",p.files,p.count):string.Format("{0} / {1}  ·  {2}/с",Bytes(p.done),Bytes(p.total),Bytes((long)(p.done/Math.Max(1,timer.Elapsed.TotalSeconds))));}); }
    private async Task Scan(){
        if(busy) return;
        // An empty folder opens the chooser, and the scan is abandoned if the folder is still
        // empty afterwards.
        if(string.IsNullOrWhiteSpace(folder.Text)){ Choose(); if(string.IsNullOrWhiteSpace(folder.Text))return; }
        plan=null;
        // The trimmed path is normalised by DetectRoot, then shown and saved before scanning; if
        // that fails, the error is shown and no work starts.
        try { folder.Text=UpdateEngine.DetectRoot(folder.Text.Trim()); Save(); } catch(Exception ex){ ShowError(ex); return; }
        // The root is copied to a local so the worker thread never reads the TextBox.
        string root=folder.Text; BeginWork("Проверяем обновления"); var report=Reporter(); string fallback=null;
        // App.Latest runs inside the worker lambda; a message passed to its callback is kept in
        // fallback and appended to the details after a successful scan.
        try{ plan=await Task.Run(()=>UpdateEngine.Scan(root,App.Latest(s=>fallback=s,cancellation.Token),cancellation.Token,x=>report.Report(x))); version.Text="Лаунчер "+App.Version+"  ·  Клиент "+plan.release.version;
            // Three outcomes: nothing missing, every release file missing (a fresh install), or a
            // partial repair, each with its own download and cache summary.
            if(plan.missing.Count==0){state.Text="Клиент готов к приключению";details.Text="Все файлы на месте. Можно играть.";transfer.Text="Загрузка не требуется";}
            else if(plan.missing.Count==plan.release.files.Count){state.Text="Установим игру в новую папку";details.Text="Папка создастся автоматически.\nСкачать из интернета: "+Bytes(plan.networkBytes)+".";transfer.Text=plan.cachedBytes>0?"Уже скачано и сохранено: "+Bytes(plan.cachedBytes):"Нажми «Установить игру»";}
            else {state.Text="Используем уже скачанные файлы";details.Text="Нужно восстановить: "+plan.missing.Count.ToString("N0")+" файлов.\nСкачать из интернета: "+Bytes(plan.networkBytes)+".";transfer.Text=plan.cachedBytes>0?"Уже скачано и сохранено: "+Bytes(plan.cachedBytes):plan.networkBytes==0?"Нужные исправления уже включены в лаунчер":"Будут загружены только необходимые данные";}
            if(fallback!=null) details.Text+="\n"+fallback;
        }catch(OperationCanceledException){state.Text="Проверка остановлена";details.Text="Файлы игры не изменены.";}
        catch(Exception ex){plan=null;ShowError(ex);} finally{EndWork();}
    }
    /// <summary>
    /// InvalidDataException clears the plan so the next press rescans, while other errors keep it
    /// so the next press retries Install.
    /// </summary>
    private async Task Install(){
        if(busy||plan==null)return; UpdatePlan current=plan; BeginWork("Готовим обновление"); var report=Reporter();
        // After Apply succeeds, the plan is rebuilt from the same root and release, so Launch
        // still has a plan to pass on.
        try { await Task.Run(()=>UpdateEngine.Apply(current,new HttpRangeSource(),cancellation.Token,x=>report.Report(x))); plan=new UpdatePlan{root=current.root,release=current.release};
            state.Text="Клиент готов к приключению"; details.Text="Обновление установлено. Нажми «Играть».";
            transfer.Text="Существующие файлы и личные настройки сохранены";
        } catch(OperationCanceledException){state.Text="Загрузка приостановлена";details.Text="Скачанные данные сохранены. Нажми «Обновить клиент», чтобы продолжить.";} catch(InvalidDataException ex){plan=null;ShowError(ex);}
        catch(Exception ex){ShowError(ex);} finally{EndWork();}
    }
    private void Launch(){
        // Launch uses whatever plan the last scan or install left.
        try { App.StartGame(plan); state.Text="Приятной игры!"; } catch(Exception ex) { ShowError(ex); }
    }
    /// <summary>
    /// The full exception text overwrites last-error.txt in the settings directory, and the short
    /// message is shown in the details label.
    /// </summary>
    private void ShowError(Exception e){ state.Text="Не удалось завершить действие"; details.Text=e.Message; Directory.CreateDirectory(App.SettingsDir); File.WriteAllText(Path.Combine(App.SettingsDir,"last-error.txt"),e.ToString()); }
    /// <summary>
    /// Units are decimal, and the separator follows the current culture: 999 gives "999 Б", 1500
    /// gives "1.5 КБ", 2,500,000 gives "2.5 МБ" and 1,200,000,000 gives "1.20 ГБ".
    /// </summary>
    public static string Bytes(long n){ if(n<1000)return n+" Б"; if(n<1e6)return(n/1000.0).ToString("0.0")+" КБ"; if(n<1e9)return(n/1e6).ToString("0.0")+" МБ"; return(n/1e9).ToString("0.00")+" ГБ"; }
}
}
