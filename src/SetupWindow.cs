/*
 * A WPF setup window that installs, updates, reinstalls, applies an already downloaded update, or
 * uninstalls by calling Engine, showing one of four panels at a time. StartAsync picks the path
 * from the mode: Uninstall detects the install and offers removal, Apply installs a hash-checked
 * payload file directly, and the other modes fetch the manifest first, compare versions and show
 * the welcome panel. Visible text is kept as deferred functions and resource keys, so
 * ApplyLanguage can redraw everything after a language toggle. _busy blocks closing during install
 * or removal. _stoppedApp and _installed decide whether closing relaunches the old app. With Auto
 * set, the window moves through its steps on timers instead of waiting for clicks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ValriVio
{
    public partial class SetupWindow : Window
    {
        private static readonly FontFamily LatinFont = new FontFamily("Segoe UI Variable Text, Segoe UI");
        private static FontFamily _persianFont;
        /// <summary>
        /// Created on first access and cached in _persianFont; the font is loaded from the
        /// application's own packed resources.
        /// </summary>
        private static FontFamily PersianFont =>
            _persianFont ?? (_persianFont = new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Vazirmatn"));

        private readonly Mode _mode;
        /// <summary>
        /// Only read in Apply mode: the payload path and the hash it must match.
        /// </summary>
        private readonly string _applyFile, _applySha;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Set by Engine.Detect in StartAsync before any install, update or removal path reads it.
        /// </summary>
        private Installed _old;
        private Manifest _manifest;
        private string _dir;
        /// <summary>
        /// _busy makes Closing refuse to close; _stoppedApp means this window stopped the running
        /// app; _installed means the operation finished, so Closing won't relaunch the old copy.
        /// </summary>
        private bool _busy, _stoppedApp, _installed;
        private Action _doneAction;
        /// <summary>
        /// Functions rather than strings, so ApplyLanguage can evaluate them again in the new
        /// language.
        /// </summary>
        private Func<string> _title = () => Strings.Tr("Name");
        private Func<string> _sub = () => Strings.Tr("Tagline");
        private Func<string> _detail = () => "";
        /// <summary>
        /// Kept so ApplyLanguage can rebuild the primary button text; ShowDone clears the key once
        /// the done panel replaces it.
        /// </summary>
        private string _primaryKey;
        private object[] _primaryArgs;
        private string _secondaryKey;
        private bool _updated;

        /// <summary>غیرتعاملی: خودش ادامه می‌دهد</summary>
        internal static bool Auto;

        internal SetupWindow(Mode mode, string applyFile = null, string applySha = null,
            string applyVersion = null, string applyDir = null)
        {
            _mode = mode;
            _applyFile = applyFile;
            _applySha = applySha;
            _applyVersion = applyVersion;
            _applyDir = applyDir;
            InitializeComponent();
            ApplyLanguage();

            // StartAsync starts only after the window has loaded, so every named control exists.
            Loaded += async (_, __) => await StartAsync();
            // Briefly setting Topmost brings the window to the front once without leaving it
            // pinned above other windows.
            ContentRendered += (_, __) => { Topmost = true; Activate(); Topmost = false; };
            Closing += (_, e) =>
            {
                // While an install or removal runs, every close request is dropped, including the
                // caption close button.
                if (_busy)
                {
                    e.Cancel = true;
                    return;
                }
                // Cancels any pending manifest fetch, download or delay that is watching _cts.
                _cts.Cancel();
                // اگر آپدیت لغو بشه و برنامه قطع شده، دوباره بالا بیار که کاربر دست‌خالی نمونه
                if (_stoppedApp && !_installed && _old?.Dir != null)
                    Engine.Launch(_old.Dir, minimized: false);
            };
        }

        // ================================================================
        //  شروع: داده‌ها و حالت
        // ================================================================

        private async Task StartAsync()
        {
            Intro();

            // Detection runs on the thread pool; the await resumes on the UI thread, so the panels
            // are touched from there.
            _old = await Task.Run(() => Engine.Detect());

            if (_mode == Mode.Uninstall)
            {
                await Task.Delay(450);
                if (!_old.Any)
                {
                    Texts(() => Strings.Tr("NotInstalled"), () => "");
                    ShowDone("Close", null, () => Close());
                    DoneCloseButton.Visibility = Visibility.Collapsed;
                    return;
                }
                Texts(() => Strings.Tr("RemoveTitle"), () => Strings.Tr("RemoveSub"));
                Show(RemovePanel);
                // Remove_Click ignores its arguments, so passing nulls is enough for the
                // unattended path.
                if (Auto) { await Task.Delay(1200); Remove_Click(null, null); }
                return;
            }

            // Apply skips the manifest; version and target folder come from the constructor
            // arguments.
            if (_mode == Mode.Apply) { await RunInstallAsync(); return; }

            await LoadManifestAsync();
        }

        private async Task LoadManifestAsync()
        {
            Texts(() => Strings.Tr("Name"), () => Strings.Tr("Preparing"));
            // -1 puts the ring in its indeterminate state until real progress arrives.
            ProgressRing.SetProgress(-1);
            Fade(ProgressRing, 1, 300);

            try
            {
                // Up to three fetch attempts. If the first fails with ErrNetwork while the app
                // runs, wait 4 s and retry once, swallowing a second ErrNetwork. If the manifest
                // is still null, stop the app if it is running and fetch a third time; that error
                // goes to Fail. A first ErrNetwork with the app not running skips the filter and
                // reaches Fail directly.
                try
                {
                    _manifest = await Engine.FetchManifestAsync(_cts.Token);
                }
                catch (SetupException e) when (e.Key == "ErrNetwork" && Engine.AppRunning())
                {
                    // شبکه ممکنه سر برخورد با خود برنامه پاک باشه؛ یه بار دیگه امتحان
                    await Task.Delay(4000, _cts.Token);
                    try { _manifest = await Engine.FetchManifestAsync(_cts.Token); }
                    catch (SetupException e2) when (e2.Key == "ErrNetwork") { /* حالا بسته می‌شه */ }
                }
                if (_manifest == null)
                {
                    if (Engine.AppRunning())
                    {
                        // برنامه مانع ارتباط شده: بسته شه و دوباره امتحان بشه
                        Texts(() => Strings.Tr("Name"), () => Strings.Tr("Closing"));
                        // Falls back to a fresh Detect when _old is null.
                        await Task.Run(() => Engine.StopForDownload(_old ?? Engine.Detect()));
                        _stoppedApp = true;
                        Texts(() => Strings.Tr("Name"), () => Strings.Tr("Preparing"));
                    }
                    // This last attempt runs even when the app was not running, so the user gets a
                    // failure message only after it fails too.
                    _manifest = await Engine.FetchManifestAsync(_cts.Token);
                }
            }
            catch (SetupException ex) { Fail(ex); return; }
            catch (OperationCanceledException) { return; }

            Fade(ProgressRing, 0, 250);

            var version = Version.Parse(_manifest.Version);
            // An existing install keeps its folder; otherwise Engine.DefaultDir is used.
            _dir = _old.Dir ?? Engine.DefaultDir;
            DirText.Text = _dir;

            // No installed version means a fresh install. The folder, desktop and terms options
            // show, and Install stays disabled until the terms box is ticked.
            if (_old.Version == null)
            {
                Texts(() => Strings.Tr("Name"), () => Strings.Tr("Tagline"));
                SetPrimary("Install");
                OptionsPanel.Visibility = Visibility.Visible;
                _needsAccept = true;
                InstallButton.IsEnabled = AcceptCheck.IsChecked == true;
            }
            else
            {
                OptionsPanel.Visibility = Visibility.Collapsed;
                // For example, manifest 2.1.0 against installed 2.0.5 gives cmp > 0 and an
                // "Update" button showing 2.1.0. Equal versions offer Reinstall. An older manifest
                // shows that a newer build is installed and only offers to open it.
                var cmp = version.CompareTo(_old.Version);
                if (cmp > 0)
                {
                    Texts(() => Strings.Tr("Name"), () => Strings.F("Installed", _old.Version.ToString(3)));
                    SetPrimary("Update", version.ToString(3));
                }
                else if (cmp == 0)
                {
                    Texts(() => Strings.Tr("Name"), () => Strings.F("Installed", _old.Version.ToString(3)));
                    SetPrimary("Reinstall");
                }
                else
                {
                    Texts(() => Strings.Tr("Name"), () => Strings.F("NewerInstalled", _old.Version.ToString(3)));
                    ShowDone("Open", "Close", () => { Engine.Launch(_old.Dir, false); Close(); });
                    return;
                }
            }
            Show(WelcomePanel);
            // Auto proceeds on its own only for updates and reinstalls, never past the terms
            // checkbox of a fresh install.
            if (Auto && !_needsAccept) { await Task.Delay(1200); await RunInstallAsync(); }
        }

        private void SetPrimary(string key, params object[] args)
        {
            _primaryKey = key;
            _primaryArgs = args;
            // Formats the key with its arguments when there are any; otherwise plain translation.
            InstallText.Text = args.Length > 0 ? Strings.F(key, args) : Strings.Tr(key);
        }

        /// <summary>
        /// True only for a fresh install; Accept_Changed uses it to gate the Install button.
        /// </summary>
        private bool _needsAccept;
        private readonly string _applyVersion, _applyDir;

        private async void Install_Click(object sender, RoutedEventArgs e) => await RunInstallAsync();

        // ================================================================
        //  نصب
        // ================================================================

        private async Task RunInstallAsync()
        {
            Show(ProgressPanel);
            Working(true);
            // Progress<T> captures the UI context here, so OnProgress runs on the UI thread even
            // when Engine reports from a worker thread.
            var progress = new Progress<ValriVio.Progress>(OnProgress);

            Version version;
            try
            {
                // بروز: خود فایل آماده است و همان را نصب کن
                string payload;
                if (_mode == Mode.Apply)
                {
                    Texts(() => Strings.Tr("Updating"), () => "");
                    ProgressRing.SetProgress(-1);
                    payload = _applyFile;
                    // A missing file, or one whose hash differs from the expected hash compared in
                    // lowercase, throws ErrBadFile before anything is installed.
                    if (!File.Exists(payload) || Engine.HashOf(payload) != (_applySha ?? "").ToLowerInvariant())
                        throw new SetupException("ErrBadFile");
                    // The target folder is the passed directory if it exists, else the detected
                    // install folder, else the folder holding the Engine assembly.
                    version = Engine.PayloadVersion(payload, _applyVersion);
                    // همان جایی که جاری را خود بروزرسان پیدا کرده بده نصب بشه
                    _dir = !string.IsNullOrEmpty(_applyDir) && Directory.Exists(_applyDir)
                        ? _applyDir : (_old.Dir ?? Path.GetDirectoryName(typeof(Engine).Assembly.Location));
                }
                else
                {
                    version = Version.Parse(_manifest.Version);
                    try
                    {
                        // If the download fails with ErrNetwork while the app runs, the app is
                        // stopped and the download is tried once more; a second failure goes to
                        // the catch blocks below.
                        payload = await Engine.DownloadAsync(_manifest, progress, _cts.Token);
                    }
                    catch (SetupException e) when (e.Key == "ErrNetwork" && Engine.AppRunning())
                    {
                        // دانلود به خاطر برنامه در حال اجرا قفل شده: خودش ببند و دوباره بگیر
                        OnProgress(new Progress { Stage = "Closing", Fraction = -1 });
                        await Task.Run(() => Engine.StopForDownload(_old));
                        _stoppedApp = true;
                        payload = await Engine.DownloadAsync(_manifest, progress, _cts.Token);
                    }
                }

                // From here the window can't be closed. _stoppedApp is set so that, if the install
                // fails and the user then closes, Closing relaunches the old copy.
                _busy = true;
                CloseButton.Visibility = Visibility.Hidden;
                _stoppedApp = true;

                // The desktop checkbox is read even when its panel is hidden for updates;
                // KeepShortcuts is set whenever an older version is present.
                var opts = new Engine.Options
                {
                    Dir = _dir,
                    DesktopShortcut = DesktopCheck.IsChecked == true,
                    KeepShortcuts = _old.Version != null
                };

                // Installs on the thread pool; progress still reaches the UI through the captured
                // context.
                await Task.Run(() => Engine.Install(payload, version, opts, _old, progress));
                _installed = true;
            }
            catch (OperationCanceledException) { return; }
            catch (SetupException ex) { _busy = false; Fail(ex); return; }
            catch (Exception ex) { _busy = false; Fail(new SetupException("ErrInstall", ex.Message)); return; }

            _busy = false;
            CloseButton.Visibility = Visibility.Visible;
            Working(false);
            Success();

            // Chooses between the "Updated x.y.z" and "Ready" titles; the captured string lets a
            // language switch format it again.
            _updated = _old.Version != null;
            var shown = version.ToString(3);
            Texts(() => _updated ? Strings.F("Updated", shown) : Strings.Tr("Ready"),
                  () => Strings.Tr("ReadySub"));

            // Apply mode ends by launching the app and closing after a short pause, with no done
            // panel.
            if (_mode == Mode.Apply)
            {
                // بروزرسانی مثل نصب تازه: اجرا و بستن، بی هیچ صفحه پایانی
                await Task.Delay(1300);
                Engine.Launch(_dir, false);
                Close();
                return;
            }

            ShowDone("Open", "Close", () => { Engine.Launch(_dir, false); Close(); });
            // Auto runs the done action (launch and close) after 2.5 s.
            if (Auto) { await Task.Delay(2500); _doneAction(); }
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Read before the panel switch, while the remove panel's checkbox is still the user's
            // choice.
            bool keep = KeepCheck.IsChecked == true;
            Show(ProgressPanel);
            Working(true);
            _busy = true;
            CloseButton.Visibility = Visibility.Hidden;

            var progress = new Progress<ValriVio.Progress>(OnProgress);
            await Task.Run(() => Engine.Uninstall(_old, keep, progress));

            // Set so that closing afterwards does not relaunch the app that was just removed.
            _installed = true;
            _busy = false;
            CloseButton.Visibility = Visibility.Visible;
            Working(false);
            Success();
            Texts(() => Strings.Tr("Removed"), () => Strings.Tr(keep ? "RemovedKept" : "RemovedAll"));
            ShowDone("Close", null, () => Close());
        }

        /// <summary>
        /// The stage key becomes the title and the subtitle is cleared; a Fraction of -1 gives the
        /// indeterminate ring.
        /// </summary>
        private void OnProgress(Progress p)
        {
            Texts(() => Strings.Tr(p.Stage), () => "");
            ProgressRing.SetProgress(p.Fraction);
            // The detail is copied into a local, so the stored function returns this value even
            // after later updates.
            var d = p.Detail ?? "";
            _detail = () => d;
            DetailText.Text = d;
        }

        // ================================================================
        //  خطا و نتیجه
        // ================================================================

        private void Fail(SetupException ex)
        {
            // Logs the failure and, without awaiting, asks Engine to start its guard if an install
            // is present.
            Engine.Log("install failed: " + ex.Key + " " + ex.Message);
            // هر چی بالا نیومده خودش بیاد
            _ = Task.Run(() => Engine.StartGuardIfInstalled());
            Working(false);
            ProgressRing.SetProgress(0);
            Fade(ProgressRing, 0, 200);

            // ErrInstall and ErrDiskFull format the exception message into their text; every other
            // key is translated as is.
            var detail = ex.Key == "ErrInstall" ? ex.Message : null;
            Texts(() => Strings.Tr("ErrTitle"),
                () => detail != null ? Strings.F("ErrInstall", detail)
                    : ex.Key == "ErrDiskFull" ? Strings.F("ErrDiskFull", ex.Message)
                    : Strings.Tr(ex.Key));
            CloseButton.Visibility = Visibility.Visible;
            // Retry goes through LoadOrRetry in Apply mode or when no manifest was fetched;
            // otherwise it downloads and installs again with the manifest already in hand.
            ShowDone("Retry", "Close", async () =>
            {
                if (_mode == Mode.Apply || _manifest == null) await LoadOrRetry();
                else await RunInstallAsync();
            });
        }

        /// <summary>
        /// Apply retries the install from the given file; other modes fetch the manifest again from
        /// the start.
        /// </summary>
        private async Task LoadOrRetry()
        {
            if (_mode == Mode.Apply) await RunInstallAsync();
            else await LoadManifestAsync();
        }

        /// <summary>
        /// The button's Tag holds the key and _secondaryKey holds the second one, so ApplyLanguage
        /// can translate both again; a null secondary hides the second button.
        /// </summary>
        private void ShowDone(string primary, string secondary, Action action)
        {
            _doneAction = action;
            _primaryKey = null; // بعد از عوض شدن زبان هم دکمه درست بماند
            DoneText.Text = Strings.Tr(primary);
            DoneButton.Tag = primary;
            _secondaryKey = secondary;
            DoneCloseButton.Visibility = secondary == null ? Visibility.Collapsed : Visibility.Visible;
            if (secondary != null) DoneCloseText.Text = Strings.Tr(secondary);
            Show(DonePanel);
        }

        /// <summary>
        /// Does nothing if no done action was set.
        /// </summary>
        private void Done_Click(object sender, RoutedEventArgs e) => _doneAction?.Invoke();

        // ================================================================
        //  گزینه‌ها و لینک‌ها
        // ================================================================

        private void Change_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the current target folder.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                SelectedPath = _dir,
                ShowNewFolderButton = true
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            var path = dlg.SelectedPath;
            // Unless the chosen folder already has the fixed folder name (ignoring case and a
            // trailing backslash), that name is appended. Picking D:\Apps yields D:\Apps plus that
            // name as a subfolder.
            if (!string.Equals(Path.GetFileName(path.TrimEnd('\\')), "Dordabex",
                    StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(path, "Dordabex");
            _dir = path;
            DirText.Text = path;
        }

        private void Accept_Changed(object sender, RoutedEventArgs e)
        {
            // After install or update screens the button is not gated, so toggling the box changes
            // nothing.
            if (_needsAccept)
                InstallButton.IsEnabled = AcceptCheck.IsChecked == true;
        }

        private void Terms_Click(object sender, RoutedEventArgs e)
        {
            // The sender's Tag picks the page, defaulting to "terms", and the language picks the
            // path segment. If the browser fails to start, the click is ignored.
            var which = (sender as FrameworkElement)?.Tag as string ?? "terms";
            try { Process.Start(new ProcessStartInfo(
                "https://dordabex.example/" + (Strings.Persian ? "fa" : "en") + "/" + which) { UseShellExecute = true }); }
            catch { }
        }

        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            // Flips the global language, then redraws every label with it.
            Strings.Persian = !Strings.Persian;
            ApplyLanguage();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Caption_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove works only while the left button is held, so any exception it throws is
                // swallowed.
                try { DragMove(); } catch { }
            }
        }

        // ================================================================
        //  ظاهر
        // ================================================================

        private void Texts(Func<string> title, Func<string> sub)
        {
            // Stores the functions for later language switches, then evaluates them once; an empty
            // subtitle collapses its line.
            _title = title;
            _sub = sub;
            TitleText.Text = title();
            var s = sub();
            SubText.Text = s;
            SubText.Visibility = string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ApplyLanguage()
        {
            bool fa = Strings.Persian;
            // Persian switches the body to right-to-left, uses the Persian font and shrinks the
            // layout to 95 %.
            Body.FlowDirection = fa ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            FontFamily = fa ? PersianFont : LatinFont;
            Body.LayoutTransform = fa ? new ScaleTransform(0.95, 0.95) : null;

            LangText.Text = Strings.Tr("Lang");
            // The toggle label gets the font of the other language, opposite to the body.
            LangText.FontFamily = fa ? LatinFont : PersianFont;
            InstallToText.Text = Strings.Tr("InstallTo");
            ChangeText.Text = Strings.Tr("Change");
            DesktopText.Text = Strings.Tr("Desktop");
            TermsText.Text = Strings.Tr("Terms");
            PrivacyText.Text = Strings.Tr("Privacy");
            AcceptText.Text = Strings.Tr("Accept");
            KeepText.Text = Strings.Tr("KeepData");
            KeepHint.Text = Strings.Tr("KeepDataHint");
            RemoveText.Text = Strings.Tr("Remove");
            CancelText.Text = Strings.Tr("Cancel");

            // Replays the stored primary, done and secondary keys so buttons pick up the new
            // language.
            if (_primaryKey != null)
                SetPrimary(_primaryKey, _primaryArgs ?? new object[] { });
            if (DoneButton.Tag is string dt) DoneText.Text = Strings.Tr(dt);
            if (_secondaryKey != null) DoneCloseText.Text = Strings.Tr(_secondaryKey);

            // Runs the stored title, subtitle and detail functions again in the new language.
            Texts(_title, _sub);
            DetailText.Text = _detail();
        }

        private static DoubleAnimation Anim(double to, double ms, double delay = 0, IEasingFunction ease = null)
        {
            // Animates from the current value to the target, by default with a cubic ease-out.
            return new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
            {
                BeginTime = TimeSpan.FromMilliseconds(delay),
                EasingFunction = ease ?? new CubicEase { EasingMode = EasingMode.EaseOut }
            };
        }

        private static void Fade(UIElement el, double to, double ms, double delay = 0)
            => el.BeginAnimation(UIElement.OpacityProperty, Anim(to, ms, delay));

        private void Intro()
        {
            // The logo scales in with a slight overshoot; X and Y each get their own animation
            // with matching settings.
            LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                Anim(1, 620, 0, new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut }));
            LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                Anim(1, 620, 0, new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut }));
            Fade(LogoHost, 1, 380);

            // Title and subtitle rise in staggered, 100 ms apart.
            Rise(TitleText, 160);
            Rise(SubText, 260);

            // The background glow then pulses between 0.35 and 0.6 opacity every 3 s with no end.
            BackGlow.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.35, 0.6, TimeSpan.FromSeconds(3))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        // ظاهر و افکت‌ها جای خودشون رو بهم نندازن: ترنسلیت روی المنت بینه
        private static void Rise(FrameworkElement el, double delay)
        {
            // The element's RenderTransform must already be a TranslateTransform; any other
            // transform makes the cast throw.
            Fade(el, 1, 420, delay);
            ((TranslateTransform)el.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(420))
                {
                    BeginTime = TimeSpan.FromMilliseconds(delay),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        }

        private void Show(Panel panel)
        {
            // Every other panel collapses, so only one of the four is visible at a time.
            foreach (var p in new Panel[] { WelcomePanel, ProgressPanel, DonePanel, RemovePanel })
            {
                if (p != panel) p.Visibility = Visibility.Collapsed;
            }
            panel.Visibility = Visibility.Visible;
            // A new transform and zero opacity restart the entrance from 10 px below on each call,
            // even for the panel already shown.
            panel.RenderTransform = new TranslateTransform(0, 10);
            panel.Opacity = 0;
            Fade(panel, 1, 300);
            panel.RenderTransform.BeginAnimation(TranslateTransform.YProperty, Anim(0, 360));
        }

        private void Working(bool on)
        {
            if (on)
            {
                Fade(ProgressRing, 1, 250);
                ShieldPath.Opacity = 1;
                CheckPath.Opacity = 0;
                // While working, the shield glow pulses opacity 0.3–0.85 and blur 22–40 every 0.9
                // s without end.
                Glow.BeginAnimation(DropShadowEffect.OpacityProperty,
                    new DoubleAnimation(0.3, 0.85, TimeSpan.FromSeconds(0.9))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever
                    });
                Glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty,
                    new DoubleAnimation(22, 40, TimeSpan.FromSeconds(0.9))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever
                    });
            }
            else
            {
                // Starting new animations on the same properties replaces the endless pulse and
                // settles at 0.5 opacity and a 30 blur.
                Glow.BeginAnimation(DropShadowEffect.OpacityProperty, Anim(0.5, 300));
                Glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Anim(30, 300));
            }
        }

        private void Success()
        {
            // The ring fills fully, then fades after 450 ms, so the full ring is seen briefly.
            ProgressRing.SetProgress(1);
            Fade(ProgressRing, 0, 400, 450);

            ShieldScale.BeginAnimation(ScaleTransform.ScaleXProperty, Anim(0.4, 220));
            ShieldScale.BeginAnimation(ScaleTransform.ScaleYProperty, Anim(0.4, 220));
            Fade(ShieldPath, 0, 200);

            CheckPath.Opacity = 1;
            // The check is drawn by moving the dash offset from 16 to 0, starting 180 ms in, as
            // the shield shrinks away.
            CheckPath.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(480))
                {
                    BeginTime = TimeSpan.FromMilliseconds(180),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });

            // The logo pops from 1 to 1.08 and back to 1 over 420 ms.
            var pop = new DoubleAnimationUsingKeyFrames();
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.08, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(420))));
            LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            // The Y axis gets a clone, so each scale property runs its own animation instance.
            LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop.Clone());
        }
    }
}
