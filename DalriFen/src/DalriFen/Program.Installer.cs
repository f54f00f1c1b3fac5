/*
 * Walks the user through installing the helper using native Windows task dialogs. The sequence is
 * a confirmation dialog with an Install button, then a marquee progress dialog while setup runs,
 * then a result dialog chosen by setup's exit code. Run drives that sequence: when the process is
 * already elevated it calls Program.Setup on a worker task; otherwise it relaunches its own
 * executable with --setup under the runas verb and waits for that process. Wait pairs any blocking
 * work with a progress dialog whose callback polls the task and closes the dialog when the work
 * finishes. Dialog builds the native config from unmanaged string copies and frees them all once
 * the call returns. Every visible string comes from a per-language table indexed by the current UI
 * language, with English as the fallback.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DalriFen;

/// <summary>Shown when Welvavel launches the helper's installer: a clear explanation
/// and one button that elevates and runs --setup. Plain Win32 task dialogs.</summary>
static class Installer
{
    /// <summary>
    /// Stock icon IDs go where the config expects a string pointer: each value sits in the low 16
    /// bits of a pointer-sized integer. The ushort cast keeps each value positive, so the nint
    /// holds 65532 through 65535 rather than a sign-extended negative number.
    /// </summary>
    static readonly nint Shield = (nint)(ushort)65532, Info = (nint)(ushort)65533;
    static readonly nint Error = (nint)(ushort)65534, Warning = (nint)(ushort)65535;
    /// <summary>
    /// InstallId is the custom button's ID and the value Run compares against. IdCancel is what
    /// Dialog returns when the native call fails. IdClose is the ID the callback disables, enables
    /// and clicks on the progress dialog.
    /// </summary>
    const int InstallId = 100, IdCancel = 2, IdClose = 8;
    /// <summary>
    /// The TDM values are dialog messages, as offsets above WM_USER, that the callback sends with
    /// SendMessageW. The TDN values are the notification codes the callback receives in msg.
    /// </summary>
    const uint WM_USER = 0x0400, TDM_CLICK_BUTTON = WM_USER + 102,
        TDM_SET_PROGRESS_BAR_MARQUEE = WM_USER + 107,
        TDM_ENABLE_BUTTON = WM_USER + 111, TDM_SET_BUTTON_ELEVATION_REQUIRED_STATE = WM_USER + 115,
        TDN_CREATED = 0, TDN_BUTTON_CLICKED = 2, TDN_TIMER = 4;

    /// <summary>
    /// Returns an HRESULT, zero on success, and writes the ID of the button that closed the dialog.
    /// Radio and verification results are not wanted, so null pointers are passed for both.
    /// </summary>
    [DllImport("comctl32.dll")] static extern int TaskDialogIndirect(ref Config config, out int button, nint radio, nint verify);
    /// <summary>
    /// Called only from inside the callback, on the dialog's own thread, so each message is handled
    /// before the callback continues.
    /// </summary>
    [DllImport("user32.dll")] static extern nint SendMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Returns 1 when Install is not pressed or the dialog cannot be shown. Otherwise it returns
    /// setup's exit code, after showing the matching result dialog.
    /// </summary>
    public static int Run()
    {
        var installed = File.Exists(Program.InstalledExe);
        // If the installed executable already exists, an extra paragraph says this run will update
        // it; the install itself proceeds exactly the same way.
        var body = T("body") + (installed ? "\n\n" + T("again") : "");
        // Any result other than InstallId ends here without running setup. That includes closing
        // the dialog and a failed TaskDialogIndirect call, which returns IdCancel.
        if (Dialog(T("main"), body, Shield, install: true, footer: T("note")) != InstallId) return 1;
        // When already elevated, Program.Setup runs in this process on a worker task. Otherwise
        // the same executable is relaunched elevated with --setup, and that process's exit code is
        // used.
        var code = Program.Elevated() ? Wait(Program.Setup) : WaitElevated();
        // Both 0 and 3010 count as success; 3010 swaps the body for the restart text. Any other
        // code goes to Failure, including the 1 returned when elevation could not start. For
        // example, 20 shows the e20 text, and 7 shows the generic text with 7 formatted in.
        if (code == 0) Dialog(T("done"), T("doneBody"), Info);
        else if (code == 3010) Dialog(T("done"), T("reboot"), Info);
        else Dialog(T("fail"), Failure(code), Error);
        return code;
    }

    /// <summary>The failure dialog's text for a setup exit code.</summary>
    internal static string Failure(int code) => code switch
    {
        5 => T("e5"),
        20 => T("e20"),
        21 => T("e21"),
        22 => T("e22"),
        30 => T("e30"),
        _ => string.Format(T("code"), code),
    };

    /// <summary>
    /// The elevated copy is launched before any progress dialog appears, so the UAC prompt is
    /// answered first. The progress dialog then covers only the wait for that process to exit.
    /// </summary>
    static int WaitElevated()
    {
        Process process;
        // The runas verb needs UseShellExecute, which makes Windows show the elevation prompt.
        // Declining the prompt surfaces as a Win32Exception, which becomes exit code 1, so Run
        // shows the generic failure text for code 1.
        try { process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--setup") { UseShellExecute = true, Verb = "runas" })!; }
        catch (System.ComponentModel.Win32Exception) { return 1; }
        // The blocking WaitForExit runs on a worker task inside Wait. This leaves the dialog's
        // thread free to animate the marquee and handle timer ticks.
        return Wait(() =>
        {
            process.WaitForExit();
            return process.ExitCode;
        });
    }

    /// <summary>Runs <paramref name="work"/> behind a marquee progress dialog whose
    /// Close button stays disabled until the work is done, and returns its exit code.</summary>
    static int Wait(Func<int> work)
    {
        // Work starts on the thread pool before the dialog opens. The Dialog call then blocks this
        // thread until the callback sees the task complete and closes the dialog.
        var task = Task.Run(work);
        // No icon is passed. The return value is ignored because this dialog only closes through
        // the callback's click on Close.
        Dialog(T("working"), T("workingBody"), IntPtr.Zero, progress: task);
        // The task has finished by this point, so this does not block. If work threw, its
        // exception is rethrown here directly rather than wrapped in an AggregateException.
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Shows one modal task dialog and returns the ID of the pressed button, or IdCancel if the
    /// native call fails. The install flag adds the custom Install button. A progress task turns it
    /// into the marquee dialog that closes itself once that task finishes. All unmanaged memory
    /// allocated here is released in the finally block, whether or not the call succeeds.
    /// </summary>
    static int Dialog(string main, string content, nint icon,
        bool install = false, string? footer = null, Task? progress = null)
    {
        // Collects every unmanaged string allocated below, including the Install button's label,
        // so the finally block can free them in one pass.
        var strings = new List<nint>();
        // Marshals a string into native memory that is freed when the dialog closes.
        nint Native(string? s) { if (s == null) return 0; var p = Marshal.StringToHGlobalUni(s); strings.Add(p); return p; }
        // Zero means no button array was allocated; the finally block relies on this to skip
        // freeing it.
        nint buttons = 0;
        // Must stay rooted until TaskDialogIndirect returns, or the GC may
        // collect it while the native code still calls through its pointer.
        Callback callback = (hwnd, msg, _, _, _) =>
        {
            // Progress dialog: start the marquee and keep Close disabled while working.
            if (msg == TDN_CREATED && progress != null)
            {
                SendMessageW(hwnd, TDM_SET_PROGRESS_BAR_MARQUEE, 1, 0);
                SendMessageW(hwnd, TDM_ENABLE_BUTTON, IdClose, 0);
            }
            // Show the UAC shield on the Install button when elevation is still needed.
            if (msg == TDN_CREATED && install && !Program.Elevated()) SendMessageW(hwnd, TDM_SET_BUTTON_ELEVATION_REQUIRED_STATE, InstallId, 1);
            // Once the work has finished, enable Close and press it to dismiss the dialog.
            if (msg == TDN_TIMER && progress != null && progress.IsCompleted)
            {
                SendMessageW(hwnd, TDM_ENABLE_BUTTON, IdClose, 1);
                SendMessageW(hwnd, TDM_CLICK_BUTTON, IdClose, 0);
            }
            // A nonzero return from a button-click notification keeps the dialog open, so a user's
            // click is ignored while the work runs. Once IsCompleted is true, the timer branch's
            // programmatic click gets 0 and the dialog closes. Every other notification also
            // returns 0.
            return msg == TDN_BUTTON_CLICKED && progress != null && !progress.IsCompleted ? 1 : 0;
        };
        try
        {
            // cbSize is measured from the packed struct, so the size the API reads matches this
            // layout. The progress variant uses its own flag and common-button values, and the
            // install and result variants share another flag value. The window title is the same
            // fixed string in every dialog.
            var config = new Config
            {
                cbSize = (uint)Marshal.SizeOf<Config>(),
                dwFlags = progress != null ? 0xC00 : 0x8,
                dwCommonButtons = progress != null ? 0x20 : install ? 0x8 : 0x1,
                pszWindowTitle = Native("DalriFen"),
                pszMainIcon = icon,
                pszMainInstruction = Native(main),
                pszContent = Native(content),
                pszFooter = Native(footer),
                pszFooterIcon = footer != null ? Warning : 0,
                pfCallback = Marshal.GetFunctionPointerForDelegate(callback),
            };
            // Only the Install dialog gets a custom button, and it is also made the default. It is
            // copied into unmanaged memory because the config holds a pointer to an array of
            // buttons, here an array of length one.
            if (install)
            {
                buttons = Marshal.AllocHGlobal(Marshal.SizeOf<Button>());
                // Passing false means no earlier contents are freed first, which suits freshly
                // allocated memory. The Text pointer comes from Native, so the label is freed
                // together with the other strings.
                Marshal.StructureToPtr(new Button { Id = InstallId, Text = Native(T("install")) }, buttons, false);
                config.cButtons = 1;
                config.pButtons = buttons;
                config.nDefaultButton = InstallId;
            }
            var ok = TaskDialogIndirect(ref config, out var button, 0, 0);
            // Placed after the native call, so the delegate is certain to stay alive for the whole
            // time native code may call it.
            GC.KeepAlive(callback);
            // A nonzero HRESULT means the dialog did not run successfully, and button may not hold
            // a real ID. IdCancel is returned instead, and callers treat it like any non-Install
            // choice.
            return ok == 0 ? button : IdCancel;
        }
        finally
        {
            // Runs on every exit, including an exception during marshaling. Every pointer here
            // came from StringToHGlobalUni or AllocHGlobal, so FreeHGlobal is the matching
            // release.
            foreach (var s in strings) Marshal.FreeHGlobal(s);
            if (buttons != 0) Marshal.FreeHGlobal(buttons);
        }
    }

    /// <summary>
    /// Each Texts entry lists its translations in exactly this order, so a position here is an
    /// index into every array.
    /// </summary>
    static readonly string[] Langs = ["tr", "en", "de", "fr", "es", "pt", "ru", "ja", "ko", "zh"];
    /// <summary>
    /// Computed once, when the type initializes, as the index of the current UI language's
    /// two-letter code. For example, de gives 2. A language missing from the list, such as it,
    /// gives -1 and falls back to 1, which is en.
    /// </summary>
    static readonly int Lang = Array.IndexOf(Langs, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) is >= 0 and var i ? i : 1;

    /// <summary>
    /// An unknown ID throws KeyNotFoundException. Every entry must hold one translation per
    /// language in Langs, because Lang can be any index from 0 to 9.
    /// </summary>
    static string T(string id) => Texts[id][Lang];

    /// <summary>
    /// Keys are the IDs passed to T. Failure maps exit codes to the e-prefixed entries. The code
    /// entry is a format string whose {0} receives any exit code not mapped to its own entry.
    /// </summary>
    static readonly Dictionary<string, string[]> Texts = new()
    {
        ["main"] = ["İşlemci sıcaklığını Welvavel'de göster", "Show the CPU temperature in Welvavel",
            "CPU-Temperatur in Welvavel anzeigen", "Afficher la température du processeur dans Welvavel",
            "Mostrar la temperatura del procesador en Welvavel", "Mostrar a temperatura do processador no Welvavel",
            "Показывать температуру процессора в Welvavel", "DaveにCPU 温度を表示", "Dave에 CPU 온도 표시", "在 Welvavel 中显示 CPU 温度"],
        ["body"] = ["Windows birçok bilgisayarda işlemci sıcaklığını vermiyor. DalriFen, imzalı PawnIO sürücüsünü (LibreHardwareMonitor ve FanControl de kullanır) resmî sayfasından indirip kurar ve sıcaklığı Welvavel için okuyan küçük bir yardımcı ekler. Windows bir kez yönetici onayı ister.",
            "On many computers Windows doesn't provide the CPU temperature. DalriFen downloads the signed PawnIO driver (also used by LibreHardwareMonitor and FanControl) from its official page, installs it and adds a small helper that reads the temperature for Welvavel. Windows asks for administrator approval once.",
            "Auf vielen PCs liefert Windows die CPU-Temperatur nicht. DalriFen lädt den signierten PawnIO-Treiber (den auch LibreHardwareMonitor und FanControl nutzen) von seiner offiziellen Seite, installiert ihn und fügt einen kleinen Helfer hinzu, der die Temperatur für Welvavel liest. Windows fragt einmal nach Administratorrechten.",
            "Sur beaucoup d’ordinateurs, Windows ne fournit pas la température du processeur. DalriFen télécharge le pilote signé PawnIO (utilisé aussi par LibreHardwareMonitor et FanControl) depuis sa page officielle, l’installe et ajoute un petit assistant qui lit la température pour Welvavel. Windows demande une seule fois l’autorisation administrateur.",
            "En muchos ordenadores Windows no ofrece la temperatura del procesador. DalriFen descarga el controlador firmado PawnIO (que también usan LibreHardwareMonitor y FanControl) desde su página oficial, lo instala y añade un pequeño asistente que lee la temperatura para Welvavel. Windows pide aprobación de administrador una sola vez.",
            "Em muitos computadores o Windows não informa a temperatura do processador. O DalriFen baixa o driver assinado PawnIO (também usado pelo LibreHardwareMonitor e pelo FanControl) da página oficial, instala-o e adiciona um pequeno auxiliar que lê a temperatura para o Welvavel. O Windows pede aprovação de administrador uma vez.",
            "На многих компьютерах Windows не сообщает температуру процессора. DalriFen скачивает подписанный драйвер PawnIO (его используют также LibreHardwareMonitor и FanControl) с официальной страницы, устанавливает его и добавляет небольшой помощник, который читает температуру для Welvavel. Windows один раз попросит подтверждение администратора.",
            "多くのパソコンでは、WindowsがCPU 温度を提供しません。Welvavel Sensorsは署名付きのPawnIOドライバー（LibreHardwareMonitorやFanControlも使用）を公式ページからダウンロードしてインストールし、Daveのために温度を読み取る小さなヘルパーを追加します。Windowsが一度だけ管理者の承認を求めます。",
            "많은 컴퓨터에서 Windows는 CPU 온도를 알려 주지 않아요. Welvavel Sensors는 서명된 PawnIO 드라이버(LibreHardwareMonitor와 FanControl도 사용)를 공식 페이지에서 내려받아 설치하고, Dave를 위해 온도를 읽는 작은 도우미를 추가해요. Windows가 관리자 승인을 한 번 요청해요.",
            "在许多电脑上，Windows 不提供 CPU 温度。DalriFen 会从官方页面下载并安装已签名的 PawnIO 驱动（LibreHardwareMonitor 和 FanControl 也在使用），并添加一个为 Welvavel 读取温度的小型助手。Windows 只会请求一次管理员批准。"],
        ["again"] = ["DalriFen bu bilgisayarda zaten kurulu; bu sürümle yenilenir.",
            "DalriFen is already installed on this computer; it will be updated to this version.",
            "DalriFen ist auf diesem PC bereits installiert; es wird auf diese Version aktualisiert.",
            "DalriFen est déjà installé sur cet ordinateur ; il sera mis à jour vers cette version.",
            "DalriFen ya está instalado en este ordenador; se actualizará a esta versión.",
            "O DalriFen já está instalado neste computador; ele será atualizado para esta versão.",
            "DalriFen уже установлен на этом компьютере; он будет обновлён до этой версии.",
            "Welvavel Sensorsはこのパソコンにすでにインストールされています。このバージョンに更新します。",
            "Welvavel Sensors가 이 컴퓨터에 이미 설치되어 있어요. 이 버전으로 업데이트해요.",
            "此电脑上已安装 DalriFen；将更新到此版本。"],
        ["note"] = ["Yardımcı yalnızca sıcaklığı ve oyunların FPS'ini okur ve Welvavel açıkken çalışır; Windows Ayarlar → Uygulamalar'dan \"DalriFen\" olarak kaldırılabilir. Çekirdek sürücüleri hile korumalı oyunlarda risk taşır: dereceli maçlardan önce Welvavel'i kapat.",
            "The helper only reads the temperature and games' FPS and runs while Welvavel is open; you can remove it as \"DalriFen\" in Windows Settings → Apps. Kernel drivers carry a risk in games with anti-cheat: quit Welvavel before ranked matches.",
            "Der Helfer liest nur die Temperatur und die FPS von Spielen und läuft, solange Welvavel offen ist; du kannst ihn unter Windows-Einstellungen → Apps als „DalriFen“ entfernen. Kerneltreiber sind in Spielen mit Anti-Cheat ein Risiko: Beende Welvavel vor Ranglistenspielen.",
            "L’assistant lit seulement la température et les FPS des jeux et fonctionne tant que Welvavel est ouvert ; tu peux le supprimer sous le nom « DalriFen » dans Paramètres Windows → Applications. Les pilotes noyau présentent un risque dans les jeux avec anti-triche : quitte Welvavel avant les parties classées.",
            "El asistente solo lee la temperatura y los FPS de los juegos y funciona mientras Welvavel está abierto; puedes quitarlo como «DalriFen» en Configuración de Windows → Aplicaciones. Los controladores de kernel suponen un riesgo en juegos con antitrampas: cierra Welvavel antes de las partidas clasificatorias.",
            "O auxiliar só lê a temperatura e o FPS dos jogos e funciona enquanto o Welvavel está aberto; você pode removê-lo como \"DalriFen\" em Configurações do Windows → Aplicativos. Drivers de kernel trazem risco em jogos com anti-cheat: feche o Welvavel antes de partidas ranqueadas.",
            "Помощник только читает температуру и FPS игр и работает, пока открыт Welvavel; его можно удалить как «DalriFen» в Параметрах Windows → Приложения. Драйверы ядра несут риск в играх с античитом: закрывайте Welvavel перед рейтинговыми матчами.",
            "ヘルパーは温度とゲームの FPS を読み取るだけで、Daveが開いている間だけ動作します。Windowsの設定 → アプリから「DalriFen」として削除できます。カーネルドライバーはアンチチートのあるゲームでリスクがあります。ランクマッチの前にDaveを終了してください。",
            "도우미는 온도와 게임 FPS만 읽고 Dave가 열려 있는 동안만 실행돼요. Windows 설정 → 앱에서 \"DalriFen\"로 제거할 수 있어요. 커널 드라이버는 안티치트가 있는 게임에서 위험이 있어요. 랭크 게임 전에는 Dave를 종료하세요.",
            "助手只读取温度和游戏 FPS，并且只在 Welvavel 打开时运行；可在 Windows 设置 → 应用 中以“DalriFen”卸载。内核驱动在带反作弊的游戏中存在风险：排位赛前请退出 Welvavel。"],
        ["install"] = ["Kur", "Install", "Installieren", "Installer", "Instalar", "Instalar", "Установить", "インストール", "설치", "安装"],
        ["working"] = ["Kuruluyor…", "Installing…", "Wird installiert…", "Installation…", "Instalando…", "Instalando…", "Установка…", "インストールしています…", "설치하는 중…", "正在安装…"],
        ["workingBody"] = ["PawnIO indirilip kuruluyor; birkaç saniye sürer.", "Downloading and installing PawnIO; this takes a few seconds.",
            "PawnIO wird heruntergeladen und installiert; das dauert ein paar Sekunden.",
            "Téléchargement et installation de PawnIO ; cela prend quelques secondes.", "Descargando e instalando PawnIO; tarda unos segundos.",
            "Baixando e instalando o PawnIO; leva alguns segundos.", "Скачивание и установка PawnIO; это займёт несколько секунд.",
            "PawnIOをダウンロードしてインストールしています。数秒かかります。", "PawnIO를 내려받아 설치하는 중이에요. 몇 초 걸려요.", "正在下载并安装 PawnIO，需要几秒钟。"],
        ["done"] = ["DalriFen kuruldu", "DalriFen is installed", "DalriFen ist installiert", "DalriFen est installé",
            "DalriFen está instalado", "O DalriFen está instalado", "DalriFen установлен", "Welvavel Sensorsをインストールしました",
            "Welvavel Sensors를 설치했어요", "已安装 DalriFen"],
        ["doneBody"] = ["Welvavel açıkken işlemci sıcaklığını gösterir; birkaç saniye içinde görünür.",
            "Welvavel shows the CPU temperature while it's open; it appears within a few seconds.", "Welvavel zeigt die CPU-Temperatur, solange es geöffnet ist; sie erscheint in wenigen Sekunden.",
            "Welvavel affiche la température du processeur tant qu’il est ouvert ; elle apparaît en quelques secondes.", "Welvavel muestra la temperatura del procesador mientras está abierto; aparece en unos segundos.",
            "O Welvavel mostra a temperatura do processador enquanto está aberto; ela aparece em alguns segundos.", "Welvavel показывает температуру процессора, пока он открыт; она появится через несколько секунд.",
            "Daveが開いている間、CPU 温度を表示します。数秒で表示されます。", "Dave가 열려 있는 동안 CPU 온도를 보여 줘요. 몇 초 안에 나타나요.", "Welvavel 打开时会显示 CPU 温度，几秒内就会出现。"],
        ["reboot"] = ["Sıcaklığın görünmesi için bilgisayarı bir kez yeniden başlat.", "Restart the computer once for the temperature to appear.",
            "Starte den PC einmal neu, damit die Temperatur erscheint.", "Redémarre l’ordinateur une fois pour que la température apparaisse.",
            "Reinicia el ordenador una vez para que aparezca la temperatura.", "Reinicie o computador uma vez para a temperatura aparecer.",
            "Перезагрузите компьютер один раз, чтобы температура появилась.", "温度を表示するには、パソコンを一度再起動してください。",
            "온도가 보이려면 컴퓨터를 한 번 다시 시작하세요.", "请重启电脑一次，温度才会显示。"],
        ["fail"] = ["Kurulamadı", "Couldn't install it", "Installation fehlgeschlagen", "Installation impossible", "No se pudo instalar", "Não foi possível instalar",
            "Не удалось установить", "インストールできませんでした", "설치하지 못했어요", "无法安装"],
        ["e5"] = ["Yönetici onayı gerekiyor.", "Administrator approval is required.", "Administratorbestätigung erforderlich.", "Une autorisation administrateur est nécessaire.",
            "Se necesita aprobación de administrador.", "É necessária a aprovação de administrador.", "Нужно подтверждение администратора.",
            "管理者の承認が必要です。", "관리자 승인이 필요해요.", "需要管理员批准。"],
        ["e20"] = ["PawnIO indirilemedi; internet bağlantını kontrol et.", "Couldn't download PawnIO; check your internet connection.",
            "PawnIO konnte nicht heruntergeladen werden; prüfe deine Internetverbindung.", "Impossible de télécharger PawnIO ; vérifie ta connexion internet.",
            "No se pudo descargar PawnIO; revisa tu conexión a internet.", "Não foi possível baixar o PawnIO; verifique sua conexão.",
            "Не удалось скачать PawnIO; проверьте подключение к интернету.", "PawnIOをダウンロードできませんでした。インターネット接続を確認してください。",
            "PawnIO를 내려받지 못했어요. 인터넷 연결을 확인하세요.", "无法下载 PawnIO；请检查网络连接。"],
        ["e21"] = ["İndirilen dosya doğrulanamadı; güvenlik için kurulmadı.", "The downloaded file couldn't be verified, so it wasn't installed.",
            "Die heruntergeladene Datei ließ sich nicht prüfen und wurde deshalb nicht installiert.", "Le fichier téléchargé n’a pas pu être vérifié ; il n’a pas été installé.",
            "No se pudo verificar el archivo descargado, así que no se instaló.", "Não foi possível verificar o arquivo baixado, então ele não foi instalado.",
            "Не удалось проверить скачанный файл, поэтому он не установлен.", "ダウンロードしたファイルを検証できなかったため、インストールしませんでした。",
            "내려받은 파일을 확인할 수 없어 설치하지 않았어요.", "无法验证下载的文件，因此未安装。"],
        ["e22"] = ["PawnIO kurulamadı.", "Couldn't install PawnIO.", "PawnIO konnte nicht installiert werden.", "Impossible d’installer PawnIO.",
            "No se pudo instalar PawnIO.", "Não foi possível instalar o PawnIO.", "Не удалось установить PawnIO.", "PawnIOをインストールできませんでした。",
            "PawnIO를 설치하지 못했어요.", "无法安装 PawnIO。"],
        ["e30"] = ["Görev zamanlayıcıya eklenemedi.", "Couldn't add it to Task Scheduler.", "Konnte nicht zur Aufgabenplanung hinzugefügt werden.",
            "Impossible de l’ajouter au Planificateur de tâches.", "No se pudo añadir al Programador de tareas.", "Não foi possível adicionar ao Agendador de Tarefas.",
            "Не удалось добавить в Планировщик заданий.", "タスクスケジューラーに追加できませんでした。", "작업 스케줄러에 추가하지 못했어요.", "无法添加到任务计划程序。"],
        ["code"] = ["Hata kodu: {0}", "Error code: {0}", "Fehlercode: {0}", "Code d’erreur : {0}", "Código de error: {0}", "Código de erro: {0}",
            "Код ошибки: {0}", "エラーコード: {0}", "오류 코드: {0}", "错误代码：{0}"],
    };

    /// <summary>
    /// Matches the native callback signature, which returns an HRESULT. The last argument carries
    /// the config's lpCallbackData, which goes unused because Dialog captures its state in the
    /// closure.
    /// </summary>
    delegate int Callback(nint hwnd, uint msg, nint wParam, nint lParam, nint data);

    /// <summary>
    /// Pack = 1 removes padding, so field offsets follow this declaration order exactly as the API
    /// reads them. Reordering or retyping a field would shift every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    struct Config
    {
        public uint cbSize;
        /// <summary>
        /// Both stay zero, so the dialog has no owner window and no module for string or icon
        /// resources.
        /// </summary>
        public nint hwndParent, hInstance;
        public int dwFlags, dwCommonButtons;
        /// <summary>
        /// pszMainIcon holds one of the stock icon IDs above, or zero for no icon, which is what
        /// the progress dialog passes.
        /// </summary>
        public nint pszWindowTitle, pszMainIcon, pszMainInstruction, pszContent;
        public uint cButtons;
        public nint pButtons;
        public int nDefaultButton;
        public uint cRadioButtons;
        public nint pRadioButtons;
        public int nDefaultRadioButton;
        /// <summary>
        /// pszFooterIcon likewise holds a stock icon ID, and it is set only when a footer is given.
        /// </summary>
        public nint pszVerificationText, pszExpandedInformation, pszExpandedControlText, pszCollapsedControlText, pszFooterIcon, pszFooter;
        public nint pfCallback, lpCallbackData;
        public uint cxWidth;
    }

    /// <summary>
    /// One custom button entry: the ID reported when the button is pressed, followed by a pointer
    /// to its UTF-16 label.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Button
    {
        public int Id;
        public nint Text;
    }
}
