/*
 * Hosts a desktop client for a project portal in a single window built from embedded XAML. After a
 * saved session is restored or the user signs in, it loads an organisation dashboard and switches
 * between three pages: home, new project and project thread. Every navigation or write bumps a
 * shared generation counter, and any awaited API result is dropped if the counter has moved on or
 * the user signed out meanwhile. A filling flag silences selection handlers while the code itself
 * sets list and combo selections. A writing flag locks the controls during submits and sends.
 * Unsent chat drafts and retry ids for messages are kept per "org/project" key until sign-out, a
 * successful send or a loss of access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Pelnozo.Studio {
    /// <summary>
    /// Owns the window, the account session and the API client, and keeps all navigation state in
    /// fields read by both the event handlers and the async loaders.
    /// </summary>
    public sealed class Workspace
    {
        /// <summary>
        /// Sequential Unicode layout matching the Win32 STARTUPINFO structure; the field order and
        /// sizes must stay exactly as declared or the show value is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct StartupInfo
        {
            public int size;
            public IntPtr reserved, desktop, title;
            public int x, y, width, height, columns, rows, fill, flags;
            public short show, reservedSize;
            public IntPtr reservedData, input, output, error;
        }

        /// <summary>
        /// Fills the structure with how this process was launched, such as a shortcut set to start
        /// minimized.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern void GetStartupInfo(out StartupInfo info);

        readonly AccountSession session;
        readonly IProjectApi api;
        /// <summary>
        /// Drives background refreshes every 12 seconds once signed in.
        /// </summary>
        readonly DispatcherTimer clock = new DispatcherTimer();
        /// <summary>
        /// Unsent message text per "orgId/projectId" key, restored when that project is reopened.
        /// </summary>
        readonly Dictionary<string, string> drafts = new Dictionary<string, string>();
        /// <summary>
        /// Client-made message id per "orgId/projectId", kept after a failed send so a retry of the
        /// same text reuses the id.
        /// </summary>
        readonly Dictionary<string, string> pendingMessages = new Dictionary<string, string>();
        /// <summary>
        /// Text that the pending id in pendingMessages was created for; a different text gets a new
        /// id.
        /// </summary>
        readonly Dictionary<string, string> pendingBodies = new Dictionary<string, string>();
        AccountView account;
        Dashboard dash;
        /// <summary>
        /// Incremented on every navigation, write, sign-out and close; async work captures it as a
        /// token and only applies results while it still matches.
        /// </summary>
        int generation;
        /// <summary>
        /// page is "home", "create", "project" or null when signed out; createId is the id sent
        /// with a new project and lives until that project is created.
        /// </summary>
        string orgId, projectId, page, createId, threadStamp, pendingDraft;
        /// <summary>
        /// filling blocks selection handlers during code-driven updates, writing marks a locked
        /// submit or send, polling stops timer ticks from overlapping.
        /// </summary>
        bool filling, writing, polling, signedIn, closed;
        public readonly Window Window;

        public Workspace() : this(new AccountSession(), null) {}
        /// <summary>
        /// A null testApi builds the real portal client and restores a saved session on load; a
        /// supplied API skips the restore and shows sign-in at once.
        /// </summary>
        internal Workspace(AccountSession accountSession, IProjectApi testApi) {
            session = accountSession;
            api = testApi ?? new PortalApi(session.Http);
            // Every later Get call looks up an element by name in this loaded XAML.
            using(var xaml = Resource("Desk.xaml")) Window = (Window)XamlReader.Load(xaml);
            StartupInfo startup;
            GetStartupInfo(out startup);
            // The lowest flags bit says the show field is set; only then are the three minimized
            // show modes honoured.
            const int startupShowMinimized = 2, startupShowMinimizedNoActivate = 7, startupMinimize = 6;
            // Honour a minimized launch without taking focus.
            if ((startup.flags & 1) != 0 &&
                (startup.show == startupShowMinimizedNoActivate ||
                 startup.show == startupShowMinimized ||
                 startup.show == startupMinimize)) {
                Window.ShowActivated = false;
                Window.WindowState = WindowState.Minimized;
            }
            // OnLoad makes the bitmap decode during EndInit, so the stream can be disposed right
            // after; Freeze makes the image read-only and shareable.
            var iconImage = new BitmapImage();
            using(var png = Resource("studio.png")) {
                iconImage.BeginInit();
                iconImage.CacheOption = BitmapCacheOption.OnLoad;
                iconImage.StreamSource = png;
                iconImage.EndInit();
                iconImage.Freeze();
            }
            Window.Icon = iconImage;
            Get<Image>("StudioMark").Source = iconImage;
            Button("NewButton", StartProject);
            Button("HomeButton", GoHome);
            Button("ImportDraft", Import);
            Button("SaveBrief", SaveBrief);
            Button("AccountSignOut", async () => await SignOutAsync());
            Button("RefreshButton", async () => await RefreshAsync());
            Button("SubmitProject", async () => await SubmitAsync());
            Button("SendMessage", async () => await SendAsync());
            // Only a user pick of a different organisation reloads the dashboard; picks made while
            // filling or writing are ignored.
            Get<ComboBox>("OrgPicker").SelectionChanged += async (_, __) => {
                if (filling || writing || !signedIn) return;
                var option = Get<ComboBox>("OrgPicker").SelectedItem as WorkspaceOption;
                if (option != null && option.id != orgId) await OpenDashboardAsync(option.id);
            };
            // A project row picked by the user opens it; SelectProject sets filling, so
            // code-driven selections do not reopen the project.
            Get<ListBox>("ProjectList").SelectionChanged += async (_, __) => {
                if (filling || writing || !signedIn) return;
                var selected = Get<ListBox>("ProjectList").SelectedItem as ClientProject;
                if (selected != null) await OpenProjectAsync(selected.id);
            };
            // Ctrl+Enter sends; a plain Enter still reaches the text box.
            Get<TextBox>("MessageInput").PreviewKeyDown += async (_, e) => {
                if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control) {
                    e.Handled = true; await SendAsync();
                }
            };
            clock.Interval = TimeSpan.FromSeconds(12);
            // Ticks are skipped while signed out, inactive, writing, on the create page or while a
            // previous tick's refresh is still running.
            clock.Tick += async (_, __) => {
                if (polling || writing || !signedIn || !Window.IsActive || page == "create") return;
                polling = true;
                try { await RefreshAsync(background: true); } finally { polling = false; }
            };
            // Bumping generation on close makes every pending continuation fail its Current check,
            // so nothing touches the UI after disposal.
            Window.Closed += (_, __) => { closed = true; generation++; clock.Stop(); DisposeAccount(); session.Dispose(); };
            if (testApi == null) Window.Loaded += async (_, __) => await RestoreAsync();
            else Window.Loaded += (_, __) => ShowAccount();
        }

        static Stream Resource(string name) {
            return typeof(Workspace).Assembly.GetManifestResourceStream(name);
        }
        /// <summary>
        /// Casts the named element; an element of another type throws InvalidCastException.
        /// </summary>
        public T Get<T>(string name) where T : class {
            return (T)Window.FindName(name);
        }
        void Button(string name, Action action) {
            Get<Button>(name).Click += (_, __) => action();
        }
        /// <summary>
        /// Null text is shown as empty.
        /// </summary>
        void Text(string name, string value) {
            Get<TextBlock>(name).Text = value ?? "";
        }
        void Visible(string name, bool yes) {
            Get<UIElement>(name).Visibility = yes ? Visibility.Visible : Visibility.Collapsed;
        }
        void Notice(string message) { Text("Status", message); }
        void DisposeAccount() {
            if (account != null) { account.Dispose(); account = null; }
        }

        /// <summary>
        /// Shows a placeholder, then enters the workspace if the stored session is still valid; any
        /// failure or a false result falls back to the sign-in view.
        /// </summary>
        async Task RestoreAsync() {
            var content = Get<ContentControl>("AccountHost");
            content.Content = new TextBlock { Text = "Opening Pelnozo Studio…", Margin = new Thickness(36), FontSize = 22 };
            try {
                if (await session.RestoreAsync()) {
                    if (!closed) await EnterAsync();
                    return;
                }
            } catch (Exception) {}
            if (!closed) ShowAccount();
        }

        /// <summary>
        /// Resets to the signed-out state: stops polling, invalidates in-flight work, drops drafts
        /// and pending ids, and clears every page before showing a fresh account view.
        /// </summary>
        void ShowAccount() {
            signedIn = false;
            generation++;
            clock.Stop();
            drafts.Clear();
            pendingMessages.Clear();
            pendingBodies.Clear();
            createId = null;
            dash = null;
            orgId = projectId = page = null;
            DisposeAccount();
            account = new AccountView(session);
            // Guarded so a repeated SignedIn event, or one after close, does not enter twice.
            account.SignedIn += async (_, __) => {
                if (signedIn || closed) return;
                await EnterAsync();
            };
            // Clearing ItemsSource fires SelectionChanged, so filling is set to keep the handlers
            // from acting.
            filling = true;
            try {
                foreach (var name in new [] { "ProjectList", "OrgPicker", "JobType", "Product" })
                    Get<ItemsControl>(name).ItemsSource = null;
                foreach (var name in new [] { "ProjectName", "BriefText", "MessageInput" })
                    Get<TextBox>(name).Clear();
                foreach (var name in new [] { "HomeProjects", "Thread" })
                    Get<StackPanel>(name).Children.Clear();
                foreach (var name in new [] { "Location", "HomeIntro", "ProjectTitle", "ProjectCode", "ProjectBrief",
                    "ProjectStage", "ProjectMeta", "ChatCount", "Status", "Total", "Active", "Review" })
                    Text(name, "");
            } finally { filling = false; }
            Visible("Shell", false);
            Get<ContentControl>("AccountHost").Content = account;
            Visible("AccountHost", true);
        }

        /// <summary>
        /// Swaps the account view for the shell, loads the default dashboard, and starts polling
        /// only if still signed in and open afterwards.
        /// </summary>
        internal async Task EnterAsync() {
            if (closed) return;
            DisposeAccount();
            Get<ContentControl>("AccountHost").Content = null;
            Visible("AccountHost", false);
            Visible("Shell", true);
            signedIn = true;
            await OpenDashboardAsync(null);
            if (!signedIn || closed) return;
            clock.Start();
            // A brief passed on the command line is imported only once a dashboard exists, because
            // the create form needs its job types and products.
            if (dash != null && pendingDraft != null) {
                StartProject();
                ImportPath(pendingDraft);
                pendingDraft = null;
            }
        }

        /// <summary>
        /// Network and state errors from the server sign-out are ignored; the user always lands on
        /// the sign-in view unless the window closed.
        /// </summary>
        async Task SignOutAsync() {
            if (writing || !signedIn) return;
            generation++;
            LockControls(true);
            try { await session.SignOutAsync(); }
            catch (HttpRequestException) {} catch (TaskCanceledException) {} catch (InvalidOperationException) {}
            finally { if (!closed) { LockControls(false); ShowAccount(); } }
        }

        /// <summary>
        /// Sets writing and enables or disables the navigation and chat controls together.
        /// </summary>
        void LockControls(bool locked) {
            writing = locked;
            foreach (var name in new [] { "OrgPicker", "ProjectList", "NewButton", "HomeButton", "AccountSignOut",
                "RefreshButton", "CreatePage", "MessageInput", "SendMessage", "HomeProjects" })
                Get<UIElement>(name).IsEnabled = !locked;
            // On unlock, New project stays disabled until a dashboard with an organisation is
            // loaded.
            if (!locked && !closed)
                Get<Button>("NewButton").IsEnabled = dash != null && !string.IsNullOrEmpty(orgId);
        }
        /// <summary>
        /// Saves the open project's input under "orgId/projectId" before the page changes.
        /// </summary>
        void RememberChat() {
            if (page == "project" && orgId != null && projectId != null)
                drafts[orgId + "/" + projectId] = Get<TextBox>("MessageInput").Text;
        }
        /// <summary>
        /// Shows only the page matching mode and sets the breadcrumb; an unknown organisation name
        /// falls back to "Workspace".
        /// </summary>
        void Page(string mode) {
            page = mode;
            Visible("HomePage", mode == "home");
            Visible("CreatePage", mode == "create");
            Visible("ProjectPage", mode == "project");
            Text("Location", (WorkspaceName() ?? "Workspace") + "   /   " +
                (mode == "home" ? "Dashboard" : mode == "create" ? "New project" : "Projects"));
        }
        /// <summary>
        /// Looks up the current organisation's display name, or null without a dashboard.
        /// </summary>
        string WorkspaceName() {
            if (dash == null) return null;
            return (dash.orgs ?? new WorkspaceOption[0]).Where(x => x.id == orgId).Select(x => x.name).FirstOrDefault();
        }
        /// <summary>
        /// Sets the list selection without triggering the open-project handler; null or no
        /// dashboard clears it.
        /// </summary>
        void SelectProject(string id) {
            filling = true;
            try {
                Get<ListBox>("ProjectList").SelectedItem =
                    dash != null && id != null ? dash.projects.FirstOrDefault(p => p.id == id) : null;
            } finally { filling = false; }
        }
        /// <summary>
        /// Leaves a project or the create form, keeping the chat draft and any half-filled create
        /// form.
        /// </summary>
        void GoHome() {
            if (writing || !signedIn) return;
            RememberChat();
            generation++;
            projectId = null;
            SelectProject(null);
            Page("home");
            Notice("");
            if (dash != null) RenderHome();
        }

        /// <summary>
        /// Loads a dashboard from scratch; a null org asks the API for its default organisation,
        /// whose id then comes back in the data.
        /// </summary>
        async Task OpenDashboardAsync(string org) {
            RememberChat();
            // Taking the token before clearing state means any older load that finishes later is
            // dropped.
            int token = ++generation;
            orgId = org; projectId = null; dash = null; createId = null;
            filling = true;
            try { Get<ListBox>("ProjectList").ItemsSource = null; Get<ComboBox>("OrgPicker").ItemsSource = null; }
            finally { filling = false; }
            Get<StackPanel>("HomeProjects").Children.Clear();
            foreach (var name in new [] { "Total", "Active", "Review" }) Text(name, "—");
            Text("HomeIntro", "");
            Page("home");
            Get<Button>("NewButton").IsEnabled = false;
            Notice("Opening your workspace…");
            try {
                var data = await api.DashboardAsync(org);
                // The user may have switched org, project or signed out during the await.
                if (!Current(token)) return;
                ApplyDashboard(data);
                Notice("");
            } catch (Exception error) { Problem(error, token); }
        }
        /// <summary>
        /// True only while signed in, not closed, and no newer navigation has started since the
        /// token was taken.
        /// </summary>
        bool Current(int token) { return signedIn && !closed && generation == token; }
        /// <summary>
        /// Adopts the server's orgId, rebinds both selectors under filling, keeps the current page
        /// and redraws the home summary.
        /// </summary>
        void ApplyDashboard(Dashboard data) {
            dash = data;
            orgId = data.orgId;
            filling = true;
            try {
                Get<ComboBox>("OrgPicker").ItemsSource = data.orgs;
                Get<ComboBox>("OrgPicker").SelectedItem =
                    (data.orgs ?? new WorkspaceOption[0]).FirstOrDefault(x => x.id == orgId);
                Get<ListBox>("ProjectList").ItemsSource = data.projects;
                Get<ListBox>("ProjectList").SelectedItem =
                    data.projects.FirstOrDefault(x => x.id == projectId);
            } finally { filling = false; }
            Get<Button>("NewButton").IsEnabled = !writing;
            Page(page == null ? "home" : page);
            RenderHome();
        }
        /// <summary>
        /// Needs dash to be set; the counts rely on the exact stage strings "In Progress" and
        /// "Review".
        /// </summary>
        void RenderHome() {
            var projects = dash.projects;
            Text("HomeIntro", WorkspaceName());
            Text("Total", projects.Length.ToString());
            Text("Active", projects.Count(p => p.stage == "In Progress").ToString());
            Text("Review", projects.Count(p => p.stage == "Review").ToString());
            var target = Get<StackPanel>("HomeProjects");
            target.Children.Clear();
            // An empty project list shows a prompt with its own New project button instead of
            // cards.
            if (projects.Length == 0) {
                var empty = new StackPanel { Margin = new Thickness(16) };
                empty.Children.Add(Label("Start your first project", 18, true));
                empty.Children.Add(Label("Share your brief with Pelnozo and follow the work here.", 14, false));
                var button = new Button { Content = "New project", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
                button.Click += (_, __) => StartProject();
                empty.Children.Add(button);
                target.Children.Add(empty); return;
            }
            foreach (var project in projects) {
                var row = new DockPanel();
                var stage = Label(project.stage, 13, true);
                stage.Foreground = Brush("#A33521"); stage.Margin = new Thickness(12, 0, 0, 0);
                DockPanel.SetDock(stage, Dock.Right); row.Children.Add(stage);
                var text = new StackPanel();
                text.Children.Add(Label(project.name, 16, true));
                // Blank parts are dropped before joining, so a project without a code shows only
                // product and date.
                text.Children.Add(Label(string.Join("   ·   ", new [] {
                    project.code, project.product_name, "Updated " + DateLabel(project.updated_at)}.Where(x => !string.IsNullOrWhiteSpace(x))), 12, false));
                row.Children.Add(text);
                var card = new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(15, 12, 15, 12), Margin = new Thickness(0, 0, 0, 6) };
                // Each card captures its own project id for its click handler.
                var id = project.id;
                card.Click += async (_, __) => await OpenProjectAsync(id);
                target.Children.Add(card);
            }
        }
        static Brush Brush(string color) {
            return (Brush)new BrushConverter().ConvertFromString(color);
        }
        static TextBlock Label(string value, double size, bool bold = false) {
            return new TextBlock { Text = value ?? "", TextWrapping = TextWrapping.Wrap, FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Brush(bold ? "#272A24" : "#62665E") };
        }
        /// <summary>
        /// Parses with invariant culture, treats strings without an offset as UTC and shows local
        /// time; blank or unparsable input gives "—".
        /// </summary>
        public static string DateLabel(string value, bool withTime = false) {
            DateTimeOffset date;
            if (string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date)) return "—";
            var local = date.ToLocalTime();
            return local.ToString(withTime ? "d MMM yyyy, HH:mm" : "d MMM yyyy");
        }

        /// <summary>
        /// Opens a project page from the list or a card: restores its draft, shows the cached title
        /// at once and fetches full detail under a new token.
        /// </summary>
        public async Task OpenProjectAsync(string id) {
            if (!signedIn || writing || dash == null || string.IsNullOrEmpty(id)) return;
            RememberChat();
            int token = ++generation;
            projectId = id;
            SelectProject(id);
            Page("project");
            threadStamp = null;
            string text;
            drafts.TryGetValue(orgId + "/" + id, out text);
            Get<TextBox>("MessageInput").Text = text ?? "";
            foreach (var name in new [] { "ProjectMeta", "ProjectBrief", "ChatCount" }) Text(name, "");
            Get<StackPanel>("Thread").Children.Clear();
            Get<Expander>("BriefDisclosure").IsExpanded = false;
            var project = dash.projects.FirstOrDefault(p => p.id == id);
            Text("ProjectTitle", project == null ? "Project" : project.name);
            Text("ProjectStage", project == null ? "" : project.stage);
            Text("ProjectCode", project == null ? "" : project.code);
            // Send stays disabled until LoadDetail succeeds, which also makes SendAsync return
            // early.
            Get<Button>("SendMessage").IsEnabled = false;
            Notice("Loading project…");
            await LoadDetail(token);
        }
        /// <summary>
        /// Shared by opening, refresh and post-send reload; the token decides whether the result is
        /// still wanted.
        /// </summary>
        async Task LoadDetail(int token) {
            try {
                var detail = await api.ProjectAsync(orgId, projectId);
                if (!Current(token)) return;
                RenderDetail(detail);
                Get<Button>("SendMessage").IsEnabled = !writing;
                Notice("");
            } catch (Exception error) { Problem(error, token); }
        }
        /// <summary>
        /// Fills the project page and copies a changed name or stage back into the cached dashboard
        /// so the list and home cards match.
        /// </summary>
        void RenderDetail(ProjectDetail detail) {
            var p = detail.project;
            Text("ProjectTitle", p.name);
            Text("ProjectCode", p.code);
            Text("ProjectStage", p.stage);
            Text("ProjectBrief", p.brief);
            var disciplines = dash.jobTypes ?? new WorkspaceOption[0];
            string type = disciplines.Where(x => x.id == p.job_type).Select(x => x.label).FirstOrDefault();
            Text("ProjectMeta", string.Join("   ·   ", new [] { type,
                detail.product == null ? null : detail.product.name,
                string.IsNullOrWhiteSpace(p.due_date) ? null : "Due " + DateLabel(p.due_date, false) }.Where(x => !string.IsNullOrWhiteSpace(x))));
            var listed = dash.projects.FirstOrDefault(x => x.id == p.id);
            if (listed != null && (listed.stage != p.stage || listed.name != p.name)) { listed.stage = p.stage; listed.name = p.name; Get<ListBox>("ProjectList").Items.Refresh(); RenderHome(); }
            var messages = detail.messages ?? new ProjectMessage[0];
            // Counts: 0 gives "0 messages", 1 gives "1 message", 200 or more gives "Latest 200
            // messages".
            Text("ChatCount", messages.Length >= 200 ? "Latest 200 messages" : messages.Length + " " + (messages.Length == 1 ? "message" : "messages"));
            // The joined message ids form a stamp; an unchanged thread is not rebuilt, so polling
            // keeps the reader's scroll position.
            string stamp = string.Join("|", messages.Select(m => m.id));
            if (threadStamp == stamp) return;
            var scroll = Get<ScrollViewer>("ThreadScroll");
            // Stick to the bottom on first render or when the view is within 15 pixels of the end;
            // a user reading older messages is not pulled down.
            bool shouldStick = threadStamp == null || scroll.ScrollableHeight - scroll.VerticalOffset < 15;
            threadStamp = stamp;
            var thread = Get<StackPanel>("Thread");
            thread.Children.Clear();
            if (messages.Length == 0) {
                var empty = Label("Start the conversation with your Pelnozo team.", 14, false);
                empty.Margin = new Thickness(3, 12, 3, 12); thread.Children.Add(empty);
            }
            foreach (var message in messages) {
                var row = new StackPanel();
                var header = new DockPanel();
                var date = Label(message.dateLabel, 11, false);
                DockPanel.SetDock(date, Dock.Right); header.Children.Add(date);
                header.Children.Add(Label(message.author_name ?? "Project member", 13, true));
                row.Children.Add(header);
                var body = Label(message.body, 14, false); body.Foreground = Brush("#292B26");
                body.Margin = new Thickness(0, 5, 0, 0); row.Children.Add(body);
                thread.Children.Add(new Border { Child = row, Padding = new Thickness(3, 10, 3, 10),
                    BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brush("#E4E4DE") });
            }
            // Deferred to Loaded priority so ScrollToEnd runs after the new rows are laid out.
            if (shouldStick) scroll.Dispatcher.BeginInvoke(new Action(scroll.ScrollToEnd), DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Reloads the current view under a new token; the create page is never refreshed so the
        /// form is not disturbed.
        /// </summary>
        public async Task RefreshAsync(bool background = false) {
            if (writing || !signedIn || page == "create") return;
            int token = ++generation;
            if (page == "project") await LoadDetail(token);
            else {
                // Background ticks refresh silently without a status message.
                if (!background) Notice("Refreshing workspace…");
                try {
                    var data = await api.DashboardAsync(orgId);
                    if (Current(token)) { ApplyDashboard(data); Notice(""); }
                } catch (Exception error) { Problem(error, token); }
            }
        }

        /// <summary>
        /// Switches to the create form; the form is reset only when no create is in progress, so
        /// leaving and returning keeps typed input.
        /// </summary>
        public void StartProject() {
            if (writing || !signedIn || dash == null) return;
            if (page == "create") return;
            RememberChat();
            generation++;
            projectId = null;
            SelectProject(null);
            Page("create");
            Notice("");
            if (createId != null) return;
            createId = Guid.NewGuid().ToString();
            Get<TextBox>("ProjectName").Clear();
            Get<TextBox>("BriefText").Clear();
            Get<ComboBox>("JobType").ItemsSource = dash.jobTypes;
            Get<ComboBox>("JobType").SelectedIndex = -1;
            // The first product option has a null id and stands for creating a new product named
            // after the project.
            Get<ComboBox>("Product").ItemsSource = new[] { new WorkspaceOption {
                name = "New product with this project name" } }.Concat(dash.products ?? new WorkspaceOption[0]).ToArray();
            Get<ComboBox>("Product").SelectedIndex = 0;
            Notice("");
            Get<TextBox>("ProjectName").Focus();
        }
        /// <summary>
        /// Lets the user pick a saved brief file and loads it into the create form.
        /// </summary>
        void Import() {
            var dialog = new OpenFileDialog { Title = "Import a Studio project brief",
                Filter = "Pelnozo project briefs (*.exbrief;*.txt)|*.exbrief;*.txt" };
            if (dialog.ShowDialog(Window) != true) return;
            ImportPath(dialog.FileName);
        }
        /// <summary>
        /// Fills the create form from a brief file; any load error is shown as status and the form
        /// stays as it was.
        /// </summary>
        internal void ImportPath(string path) {
            try {
                var loaded = Brief.Load(path);
                string objective = loaded.objective;
                // A timeline other than the first Timing entry is appended to the objective as
                // requested timing.
                if (!string.IsNullOrWhiteSpace(loaded.timeline) && loaded.timeline != Brief.Timing[0])
                    objective += "\n\nRequested timing: " + loaded.timeline;
                // The 15,000-character limit applies after the timing line is appended.
                if (objective.Length > 15000) {
                    Notice("This brief exceeds 15,000 characters. Shorten a copy before importing.");
                    return;
                }
                Get<TextBox>("ProjectName").Text = loaded.project;
                Get<TextBox>("BriefText").Text = objective;
                // A discipline's position in Brief.Choices maps to the job type id at the same
                // index; an explicit jobType in the file wins over this mapping.
                string[] types = { "scoping", "website", "animation", "user_flow", "app_development", "scoping" };
                int index = Array.IndexOf(Brief.Choices, loaded.discipline);
                Get<ComboBox>("JobType").SelectedItem = dash.jobTypes.FirstOrDefault(x =>
                    !string.IsNullOrEmpty(loaded.jobType) ? x.id == loaded.jobType :
                    index >= 0 && x.id == types[index]);
                var products = Get<ComboBox>("Product");
                // A product id not in the list selects the first option, the new product entry.
                products.SelectedItem = products.Items.Cast<WorkspaceOption>().FirstOrDefault(x => x.id == loaded.productId) ?? products.Items[0];
                Notice("Brief imported. Review the details and submit your project.");
            } catch (Exception e) { Notice(e.Message); }
        }
        /// <summary>
        /// Writes the current create form to a brief file chosen by the user.
        /// </summary>
        void SaveBrief() {
            var dialog = new SaveFileDialog { Title = "Save your project brief", DefaultExt = ".exbrief",
                AddExtension = true, Filter = "Pelnozo project brief (*.exbrief)|*.exbrief|Text outline (*.txt)|*.txt" };
            if (dialog.ShowDialog(Window) != true) return;
            try {
                var job = Get<ComboBox>("JobType").SelectedItem as WorkspaceOption;
                var product = Get<ComboBox>("Product").SelectedItem as WorkspaceOption;
                var labels = new Dictionary<string, string> {{ "website", "Website" }, { "animation", "Animation" },
                    { "user_flow", "User flow" }, { "app_development", "App development" } };
                // The discipline label is "" with no job type, the mapped label for a known id
                // such as "website" giving "Website", and "Engineering project" for any other id
                // such as "scoping".
                string legacy = job == null || !labels.TryGetValue(job.id, out legacy)
                    ? (job == null ? "" : "Engineering project") : legacy;
                new Brief {
                    version = 3,
                    project = Get<TextBox>("ProjectName").Text,
                    objective = Get<TextBox>("BriefText").Text,
                    discipline = legacy,
                    jobType = job == null ? null : job.id,
                    productId = product == null ? null : product.id
                }.Write(dialog.FileName, dialog.FilterIndex == 2);
                Notice("Brief saved on this device.");
            } catch (Exception e) { Notice(e.Message); }
        }

        /// <summary>
        /// Validates the form, creates the project with createId, then reloads the dashboard and
        /// opens the new project.
        /// </summary>
        public async Task SubmitAsync() {
            if (writing || !signedIn || page != "create") return;
            var name = Get<TextBox>("ProjectName").Text.Trim();
            var brief = Get<TextBox>("BriefText").Text.Trim();
            var discipline = Get<ComboBox>("JobType").SelectedItem as WorkspaceOption;
            // Inputs are trimmed first, so a brief of nine letters plus spaces is still rejected.
            if (string.IsNullOrEmpty(name) || brief.Length < 10 || discipline == null) {
                Notice("Enter a project name, choose the type of work and write a brief of at least 10 characters.");
                return;
            }
            int token = ++generation;
            LockControls(true);
            Notice("Submitting project…");
            ClientProject created = null;
            try {
                // On failure createId is kept, so a retry sends the same id for the same form.
                created = await api.CreateAsync(orgId, name, discipline.id, brief,
                    Get<ComboBox>("Product").SelectedItem as WorkspaceOption, createId);
            } catch (Exception error) { Problem(error, token); }
            finally { if (!closed) LockControls(false); }
            // created stays null if the call threw, and Problem has already reported it.
            if (!Current(token) || created == null) return;
            // Cleared so the next New project starts an empty form with a new id.
            createId = null;
            try {
                var fresh = await api.DashboardAsync(orgId);
                if (!Current(token)) return;
                ApplyDashboard(fresh);
            }
            catch (Exception error) {
                // Success is authoritative: a transient refresh failure must not
                // imply that the committed project failed to save.
                if (!Current(token)) return;
                // An expired session still leads to sign-in.
                if (error is PortalException && ((PortalException)error).Status == HttpStatusCode.Unauthorized) {
                    Problem(error, token); return;
                }
                // Other refresh errors keep the cached dashboard, adding the new project at the
                // top if it is absent.
                if (!dash.projects.Any(x => x.id == created.id))
                    dash.projects = new[] { created }.Concat(dash.projects).ToArray();
                ApplyDashboard(dash);
            }
            if (!Current(token)) return;
            await OpenProjectAsync(created.id);
        }
        /// <summary>
        /// Sends the trimmed input with a message id, clears the draft on success and reloads the
        /// thread.
        /// </summary>
        public async Task SendAsync() {
            if (writing || !signedIn || page != "project" || !Get<Button>("SendMessage").IsEnabled) return;
            string body = Get<TextBox>("MessageInput").Text.Trim();
            if (body.Length == 0) { Notice("Write a message first."); return; }
            string key = orgId + "/" + projectId;
            string messageId;
            // Same text after a failed send reuses the earlier id; edited text gets a new id.
            if (!pendingMessages.TryGetValue(key, out messageId) ||
                !pendingBodies.TryGetValue(key, out string pendingBody) || pendingBody != body) {
                messageId = Guid.NewGuid().ToString();
                pendingMessages[key] = messageId;
                pendingBodies[key] = body;
            }
            int token = ++generation;
            LockControls(true);
            Notice("Sending message…");
            bool saved = false;
            try {
                await api.MessageAsync(orgId, projectId, body, messageId);
                saved = true;
            } catch (Exception error) { Problem(error, token); }
            finally { if (!closed) LockControls(false); }
            // On failure the text, draft and pending id stay for a retry.
            if (!Current(token) || !saved) return;
            Get<TextBox>("MessageInput").Clear(); drafts.Remove(key);
            pendingMessages.Remove(key); pendingBodies.Remove(key);
            await LoadDetail(token);
        }
        /// <summary>
        /// Reports an error from work started under token, ignoring it if that work is stale.
        /// </summary>
        async void Problem(Exception error, int token) {
            if (!Current(token)) return;
            var portal = error as PortalException;
            // Unauthorized drops the session state and returns to sign-in.
            if (portal != null && portal.Status == HttpStatusCode.Unauthorized) { ShowAccount(); return; }
            // Forbidden or NotFound means access to this organisation or project was lost. Only its
            // drafts and pending message ids are discarded (the project's on the project page, the
            // organisation's on the dashboard) and the default workspace is reopened.
            if ((page == "project" || page == "home") && orgId != null && portal != null &&
                (portal.Status == HttpStatusCode.Forbidden || portal.Status == HttpStatusCode.NotFound)) {
                Get<TextBox>("MessageInput").Clear();
                Get<StackPanel>("Thread").Children.Clear();
                // On the project page the key is "org/project" and must match exactly; on home it
                // is "org/", so every key of that organisation matches as a prefix.
                string lost = orgId + "/" + (page == "project" ? projectId : "");
                foreach (var key in drafts.Keys.Union(pendingMessages.Keys).ToList())
                    if (page == "project" ? key == lost : key.StartsWith(lost, StringComparison.Ordinal)) {
                        drafts.Remove(key); pendingMessages.Remove(key); pendingBodies.Remove(key);
                    }
                await OpenDashboardAsync(null); return;
            }
            // Transport errors and timeouts get a fixed retry hint; other errors show their own
            // message.
            Notice(error is HttpRequestException || error is TaskCanceledException
                ? "Connection interrupted. Check your connection and retry." : error.Message);
        }

        /// <summary>
        /// WPF windows need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            // Sets TLS 1.2 for outgoing HTTPS requests before any request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var app = new Application();
            var workspace = new Workspace();
            // A single argument naming an existing file becomes a brief to import after sign-in.
            if (args.Length == 1 && File.Exists(args[0])) workspace.pendingDraft = args[0];
            app.Run(workspace.Window);
        }
    }
}
