/*
 * Supplies the shell's own texts in Persian, Arabic or English according to App.Lang, and builds
 * the self-contained HTML page shown while the panel is unavailable. T looks up a key and picks
 * the column for the language, and Rtl sets the page direction. Page assembles the document from
 * escaped text, an optional spinner and an optional Start button that posts the message start to
 * the hosting WebView2.
 */
using System.Collections.Generic;
using System.Net;

namespace DMAIPro
{
    // The strings the shell prints itself, while the panel cannot answer: in Persian, Arabic or English
    // after the chosen language, right-to-left for Persian and Arabic (BOT-SHELL §2).
    static class Txt
    {
        static readonly Dictionary<string, string[]> S = new Dictionary<string, string[]>
        {
            { "open",      new[] { "باز کردن DMAI Pro", "فتح DMAI Pro", "Open DMAI Pro" } },
            { "browser",   new[] { "باز کردن پنل در مرورگر", "فتح اللوحة في المتصفح", "Open the panel in the browser" } },
            { "stop",      new[] { "خاموش کردن ربات (دیگر جواب نمی\u200Cدهد)", "إيقاف الروبوت (لن يرد بعد الآن)", "Stop the bot (it stops answering)" } },
            { "close",     new[] { "بستن این پنجره و آیکن (ربات روشن می\u200Cماند)", "إغلاق هذه النافذة والأيقونة (يبقى الروبوت يعمل)", "Close this window and icon (the bot keeps running)" } },
            { "stopq",     new[] { "ربات خاموش شود؟ تا وقتی دوباره روشنش نکنید، به هیچ پیامی جواب نمی\u200Cدهد.", "هل تريد إيقاف الروبوت؟ لن يرد على أي رسالة حتى تشغّله من جديد.", "Stop the bot? It will not answer any message until you start it again." } },
            { "hidden",    new[] { "DMAI Pro روشن است و به پیام\u200Cها جواب می\u200Cدهد. از آیکن کنار ساعت دوباره بازش کنید.", "DMAI Pro يعمل ويرد على الرسائل. افتحه من جديد من الأيقونة بجانب الساعة.", "DMAI Pro is still running and answering messages. Open it again from the icon next to the clock." } },
            { "starting",  new[] { "DMAI Pro در حال روشن شدن است…", "جارٍ تشغيل DMAI Pro…", "Starting DMAI Pro…" } },
            { "starting2", new[] { "اولین بار ممکن است تا دو دقیقه طول بکشد.", "قد يستغرق ذلك حتى دقيقتين في المرة الأولى.", "The first time it can take up to two minutes." } },
            { "down",      new[] { "DMAI Pro روشن نیست", "DMAI Pro لا يعمل", "DMAI Pro is not running" } },
            { "down2",     new[] { "تا وقتی روشن نشود، به پیام\u200Cها جواب داده نمی\u200Cشود.", "لن يتم الرد على الرسائل حتى يتم تشغيله.", "Messages are not answered until it is started." } },
            { "start",     new[] { "روشن کردن", "تشغيل", "Start" } },
            { "nostart",   new[] { "روشن نشد. فایل start.bat را در پوشه\u200Cی برنامه اجرا کنید یا گزارش logs\\start.log را ببینید.", "لم يبدأ التشغيل. شغّل start.bat في مجلد البرنامج أو راجع السجل logs\\start.log.", "It did not start. Run start.bat in the program folder, or see logs\\start.log." } }
        };

        public static string T(string k)
        {
            // fa picks column 0 and ar column 1; any other value, including an unknown one, picks
            // column 2, English. An unknown key comes back as itself, so a missing text shows its
            // key instead of failing.
            int i = App.Lang == "fa" ? 0 : App.Lang == "ar" ? 1 : 2;
            return S.ContainsKey(k) ? S[k][i] : k;
        }

        /// <summary>
        /// Sets the dir attribute in Page, so Persian and Arabic text flows right to left.
        /// </summary>
        public static bool Rtl { get { return App.Lang == "fa" || App.Lang == "ar"; } }

        // Before the panel exists (or when it is not answering), the same welcome screen is shown, in
        // the shell's own way and language: a page painted by the program, never a local disk file.
        static string Esc(string s) { return WebUtility.HtmlEncode(s); }

        /// <summary>
        /// Title, line and button text go through HtmlEncode, so characters such as &lt; or &amp;
        /// show as text. lang and dir come from App.Lang and Rtl. The button disables itself on the
        /// first click, so only one start message is posted, and it works only inside WebView2,
        /// where window.chrome.webview is defined.
        /// </summary>
        public static string Page(string title, string line, bool spinner, bool button)
        {
            return "<!doctype html><html lang=\"" + App.Lang + "\" dir=\"" + (Rtl ? "rtl" : "ltr") + "\"><head>"
                + "<meta charset=\"utf-8\"><title>DMAI Pro</title>"
                + "<style>html,body{height:100%;margin:0}body{display:grid;place-items:center;background:#f6f4fb;color:#2a1838;"
                + "font:16px/1.7 'Segoe UI',Tahoma,sans-serif}.c{text-align:center;max-width:460px;padding:24px}"
                + "h1{font-size:22px;margin:16px 0 6px}p{margin:0;color:#5d4a6c}"
                + ".s{width:44px;height:44px;margin:auto;border:4px solid #e3d6f5;border-top-color:#8a3ffc;border-radius:50%;animation:r 1s linear infinite}"
                + "@keyframes r{to{transform:rotate(360deg)}}"
                + "button{margin-top:22px;font:600 16px 'Segoe UI',Tahoma,sans-serif;padding:10px 28px;border:0;"
                + "border-radius:10px;color:#fff;background:linear-gradient(120deg,#8a3ffc,#e8338b);cursor:pointer}</style></head>"
                + "<body><div class=\"c\">"
                + (spinner ? "<div class=\"s\"></div>" : "")
                + "<h1>" + Esc(title) + "</h1><p id=\"l\">" + Esc(line) + "</p>"
                + (button ? "<button onclick=\"this.disabled=true;window.chrome.webview.postMessage('start')\">" + Esc(T("start")) + "</button>" : "")
                + "</div></body></html>";
        }
    }
}
