/*
 * Holds every user-facing text of the setup as an English and Persian pair under a string key, and
 * returns the form for the current language. Tr looks a key up and picks a side by the static
 * Persian flag, and F passes that text to string.Format. Persian is set once from the Windows
 * display language when the class is first used. It stays a public field, so code may switch it at
 * any time and later lookups follow.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ValriVio
{
    /// <summary>The setup's text in English and Persian.</summary>
    static class Strings
    {
        // Persian when Windows shows its own text in Persian.
        public static bool Persian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fa";

        /// <summary>
        /// Reads Persian on every call, so a switch takes effect at once. An unknown key makes the
        /// dictionary indexer throw KeyNotFoundException; there is no fallback to the other
        /// language.
        /// </summary>
        public static string Tr(string key) => Persian ? Text[key].Fa : Text[key].En;

        /// <summary>
        /// Fills the chosen text's numbered placeholders in order. Example: F("ErrDiskFull", 12)
        /// gives "Not enough disk space: 12 MB more is needed." in English. Passing fewer arguments
        /// than the highest placeholder needs makes string.Format throw FormatException.
        /// </summary>
        public static string F(string key, params object[] args) => string.Format(Tr(key), args);

        /// <summary>
        /// Keys match exactly and case-sensitively. Each pair must use the same placeholder numbers
        /// in both languages, since F hands one argument list to whichever side is chosen.
        /// </summary>
        static readonly Dictionary<string, (string En, string Fa)> Text = new Dictionary<string, (string, string)>
        {
            // Lang stores the other language's name on each side, so in English it reads as the
            // Persian option and in Persian as English. Name is the same in both languages.
            ["Accept"] = ("I accept the terms of use and the privacy policy", "شرایط استفاده و سیاست حریم خصوصی را می‌پذیرم"),
            ["Cancel"] = ("Cancel", "انصراف"),
            ["Change"] = ("Change", "تغییر"),
            ["Checking"] = ("Checking the file…", "در حال بررسی فایل…"),
            ["Close"] = ("Close", "بستن"),
            ["Closing"] = ("Closing Dordabex…", "در حال بستن Dordabex…"),
            ["Desktop"] = ("Create a desktop shortcut", "میان‌بر روی دسکتاپ"),
            ["DownloadDetail"] = ("{0} of {1} MB · {2} MB/s", "{0} از {1} مگابایت · {2} مگابایت بر ثانیه"),
            ["Downloading"] = ("Downloading…", "در حال دانلود…"),
            ["ErrBadFile"] = ("The downloaded file is damaged or not genuine.", "فایل دریافت‌شده خراب است یا اصل نیست."),
            ["ErrDiskFull"] = ("Not enough disk space: {0} MB more is needed.", "فضای دیسک کافی نیست: {0} مگابایت دیگر لازم است."),
            ["ErrInstall"] = ("Installation failed: {0}", "نصب انجام نشد: {0}"),
            ["ErrNetwork"] = ("Could not reach the server. Check your internet connection.", "ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کنید."),
            ["ErrTitle"] = ("Something went wrong", "مشکلی پیش آمد"),
            ["Install"] = ("Install", "نصب"),
            ["Installed"] = ("Version {0} is installed", "نسخه {0} نصب است"),
            ["Installing"] = ("Installing…", "در حال نصب…"),
            ["InstallTo"] = ("Install to", "محل نصب"),
            ["KeepData"] = ("Keep my settings and data", "تنظیمات و داده‌هایم بمانند"),
            ["KeepDataHint"] = ("They are used again if you reinstall Dordabex.", "اگر Dordabex را دوباره نصب کنید، از آن‌ها استفاده می‌شود."),
            ["Lang"] = ("فارسی", "English"),
            ["Name"] = ("Dordabex", "Dordabex"),
            ["NewerInstalled"] = ("A newer version ({0}) is already installed", "نسخه جدیدتری ({0}) از قبل نصب است"),
            ["NotInstalled"] = ("Dordabex is not installed", "Dordabex نصب نیست"),
            ["Open"] = ("Open Dordabex", "باز کردن Dordabex"),
            ["Preparing"] = ("Preparing…", "در حال آماده‌سازی…"),
            ["Privacy"] = ("Privacy policy", "حریم خصوصی"),
            ["Ready"] = ("Dordabex is ready", "Dordabex آماده است"),
            ["ReadySub"] = ("Installation is complete.", "نصب کامل شد."),
            ["Reinstall"] = ("Reinstall", "نصب دوباره"),
            ["Remove"] = ("Uninstall", "حذف"),
            ["Removed"] = ("Dordabex was removed", "Dordabex حذف شد"),
            ["RemovedAll"] = ("Its settings and data were removed too.", "تنظیمات و داده‌ها هم پاک شدند."),
            ["RemovedKept"] = ("Your settings and data were kept.", "تنظیمات و داده‌های شما نگه داشته شدند."),
            ["RemoveSub"] = ("Dordabex and its service will be removed from this computer.", "Dordabex و سرویس آن از این رایانه حذف می‌شوند."),
            ["RemoveTitle"] = ("Uninstall Dordabex", "حذف Dordabex"),
            ["Removing"] = ("Removing…", "در حال حذف…"),
            ["RemovingOld"] = ("Removing the old version…", "در حال حذف نسخه قدیمی…"),
            ["Retry"] = ("Try again", "تلاش دوباره"),
            ["Tagline"] = ("Protection that stays on", "محافظتی که همیشه روشن است"),
            ["Terms"] = ("Terms of use", "شرایط استفاده"),
            ["Update"] = ("Update to {0}", "به‌روزرسانی به {0}"),
            ["Updated"] = ("Updated to {0}", "به نسخه {0} به‌روز شد"),
            ["Updating"] = ("Updating…", "در حال به‌روزرسانی…"),
        };
    }
}
