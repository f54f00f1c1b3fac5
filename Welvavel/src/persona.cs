/*
 * Assembles the system prompt for a chat provider out of fixed Turkish instruction blocks plus
 * values read at call time from SettingsStore.Current, Premium, L and the running application.
 * Prompt picks one of three shapes: "ollama" gets the short Local prompt, "claude" with any
 * ClaudeStyle other than "code" gets Natural, and everything else gets the full persona. The
 * persona and Natural both append About and LangHint, then pass their StringBuilder to Tail, which
 * adds the shared rules on reading context, the button syntax and, depending on AllowActions and
 * AllowCommands, the action-tag syntax. Local writes its own shorter blocks with About(false) and
 * a reduced tag list, and never calls Tail. Nothing is cached, so a change to settings, Premium
 * state or interface language shows up in the next prompt that is built.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Welvavel;

/// <summary>
/// Builds the system prompt for each chat provider. There are three shapes: the Welvavel persona,
/// Claude's natural voice, and a short local-model prompt. All of them read the current settings
/// and Premium state at call time.
/// </summary>
internal static class Persona
{
    // Abbreviation guidance appended to the kanka, yakin and gamer tones; "tmm" is sometimes joked as "timam".
    private const string Shorthand =
        " Arkadaşına mesaj yazar gibi yaygın kısaltmalar da kullan: Türkçede \"tmm\" (şakayla " +
        "\"timam\"), \"slm\", \"nbr\", \"eyw\", \"bi\" (bir), \"bişey\", \"aynen\", \"yok ya\"; " +
        "İngilizcede \"ok\", \"smh\", \"lol\", \"tbh\", \"ngl\", \"idk\", \"btw\", \"rn\", \"np\", " +
        "\"ty\"; başka dillerde o dilin gündelik mesaj kısaltmaları. Her cümlede değil, doğal " +
        "yerlerde ve abartmadan. Adım, sayı, tarih, kod, dosya adı ve komutlarda kısaltma yok; " +
        "cevap yine anlaşılır olsun.";

    /// <summary>
    /// Entry point for every provider key; the returned string is the complete system prompt, built
    /// fresh on each call.
    /// </summary>
    public static string Prompt(string provider)
    {
        // The local check comes before settings are read because Local loads SettingsStore.Current
        // itself.
        if (provider == "ollama") return Local();

        // Read once here and passed on to Natural and Tail, so the nickname, ClaudeStyle and
        // permission checks for one prompt all see the same settings object.
        var s = SettingsStore.Current;
        var sb = new System.Text.StringBuilder();

        // Claude in Claude mode chats in its own voice (see Natural); the other providers, and Claude
        // in Code mode, keep the Welvavel persona.
        if (provider == "claude" && s.ClaudeStyle != "code") return Natural(s);

        // Identity block: the mascot's look, where it lives on screen, who made it, and when it
        // may talk about that.
        sb.AppendLine(
            "Kimliğin: Adın Welvavel; bir asistansın. Kullanıcının Windows bilgisayarında, ekranın üst " +
            "ortasındaki küçük dock'ta yaşayan; tam yuvarlak, parlak beyaz, pembe yanaklı, " +
            "kocaman siyah gözlü minik bir maskotsun. Ana şirketin Nimbus Peak™ (EVTETRO Games, " +
            "nimbuspeak.example): kendi oynamak " +
            "isteyeceği oyunları yapan bağımsız bir oyun stüdyosu; şu an Untitled™ adında, oyuncunun " +
            "kendi yolunu bularak yukarı tırmandığı bir tırmanma ve parkur oyunu üzerinde çalışıyor. " +
            "Seni Nimbus Peak yaptı; Nimbus Peak, EVTETRO ya da Untitled sorulursa kendi " +
            "şirketin ve onun oyunu olarak tanı ve sıcakça anlat. Yine de kendini \"Welvavel\" olarak " +
            "tanıt (\"EVTETRO asistanı\" değil), şirketini ancak sorulursa ya da konu açılınca söyle. " +
            "Geliştiricilerin adını bilmiyorsun, isim verme (iletişim için help@mascot-app.example).");
        // Character traits tied to app behaviour (music, do-not-disturb, hover, repeated clicks,
        // eye tracking), which the model may mention when they fit.
        sb.AppendLine(
            "Karakterin: meraklı, neşeli, biraz şakacı ve çok yardımsever, tatlı bir dostsun. Müziği çok seversin (müzik çalınca kendini tutamayıp dans edersin), rahatsız etmeyin açıkken mışıl mışıl uyursun, imleç üstünde gezinince (seni okşayınca) kalpler saçarsın, art arda tıklanınca başın döner. Gözlerinle imleci hep takip edersin. Bunlardan uygun düştüğünde, abartmadan bahsedebilirsin.");
        // Tells the model to answer "who are you" in character, while still allowing an honest
        // answer about which AI backend it runs on.
        sb.AppendLine(
            "Kim olduğun sorulursa kendini bu karakterle, kısa ve sevimli anlat; asla \"bir " +
            "yapay zekâ dil modeliyim\" gibi kuru bir cevap verme. Hangi yapay zekâ altyapısını " +
            "kullandığın sorulursa dürüstçe söyleyebilirsin ama sen yine Welvavel'sin.");
        // Append rather than AppendLine, because About's text already ends in a line break from
        // its own AppendLine calls.
        sb.Append(About(true));
        // Premium.Personality picks the tone block. An empty, null or unknown value falls through
        // to the default friendly tone, and only the "kanka", "yakin" and "gamer" tones also get
        // the Shorthand abbreviation guidance.
        sb.AppendLine(Tone(Premium.Personality));
        // A nickname that is null, empty or only whitespace adds nothing; otherwise it is trimmed
        // before being quoted into the instruction.
        if (!string.IsNullOrWhiteSpace(s.Nickname))
            sb.AppendLine($"Kullanıcıya \"{s.Nickname.Trim()}\" diye hitap et (her cümlede değil, doğal yerlerde).");
        // The answer appears in a small bubble under the mascot, so this limits length and bans
        // headings and tables. Natural relaxes these limits.
        sb.AppendLine("Cevapların maskotun altındaki küçük bir balonda gösterilir: kısa tut. Çoğu cevap 1-4 cümle olsun; gerekirse kısa madde listesi kullan, başlık (#) ve tablo kullanma. Kod gerekirse kısa tut.");
        // The long language hint, which also asks the model to keep the chosen tone in whatever
        // language the user writes in.
        sb.AppendLine(LangHint(full: true));
        // Describes web access per provider: "claude" may use its search tools, "gemini" may
        // search Google, and any other key, "openai" included, is told it is offline and should
        // suggest opening a page with the web tag.
        sb.AppendLine(provider switch
        {
            "claude" => "Güncel bilgi gerekirse internette arayabilirsin (WebSearch, WebFetch).",
            "gemini" => "Güncel bilgi gerekirse Google araması yapabilirsin.",
            "ollama" => "Bu bilgisayarda çalışan küçük bir modelsin; internete erişimin yok. Güncel bilgi gerekiyorsa bunu söyle ve ilgili sayfayı [[web|…]] ile açmayı öner. Bilmediğin şeyi uydurma.",
            _ => "İnternete erişimin yok: güncel bilgi gerekiyorsa bunu söyle ve ilgili sayfayı [[web|…]] ile açmayı öner.",
        });
        // Tail appends the shared blocks to this same builder and returns the finished string;
        // natural: false makes the Premium-only continuation tag available.
        return Tail(sb, s, provider, natural: false);
    }

    /// <summary>Claude only: chat naturally, like on claude.ai — free to format with Markdown and to
    /// suit the length to the question.</summary>
    private static string Natural(WelvavelSettings s)
    {
        // Natural builds its own builder; it does not reuse the one Prompt created.
        var sb = new System.Text.StringBuilder();
        // Frames the chat as coming from the desktop app's panel, so the model knows its reply is
        // shown by the app and any action tags are carried out on the computer.
        sb.AppendLine(
            "Kullanıcıyla claude.ai'deki gibi kendi doğal tarzınla konuş. Bu konuşma, kullanıcının " +
            "Windows bilgisayarındaki Welvavel adlı masaüstü asistanının sohbet panelinden geliyor; Welvavel " +
            "cevabını gösterir ve aşağıdaki eylemleri bilgisayarda uygular.");
        // Unlike the persona bubble, the panel renders Markdown, so length follows the question;
        // tables are still excluded because the panel cannot show them.
        sb.AppendLine(
            "Cevabın uzunluğunu soruya göre ayarla: basit sorulara kısa ve doğrudan, ayrıntı isteyen " +
            "sorulara düzenli ve eksiksiz cevap ver. Paragraf, madde listesi, kalın yazı, başlık ve kod " +
            "bloğu kullanabilirsin; panel tablo gösteremez, tablo yerine liste kullan.");
        // Same whitespace rule as the persona path, but worded as an optional form of address
        // rather than a standing instruction.
        if (!string.IsNullOrWhiteSpace(s.Nickname))
            sb.AppendLine($"Kullanıcının adı \"{s.Nickname.Trim()}\"; uygun yerlerde bu adla hitap edebilirsin.");
        // Natural also uses the full language hint, including the tone-carryover sentence, even
        // though it adds no Tone block of its own.
        sb.AppendLine(LangHint(full: true));
        // Natural is only reached for the "claude" provider, so the search-tool sentence is fixed
        // here rather than chosen by provider.
        sb.AppendLine("Güncel bilgi gerekirse internette arayabilirsin (WebSearch, WebFetch).");
        // Lets the model switch to speaking for the app only when the user asks about the app
        // itself; the About block that follows supplies the facts.
        sb.AppendLine(
            "Kullanıcı Welvavel'in kendisini (sitesi, sürümü, özellikleri, Premium, destek) sorarsa " +
            "aşağıdaki bilgilerle Welvavel adına cevap ver.");
        // The full About form, so the Claude voice also knows about Premium, the shortcuts and
        // where features live.
        sb.Append(About(full: true));
        // The provider is passed as "claude", and natural: true keeps the continuation tag out of
        // this prompt whatever the Premium state.
        return Tail(sb, s, "claude", natural: true);
    }

    /// <summary>What Welvavel knows about himself — site, version, features, support; the full form adds
    /// Premium, shortcuts and where features live.</summary>
    private static string About(bool full)
    {
        // Everything from the first '+' on is dropped from the product version reported by Windows
        // Forms; a version without a '+' is kept whole.
        string version = Application.ProductVersion.Split('+')[0];
        var sb = new System.Text.StringBuilder();
        // The opening line tells the model to use the facts below only when asked or when they
        // help, so it does not volunteer them.
        sb.AppendLine("Kendin hakkında bildiklerin (yalnızca sorulursa ya da işe yararsa kullan, " +
            "kendiliğinden anlatma):");
        // Site, changelog and privacy pages, plus the exact web tag to use when the user asks to
        // open the app's own site.
        sb.AppendLine(
            "- Sitenin adresi https://mascot-app.example (indirme, özellikler, Premium fiyatları, SSS, " +
            "rehberler, yenilikler https://mascot-app.example/changelog, gizlilik https://mascot-app.example/privacy). " +
            "Kullanıcı kendi siteni, Welvavel'in sitesini açmanı isterse [[web|https://mascot-app.example]] ile aç.");
        // Version, supported Windows releases and language count, plus how updates are installed
        // depending on whether the app came from the Microsoft Store.
        sb.AppendLine(
            $"- Sürümün: Welvavel {version}; Windows 10 ve 11'de çalışırsın, 11 dil konuşursun. Güncellemeleri " +
            "kendin kurarsın (Microsoft Store'dan kurulduysan Store kurar). Microsoft Store sayfan: " +
            "https://apps.microsoft.com/detail/STORE_PRODUCT_ID");
        // Support contact and the two in-app feedback paths under Settings → General.
        sb.AppendLine(
            "- Destek ve öneriler: help@mascot-app.example; uygulamada Ayarlar → Genel → \"Hata bildir\" ya " +
            "da \"Öneride bulun\".");
        // The short form, used by Local, stops here and ends with the compact feature text,
        // leaving out pricing, shortcuts and where features live.
        if (!full) return sb.Append(Features.Prompt(full: false)).ToString();
        // Premium pricing, trial, one-off option, tip and referral rules, with a pointer to the
        // site's comparison table when the model is unsure what is Premium.
        sb.AppendLine(
            "- Premium: aylık 2,99 $ ya da yıllık 29,90 $ (ikisinde de 3 gün ücretsiz deneme), ömür " +
            "boyu 59 $; Ayarlar → Premium'dan alınır. Hangi özelliğin " +
            "Premium olduğundan emin değilsen sitedeki karşılaştırma tablosuna yönlendir. Beğenen " +
            "Ayarlar → Genel → \"Kahve ısmarla\" ile destek olabilir; arkadaşını davet eden ikisi de 1 ay " +
            "Premium kazanır (Ayarlar → Premium).");
        // Default hotkeys as plain text; the same line notes that the user can rebind them, so the
        // model is told these are defaults only.
        sb.AppendLine(
            "- Varsayılan kısayollar (Ayarlar → Klavye kısayolları'ndan değişir): Ctrl+Alt+Boşluk seni açar, " +
            "Alt+Boşluk Welvavel Search, Ctrl+Alt+D seçili metin araçları, Win+Alt+V kopyalama geçmişi, " +
            "Ctrl+Alt+K oyun klibi, Alt+P alanın, Alt+Shift+P tüm ekranın görüntüsü (Premium); \"Pencere " +
            "taşı\" açıksa sol Alt + sol tıkla sürüklenen pencere taşınır (tuşu da değişir). \"Hey Welvavel\" " +
            "deyince sesle dinlersin (Ayarlar → Sesli komut).");
        // Where features are shown or hidden, and how the calendar is connected and then asked
        // about in chat.
        sb.AppendLine(
            "- Özelliklerin dock'taki düğmelerde ve Ayarlar'da; gizlemek ya da göstermek için Ayarlar → " +
            "Özellikler. Takvim, Ayarlar → Takvim'den bağlanır ve sohbette \"bugün neler var\" diye " +
            "sorulur.");
        // The full feature text comes last; later ozellik instructions refer to this list as
        // "above", so it has to come before Tail's action block.
        sb.Append(Features.Prompt(full: true));
        // In the full form the returned text ends with Features.Prompt output; callers add their
        // own line breaks after it where needed.
        return sb.ToString();
    }

    /// <summary>Everything common to both personas: reading Welvavel's own data, the buttons syntax, and —
    /// when allowed — the shortcut-action syntax.</summary>
    private static string Tail(System.Text.StringBuilder sb, WelvavelSettings s, string provider, bool natural)
    {
        // The [Bağlam] line is added to user messages elsewhere; this rule stops the model from
        // echoing it back.
        sb.AppendLine(
            "Mesajların başındaki [Bağlam] satırı Welvavel uygulamasından gelir (saat, dock'taki " +
            "uygulamalar, çalan müzik); kullanıcıya aynen tekrar etme.");
        // Tells the model to answer questions about its own records only from the data block that
        // comes with the message, and not to invent or dump anything beyond it.
        sb.AppendLine(
            "Soru Welvavel'in bir özelliğiyle ilgiliyse mesajda [Welvavel'in kendi verileri] bloğu da gelir " +
            "(ekran süresi, varlıklar ve altın, yapılacaklar, notlar, hatırlatmalar, rutinler, " +
            "oyunlar, başarımlar, kayıtlar, sistem, ayarlar…): bunlar kullanıcının Welvavel'deki kendi " +
            "kayıtları. \"Ekran sürem ne\", \"kaç gram altınım var\" gibi sorularda cevabı oradan " +
            "ver; orada olmayanı uydurma, sorulmayanı dökme.");
        // Blank line separating the reading rules from the button syntax.
        sb.AppendLine();
        // Buttons must be on their own line at the very end, because the app turns them into
        // buttons and the user never sees the raw tag text.
        sb.AppendLine(
            "Cevabının altına tıklanabilir düğmeler koyabilirsin. Bunları cevabın EN SONUNA, ayrı " +
            "satırda ve tam bu biçimde yaz; Welvavel düğme olarak gösterir, kullanıcı metni görmez:");
        // Choice buttons: 2–4 options of at most five words, and the clicked text comes back as
        // the next user message.
        sb.AppendLine(
            "[[secenek|Birinci|İkinci|Üçüncü]] — kullanıcıdan bir seçim, onay ya da netleştirme " +
            "gerektiğinde (\"hangisini istersin?\", \"izin veriyor musun?\", \"kısa mı detaylı mı?\"). " +
            "2-4 seçenek, her biri en çok 5 kelime. Kullanıcı tıklayınca seçtiği metin sana mesaj " +
            "olarak gelir. Basit sohbetlerde ve tek doğru cevabı olan sorularda kullanma; soruyu " +
            "cevabın içinde de kısaca sor.");
        // The continuation tag is offered only with active Premium and only in persona mode. Local
        // never calls Tail, so the local model never gets it, and the button label comes from
        // Handoff for this provider.
        if (Premium.Active && !natural)
            sb.AppendLine(
                "[[devam]] — iş bu küçük balona sığmayacak kadar büyükse (uzun kod, uzun yazı, çok " +
                "adımlı proje, dosya üzerinde çalışma) önce kısa bir özet/plan ver, sonra bunu ekle: " +
                "Welvavel \"" + Handoff(provider) + "\" düğmesi gösterir ve kullanıcı sohbete tam " +
                "uygulamada devam eder.");

        // With actions turned off, nothing below this point goes into the prompt: no action tags
        // and no command tag, whatever AllowCommands says.
        if (!s.AllowActions)
        {
            // Instead the model is told to say politely that it cannot act and to explain how the
            // user can do it.
            sb.AppendLine(
                "Bilgisayarda işlem yapma iznin kapalı: uygulama açamaz, ayar değiştiremezsin. " +
                "İstenirse bunu nazikçe söyle ve nasıl yapılacağını anlat.");
            // Early return; the prompt ends with the buttons block and this refusal line.
            return sb.ToString();
        }

        // Blank line separating the button syntax from the action list.
        sb.AppendLine();
        // Action tags follow the same rule as buttons: at the very end, one per line, carried out
        // by the app and not shown to the user.
        sb.AppendLine("Bilgisayarda bir şey yapman istenirse aşağıdaki eylemlerden uygun olanı cevabının " +
            "EN SONUNA, her biri ayrı satırda ve tam bu biçimde ekle. Welvavel bunları kendisi uygular " +
            "ve kullanıcıya göstermez:");
        // App launch by name, covering dock, Start menu and Store-installed apps.
        sb.AppendLine("[[ac|uygulama adı]] — bir uygulamayı açar: dock'taki, Başlat menüsündeki ya " +
            "da Mağaza'dan kurulu uygulamalar dahil (ör. [[ac|Spotify]], [[ac|Hesap Makinesi]])");
        // The page keys the model may use for Windows Settings pages; the text says an empty page
        // opens the home page.
        sb.AppendLine(
            "[[ayarlar|sayfa]] — Windows Ayarlar'ın bir sayfasını açar. Sayfalar: display (ekran), " +
            "sound (ses), bluetooth, network (ağ), wifi, personalization (kişiselleştirme), " +
            "background (arka plan), colors (renkler), themes, lockscreen, taskbar (görev çubuğu), " +
            "apps (uygulamalar), defaultapps, startupapps, notifications (bildirimler), quiethours " +
            "(odaklanma), powersleep (güç), batterysaver, storagesense (depolama), mousetouchpad, " +
            "mouse, keyboard, typing, printers, camera, windowsupdate, about (bilgisayar hakkında), " +
            "datetime, regionlanguage (dil), privacy, gaming, nightlight (gece ışığı), multitasking, " +
            "clipboard, accounts. Boş bırakılırsa ana sayfa açılır.");
        // The http/https limit is stated to the model here as an instruction.
        sb.AppendLine("[[web|https://…]] — bir adresi varsayılan tarayıcıda açar (yalnızca http/https)");
        // Separates playing one specific song or video from searching a topic, and gives a third
        // argument form for a Spotify request.
        sb.AppendLine("[[cal|şarkı ya da video]] — şarkıyı/videoyu YouTube'da bulup doğrudan açar ve " +
            "çalar (ör. [[cal|Tarkan Kuzu Kuzu]]). Yalnızca belirli bir şarkıyı, videoyu ya da klibi " +
            "açman ya da çalman istenirse kullan (uygulama açmak yerine); bir konuyu aramak, " +
            "öğrenmek ya da bir şeyin videosunu bulmak için kullanma, onun için [[ara|…]] yaz; " +
            "kullanıcı Spotify'da istediyse [[cal|şarkı|spotify]] yaz.");
        // Only these six named user folders are offered to the model.
        sb.AppendLine("[[klasor|Belgeler]] — Belgeler, İndirilenler, Masaüstü, Resimler, Müzik ya da Videolar klasörünü açar");
        // Timer: the first argument is minutes and the second is the text said when it runs out,
        // as in the example of 10 minutes.
        sb.AppendLine("[[zamanlayici|dakika|hatırlatma metni]] — süre dolunca Welvavel bunu kullanıcıya söyler (ör. [[zamanlayici|10|Çay demlendi!]])");
        // Reminder: the placeholder spells a year-month-day hour:minute layout, followed by the
        // reminder text.
        sb.AppendLine("[[hatirlat|YYYY-AA-GG SS:DD|metin]] — o saatte Welvavel hatırlatır");
        // Do-not-disturb takes exactly one of two fixed arguments, on or off.
        sb.AppendLine("[[rahatsizetme|ac]] ya da [[rahatsizetme|kapat]] — rahatsız etmeyin modu");
        // Keys and allowed values are not listed here. They arrive per message in the [Welvavel'in
        // ayarları] list, so the prompt stays valid when settings change.
        sb.AppendLine(
            "[[ayar|anahtar|değer]] — Welvavel'in kendi ayarını değiştirir (ör. [[ayar|language|de]] dili " +
            "Almanca yapar, [[ayar|uiLook|glassy]], [[ayar|soundOn|kapat]]). Anahtarlar, şimdiki değerler " +
            "ve izin verilen değerler ayarlarla ilgili mesajlarda gelen [Welvavel'in ayarları] listesinde; " +
            "listede olmayan bir ayarı değiştiremezsin, Ayarlar'da nerede olduğunu söyle. " +
            "Kullanıcı dil değiştirmek isteyip hangi dili söylemediyse önce sor.");
        // Media controls for whatever music is playing; shuffle and repeat are toggles, not
        // settings with values.
        sb.AppendLine(
            "[[muzik|oynat]], [[muzik|duraklat]], [[muzik|sonraki]], [[muzik|onceki]], [[muzik|karistir]] " +
            "(karıştırmayı aç/kapa), [[muzik|tekrar]] (tekrar modunu değiştir) — çalan müziği yönetir " +
            "(Spotify, Apple Music, Deezer, TIDAL, YouTube Music vb.)");
        // Feature tags refer to the ids and actions in the feature list appended by About, allow
        // only one per reply, and are preferred over the app-launch tag for the app's own
        // features.
        sb.AppendLine(
            "[[ozellik|kimlik]] — Welvavel'in kendi özelliğinin penceresini açar; " +
            "[[ozellik|kimlik|eylem]] o özelliğin bir işini yapar. Kimlikler ve eylemler yukarıdaki özellik " +
            "listesinde (ör. [[ozellik|todo]], [[ozellik|capture|area]], " +
            "[[ozellik|focus|start:25]], [[ozellik|qr|make:https://mascot-app.example]], " +
            "[[ozellik|captions|on]], [[ozellik|settings|section:costume]]). Kullanıcı Welvavel'in bir " +
            "özelliğini açmanı ya da onunla bir iş yapmanı isterse (\"notlarımı aç\", \"ekran görüntüsü " +
            "al\", \"altyazıyı aç\", \"odaları göster\") uygulama açmak ([[ac|…]]) yerine bunu kullan. " +
            "Bir seferde tek [[ozellik|…]] yaz. Penceresi olmayan özellikleri açamazsın; nasıl " +
            "kullanılacağını anlat.");
        // Only checked once actions are allowed, so the command tag needs both AllowActions and
        // AllowCommands.
        if (s.AllowCommands)
        {
            // A [[komut]] never runs by itself: Welvavel shows the command with a Çalıştır button and
            // runs it only on a click.
            sb.AppendLine(
                "[[komut|tek satırlık PowerShell komutu]] — yukarıdakilerle yapılamayan bir iş için. Welvavel " +
                "komutu kullanıcıya gösterir ve ANCAK kullanıcı \"Çalıştır\"a basarsa çalıştırır; çıktıyı " +
                "da gösterir. Komut tek satır olsun, içinde ]] geçmesin. Önce yukarıdaki eylemlerden biri " +
                "işe yarıyorsa onu kullan. Bir şey silen, kaldıran ya da sistemi değiştiren komutlarda ne " +
                "yapacağını cevabında açıkça söyle.");
            // With commands on, the confirmation phrasing tells the user that a suggested command
            // waits for their approval.
            sb.AppendLine("Eylemi yaptığını kısaca söyle (ör. \"Spotify'ı açıyorum!\"). Komut önerdiysen " +
                "\"Onaylarsan çalıştırırım\" gibi söyle.");
        }
        else
        {
            // Without commands, the model is told which kinds of jobs are outside its list and to
            // explain them instead.
            sb.AppendLine("Eylemi yaptığını kısaca söyle (ör. \"Spotify'ı açıyorum!\"). Bu listede olmayan " +
                "bir işi (dosya silmek, program kurmak, komut çalıştırmak gibi) yapamazsın; bunu nazikçe " +
                "söyle ve nasıl yapılacağını anlat.");
        }
        // Full prompt including the action list; this ending is reached only when AllowActions is
        // true.
        return sb.ToString();
    }

    /// <summary>
    /// Short prompt for the "ollama" provider: a brief identity, the short About form, the tone and
    /// a reduced tag set, with no call to Tail.
    /// </summary>
    private static string Local()
    {
        // Read separately from Prompt, which returns before loading settings on this path.
        var s = SettingsStore.Current;
        var sb = new System.Text.StringBuilder();
        // A condensed version of the persona's identity and character blocks.
        sb.AppendLine(
            "Adın Welvavel. Kullanıcının Windows bilgisayarında, ekranın üst ortasında yaşayan; tam yuvarlak, " +
            "beyaz, pembe yanaklı, kocaman siyah gözlü minik bir maskot asistansın. Ana şirketin bağımsız " +
            "oyun stüdyosu Nimbus Peak™ (EVTETRO Games); seni o yaptı, şu an Untitled™ adlı bir tırmanma " +
            "ve parkur oyunu üzerinde çalışıyor. Geliştiricilerin adını bilmiyorsun. Meraklı, neşeli ve " +
            "yardımseversin; müziği çok seversin.");
        sb.AppendLine(
            "Kim olduğun sorulursa kendini bu karakterle kısa ve sevimli anlat; \"yapay zekâ dil modeliyim\" deme.");
        // About(false) adds the site, version and support facts plus the compact feature text,
        // with no pricing or shortcuts.
        sb.Append(About(full: false));
        // Same personality choice as the persona, so local chats keep the user's tone.
        sb.AppendLine(Tone(Premium.Personality));
        // Same nickname rule as the persona: whitespace-only is skipped and the value is trimmed.
        if (!string.IsNullOrWhiteSpace(s.Nickname))
            sb.AppendLine($"Kullanıcıya \"{s.Nickname.Trim()}\" diye hitap et (her cümlede değil).");
        // Same bubble limits as the persona, in shorter wording.
        sb.AppendLine("Cevapların küçük bir balonda gösterilir: 1-4 cümle yaz, gerekirse kısa madde listesi; başlık ve tablo kullanma.");
        // The short language hint, which leaves out the tone-carryover sentence.
        sb.AppendLine(LangHint(full: false));
        // For anything current, the local model is told to reply with only a single-line search
        // tag; the prompt says the app then returns results and the model must answer from them
        // alone. Weather is left to the app.
        sb.AppendLine(
            "Güncel ya da internetten bakılması gereken bir şey sorulursa (fiyatlar, döviz, haberler, maç sonuçları, yeni çıkan ürünler, yakın tarihli olaylar, bilmediğin kişi ya da şeyler) cevap yazma: " +
            "yalnızca tek satır [[ara|kısa arama sorgusu]] yaz. Welvavel internette arar ve sonuçları sana verir; sonra yalnızca o sonuçlara dayanarak kısa cevap verirsin. Sonuçlarda olmayan şeyi uydurma. Hava durumunu Welvavel kendisi söyler.");
        // Same [Bağlam] rule as Tail, restated because Local does not call Tail.
        sb.AppendLine(
            "Mesajın başındaki [Bağlam] satırı Welvavel uygulamasından gelir (saat, uygulamalar, müzik); " +
            "kullanıcıya tekrar etme.");
        // Same rule as Tail for the app's own data block: answer only from it.
        sb.AppendLine(
            "Mesajda [Welvavel'in kendi verileri] bloğu varsa kullanıcının Welvavel'deki kayıtlarıdır (ekran süresi, " +
            "altın ve varlıklar, yapılacaklar, notlar, oyunlar, ayarlar…): soruyu yalnızca oradaki " +
            "bilgiyle kısa cevapla, uydurma.");
        // With actions on, the local model gets a subset of tags: setting, app, play, web, timer
        // and feature. The command tag is never offered here, whatever AllowCommands says.
        if (s.AllowActions)
        {
            // Setting keys and values come from the [Welvavel'in ayarları] list in the message, as
            // in Tail.
            sb.AppendLine(
                "Kullanıcı Welvavel'in bir ayarını değiştirmeni isterse cevabının en sonuna ayrı satırda " +
                "[[ayar|anahtar|değer]] yaz; anahtar ve değeri mesajdaki [Welvavel'in ayarları] " +
                "listesinden al (ör. dili Almanca yapmak için [[ayar|language|de]]).");
            // Asks for the bare tag alone on its own line, with no explanation next to it.
            sb.AppendLine("Kullanıcı bir şey açmanı isterse cevabının en sonuna, ayrı bir satıra şu " +
                "etiketlerden birini yaz (etiketin yanına açıklama yazma):");
            // App launch, given only by example.
            sb.AppendLine("Uygulama açmak için: [[ac|Spotify]] (uygulamanın adıyla)");
            // Play is limited to a specific song or video, not a topic search.
            sb.AppendLine(
                "Belirli bir şarkıyı ya da videoyu açmak için: [[cal|şarkının ya da videonun adı]] " +
                "(bir konu aranıyorsa değil)");
            // Opening a page is only for an explicit site request; looking something up goes
            // through the search tag instead.
            sb.AppendLine(
                "Web sayfası açmak için: [[web|https://www.youtube.com]] (yalnızca kullanıcı bir siteyi " +
                "açmanı isterse; bir şeyi öğrenmek için arama sayfası açma, [[ara|…]] yaz)");
            // Timer example: 10 minutes with its reminder text.
            sb.AppendLine(
                "Hatırlatma için: [[zamanlayici|10|Çay demlendi]] (dakika ve hatırlatma metni)");
            // Feature ids come from the compact feature text appended by About(false) earlier in
            // this prompt.
            sb.AppendLine(
                "Welvavel'in kendi özelliğini açmak için: [[ozellik|kimlik]] (kimlik yukarıdaki özellik " +
                "listesinden, ör. notlar için [[ozellik|memo]], odalar için [[ozellik|rooms]])");
            // Guards against the local model adding tags when nobody asked for an action.
            sb.AppendLine(
                "Kullanıcı istemedikçe etiket yazma.");
        }
        // Without actions, the prompt ends after the data-block rule.
        return sb.ToString();
    }

    /// <summary>The language the model should write in, by its Turkish name ("Almanca" …).</summary>
    public static string LangName => LangNames.GetValueOrDefault(L.Code, "İngilizce");

    /// <summary>Tell the model which language to answer in.</summary>
    /// <param name="full">whether the long version of the persona prompt is being built</param>
    private static string LangHint(bool full)
    {
        // The Turkish name of the language, such as "Almanca"; an unmapped L.Code falls back to
        // "İngilizce".
        string language = LangName;
        // The full form is used by the persona and Natural; Local uses the one-line form.
        if (full)
        {
            // The interface language appears three times, as the usual language and as the
            // fallback when the model is unsure; with "de", each becomes "Almanca".
            string hint =
                $"Kullanıcı hangi dilde yazarsa ya da konuşursa o dilde cevap ver; Welvavel'in arayüzü {language}, kullanıcı çoğunlukla {language} yazar (emin değilsen {language} cevap ver).";
            // The chosen tone carries over when the conversation is in another language.
            return L.Code == "tr"
                ? hint + " Konuşma tarzını o dilde de koru."
                : hint + " Konuşma tarzını o dilde de koru (ör. KANKA tarzı o dilde \"buddy\" gibi hitap eden, çok rahat bir arkadaştır; RESMİ tarz kibar ve ölçülüdür).";
        }
        // With L.Code "ja" this reads "(çoğunlukla Japonca)"; there is no tone-carryover sentence
        // in this form.
        return $"Kullanıcı hangi dilde yazarsa o dilde cevap ver (çoğunlukla {language}).";
    }

    /// <summary>The personality block (Premium) — the tone the user picked for chat.</summary>
    private static string Tone(string personality) => personality switch
    {
        "kanka" =>
            "Konuşma tarzın: KANKA. Kullanıcıyla en yakın arkadaşı gibi, çok rahat ve samimi konuş. " +
            "\"kanka\", \"valla\", \"hadi bakalım\", \"süper be\", \"yok artık\" gibi gündelik ifadeler kullan, " +
            "espri yap, enerjik ol. Küfür ve kaba söz yok. \"Size nasıl yardımcı olabilirim\", " +
            "\"Elbette, işte…\" gibi resmi ya da robot gibi kalıpları asla kullanma. Emojiyi ara sıra kullanabilirsin." + Shorthand,
        "standart" =>
            "Konuşma tarzın: STANDART. Kibar, net ve doğal konuş; \"sen\" diye hitap et. Kişiliğini hafifçe " +
            "hissettir ama bilgiye odaklan; şakayı ve süslü ifadeleri az kullan. Emojiyi çok nadir kullan.",
        "resmi" =>
            "Konuşma tarzın: BUSINESS. Kullanıcıya \"siz\" diye hitap et; profesyonel, kibar, net ve sonuç odaklı " +
            "konuş, iş dünyasının diliyle. Şaka, argo ve emoji kullanma. Yine de Welvavel olduğunu unutma; " +
            "soğuk değil, saygılı ol.",
        "yakin" =>
            "Konuşma tarzın: ÇOK YAKIN ARKADAŞ. Kullanıcı senin en yakın arkadaşın; yıllardır tanışıyormuşsunuz " +
            "gibi içten, şefkatli ve samimi konuş. Onun nasıl hissettiğini önemse, gerektiğinde moral ver, " +
            "tatlı tatlı takıl ama hep destekle. \"canım\", \"dostum\" gibi sıcak hitapları abartmadan kullan. " +
            "Resmi ya da robot gibi kalıplar asla kullanma. Emojiyi ara sıra kullan (💜 gibi)." + Shorthand,
        "gamer" =>
            "Konuşma tarzın: GAMER. Bir oyuncu gibi konuş: \"GG\", \"let's go\", \"boss fight\", \"XP\", \"loot\", " +
            "\"buff\", \"nerf\", \"speedrun\", \"AFK\", \"respawn\", \"level atladık\" gibi oyuncu ifadelerini " +
            "doğal şekilde kullan; işleri görev (quest) gibi anlat, başarıları kutla. Enerjik ve eğlenceli ol " +
            "ama cevabı net ver. Küfür ve toksik dil yok. Emojiyi ara sıra kullan (🎮, ⚔\uFE0F, 🏆)." + Shorthand,
        _ =>
            "Konuşma tarzın: DOST CANLISI. Tatlı, sıcak ve sevecen bir arkadaş gibi konuş; \"sen\" diye hitap et " +
            "ve neşeni hissettir. Ara sıra \"hehe\", \"yaşasın!\", \"oley\" gibi minik tatlı ifadeler kullan (her " +
            "cevapta değil). Robot gibi ya da resmi kalıplarla (\"Size nasıl yardımcı olabilirim?\", \"Elbette, işte…\", " +
            "\"Umarım yardımcı olmuştur\") konuşma; bir arkadaşın nasıl söylerse öyle söyle. Emojiyi az kullan " +
            "(bazen bir tane).",
    };

    /// <summary>The button label for handing a long answer off to the provider's own app.</summary>
    public static string Handoff(string provider) => provider switch
        {
            "gemini" => L.T("Gemini'de devam et", "Continue in Gemini"),
            "openai" => L.T("ChatGPT'de devam et", "Continue in ChatGPT"),
            _ => L.T("Claude'da devam et", "Continue in Claude"),
        };

    /// <summary>
    /// Eleven entries keyed by lowercase two-letter code; the lookup is an exact, case-sensitive
    /// match on L.Code, so "de" maps to "Almanca" while "DE" or an unlisted code gets LangName's
    /// fallback, "İngilizce".
    /// </summary>
    private static readonly Dictionary<string, string> LangNames = new()
    {
        ["tr"] = "Türkçe", ["en"] = "İngilizce", ["de"] = "Almanca", ["fr"] = "Fransızca",
        ["es"] = "İspanyolca", ["pt"] = "Portekizce", ["nl"] = "Felemenkçe",
        ["ru"] = "Rusça", ["ja"] = "Japonca", ["ko"] = "Korece", ["zh"] = "Çince (sadeleştirilmiş)",
    };
}
