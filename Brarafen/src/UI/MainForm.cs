/*
 * Builds the main window: a left bar of tabs, each tied to a function that builds one page, beside
 * a scrolling content panel whose page is thrown away and rebuilt from the model. Refresh runs on
 * the model's Changed event and on window activation. It joins every value the pages show into one
 * string, compares it with the string saved at the last rebuild, and queues a Rebuild only when
 * they differ. It holds off while a focused text box has unsaved typing. The form also runs modal
 * dialogs for first-run setup, connecting, the command palette, monitoring enrollment,
 * verification-code setup and renaming. Connect carries a generation number, so only the most
 * recent request goes on to open a session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brarafen.App;
using Brarafen.Core;
using static Brarafen.Core.Mdns;

namespace Brarafen.UI;

/// <summary>
/// Holds only page-selection and rebuild bookkeeping of its own. Every value on screen is read from
/// the model each time a page is built.
/// </summary>
sealed class MainForm : Form
{
	/// <summary>
	/// Shown as the About card's link and opened through the shell when that link is clicked.
	/// </summary>
	const string LicenseSite = "https://downloads.example/";
	readonly AppModel _model;
	readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new(24, 20, 24, 20) };
	/// <summary>
	/// Each entry pairs a tab button with the function that builds its page. The list position is
	/// the page number used by _page and Show. The order of the AddNav calls fixes these numbers: 0
	/// Overview, 1 Computers, 2 Favorites, 3 Recent Connections, 4 This PC, 5 Settings.
	/// </summary>
	readonly List<(Button Tab, Func<Control> Page)> _nav = [];
	/// <summary>
	/// Number of the page on display. ComputerRow and RowPanel also read it to give page 3 taller
	/// rows with a last-connection line. VisibleState reads it to run the firewall check only on
	/// page 4.
	/// </summary>
	int _page;
	/// <summary>
	/// Each Connect call increments this and keeps its own copy. After every wait it compares the
	/// two and gives up when a newer call has started.
	/// </summary>
	int _connectionGeneration;
	/// <summary>
	/// Set from the moment Refresh queues a rebuild until that rebuild starts. A burst of change
	/// events therefore produces a single rebuild.
	/// </summary>
	bool _rebuildPending;
	/// <summary>
	/// VisibleState as it was at the last Rebuild. It starts empty, so the first Refresh always
	/// finds a difference.
	/// </summary>
	string _shownState = "";

	/// <summary>
	/// Builds the navigation bar and content panel, hooks refreshing to the model, and opens the
	/// first page. First-run setup is left until the window is on screen.
	/// </summary>
	public MainForm(AppModel model)
	{
		_model = model;
		// Tall pages scroll inside the content panel while the navigation bar stays fixed.
		_content.AutoScroll = true;
		Text = "Skylight";
		Icon = Theme.AppIcon();
		Size = new Size(940, 640);
		MinimumSize = new Size(760, 520);
		StartPosition = FormStartPosition.CenterScreen;
		Font = Theme.Body;
		BackColor = Theme.Background;

		var nav = new FlowLayoutPanel
		{
			Dock = DockStyle.Left, Width = 200, FlowDirection = FlowDirection.TopDown,
			BackColor = Color.FromArgb(236, 238, 243), Padding = new(12, 18, 12, 12), WrapContents = false
		};
		var brand = Theme.Label("Skylight", Theme.Heading);
		brand.Margin = new Padding(8, 0, 0, 18);
		nav.Controls.Add(brand);
		AddNav(nav, "Overview", () => ComputersPage("Overview"));
		AddNav(nav, "Computers", () => ComputersPage("Computers"));
		AddNav(nav, "Favorites", () => ComputersPage("Favorites"));
		AddNav(nav, "Recent Connections", () => ComputersPage("Recent Connections"));
		AddNav(nav, "This PC", ThisPCPage);
		AddNav(nav, "Settings", SettingsPage);
		// The filled panel is added before the left-docked bar. Docking then lays out the bar
		// first, and the content takes only the width the bar leaves.
		Controls.Add(_content);
		Controls.Add(nav);
		// Subscribed here and removed when the form closes, so the model stops calling into the
		// form once it is gone.
		_model.Changed += Refresh;
		FormClosed += (_, _) => _model.Changed -= Refresh;
		// Activation also catches values the model may not announce, such as the firewall state
		// that VisibleState checks on page 4.
		Activated += (_, _) => Refresh();
		// Starts on Overview (0) when viewing is enabled, otherwise on This PC (4).
		Show(model.Settings.ViewerEnabled ? 0 : 4);
		// Waits for Shown so each dialog has a visible owner to center on. A first run gets the
		// setup dialog; a later run may get the one-time verification-code offer.
		Shown += (_, _) =>
		{
			if (!_model.Settings.SetupDone) ShowSetup();
			else OfferCodeSetup();
		};
	}

	/// <summary>
	/// First-run dialog. It records whether this PC views, hosts or both, offers private-network
	/// sign-in, and requires a verification code before finishing with hosting, unless the skip
	/// link is used.
	/// </summary>
	void ShowSetup()
	{
		using var dialog = new Form { Text = "Welcome to Skylight", Size = new(620, 460), StartPosition = FormStartPosition.CenterParent, Font = Theme.Body };
		var panel = Column();
		panel.Padding = new Padding(24);
		panel.Controls.Add(Theme.Label("Free personal remote desktop", Theme.Heading));
		panel.Controls.Add(Theme.Label("Install Skylight on both computers. Skylight's built-in Private Connection reaches them over the internet through Tailscale or Skylight Beta, and nearby computers connect on your local network.", Theme.Body, Theme.Secondary));
		var view = new CheckBox { Text = "View other computers", Checked = true, AutoSize = true };
		var host = new CheckBox { Text = "Allow others to connect to this PC", Checked = false, AutoSize = true };
		panel.Controls.AddRange([view, host]);
		panel.Controls.Add(Theme.Label("Hosting requires your password and approval. Windows Firewall may need an administrator's approval. Secure desktop and elevated input have Windows restrictions.", Theme.Small, Theme.Secondary));
		// The status label and sign-in button below are refreshed from this network object while
		// the dialog stays open.
		var pn = _model.PrivateNetwork;
		panel.Controls.Add(Theme.Label("Private Connection", Theme.Title));
		var status = Theme.Label(PrivateStatusText(), Theme.Small, Theme.Secondary);
		panel.Controls.Add(status);
		var signIn = Theme.SecondaryButton(pn.Provider == "beta" ? "Enroll in Skylight Beta" : "Sign In to Tailscale");
		// If the network already has a sign-in URL, it opens in the default browser. Otherwise the
		// network is asked to begin a login.
		signIn.Click += (_, _) =>
		{
			var url = pn.AuthURL;
			if (url is not null) Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
			else pn.Login();
		};
		// Subscribed to the model's Changed event for as long as the dialog is open, so the status
		// updates while the modal loop runs. It returns at once if the dialog is already disposed.
		void RefreshSetupStatus()
		{
			if (dialog.IsDisposed) return;
			status.Text = PrivateStatusText();
			signIn.Text = pn.Provider == "beta" ? "Enroll in Skylight Beta" : "Sign In to Tailscale";
			// The sign-in button is hidden once the network reports Running.
			signIn.Visible = pn.State != "Running";
		}
		RefreshSetupStatus();
		_model.Changed += RefreshSetupStatus;
		dialog.FormClosed += (_, _) => _model.Changed -= RefreshSetupStatus;
		panel.Controls.Add(signIn);
		panel.Controls.Add(Theme.Label("You can change between Tailscale and Skylight Beta later on the This PC page. Tailscale is built into Skylight, so there is nothing else to install.", Theme.Small, Theme.Secondary));
		var tempLink = new LinkLabel
		{
			Text = "Using a borrowed or public computer? Start a Temporary Session instead of setting up.",
			AutoSize = true, Font = Theme.Small, Margin = new Padding(0, 6, 0, 0)
		};
		// Closes the dialog without calling Complete. SetupDone stays false, so this dialog is
		// shown again on the next start.
		tempLink.LinkClicked += (_, _) =>
		{
			dialog.Close();
			TrayContext.Current.StartTemporarySession();
		};
		panel.Controls.Add(tempLink);
		panel.Controls.Add(Theme.Label("No remote session has been verified yet. After setup, select a computer and enter its password.", Theme.Small, Theme.Secondary));
		var finish = Theme.PrimaryButton("Finish Setup");
		finish.Click += (_, _) =>
		{
			// At least one role must be chosen.
			if (!view.Checked && !host.Checked) { MessageBox.Show(dialog, "Choose viewing, hosting, or both."); return; }
			// Hosting without an existing code runs code setup first. If the user cancels it,
			// Complete is not called and this dialog stays open.
			if (host.Checked && !_model.Settings.RequireVerificationCode && !SetUpVerificationCode(dialog)) return;
			Complete();
		};
		// Visible only while hosting is ticked (see the CheckedChanged handler below). It finishes
		// setup without setting up a code.
		var skip = new LinkLabel { Text = "Skip for now (anyone with the password can connect)", AutoSize = true, Visible = false, Margin = new Padding(0, 6, 0, 0) };
		skip.LinkClicked += (_, _) =>
		{
			if (!view.Checked && !host.Checked) { MessageBox.Show(dialog, "Choose viewing, hosting, or both."); return; }
			Complete();
		};
		host.CheckedChanged += (_, _) => skip.Visible = host.Checked;
		panel.Controls.Add(finish);
		panel.Controls.Add(skip);
		Wrap(panel, 540);
		dialog.Controls.Add(panel);
		dialog.ShowDialog(this);
		// Ends the method before the local function Complete below.
		return;

		// Writes the chosen roles, and turns on connection approval exactly when hosting is on.
		// CodeSetupOffered is marked so OfferCodeSetup never asks later. The network and host are
		// reconfigured, then the dialog closes and Overview (0) or This PC (4) opens.
		void Complete()
		{
			_model.Settings.ViewerEnabled = view.Checked;
			_model.Settings.HostEnabled = host.Checked;
			_model.Settings.RequireApproval = host.Checked;
			_model.Settings.SetupDone = true;
			_model.Settings.CodeSetupOffered = true;
			_model.ConfigureNetwork();
			_model.ApplyHost();
			dialog.Close();
			Show(view.Checked ? 0 : 4);
		}
	}

	/// <summary>
	/// The tab's list position is read before the entry is added, so its click handler opens the
	/// entry added here.
	/// </summary>
	void AddNav(FlowLayoutPanel bar, string title, Func<Control> page)
	{
		var index = _nav.Count;
		// The title is indented with two spaces; OpenCommands trims them off when it lists the
		// tabs.
		var tab = new Button
		{
			Text = "  " + title, TextAlign = ContentAlignment.MiddleLeft, Width = 172, Height = 36,
			FlatStyle = FlatStyle.Flat, Font = Theme.Body, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 0, 4)
		};
		tab.FlatAppearance.BorderSize = 0;
		tab.Click += (_, _) => Show(index);
		bar.Controls.Add(tab);
		_nav.Add((tab, page));
	}

	/// <summary>
	/// Marks the chosen tab white and bold and the others plain, then rebuilds the content for that
	/// page.
	/// </summary>
	void Show(int index)
	{
		_page = index;
		for (var i = 0; i < _nav.Count; i++)
		{
			_nav[i].Tab.BackColor = i == index ? Color.White : Color.Transparent;
			_nav[i].Tab.Font = i == index ? Theme.Bold : Theme.Body;
		}
		_content.AutoScrollPosition = Point.Empty;  // a page opens at its top
		// Rebuild puts back the scroll position it finds, which here is the zero set just above.
		Rebuild();
	}

	/// <summary>
	/// Joins into one '|'-separated string every value the pages display. Refresh compares this
	/// string with _shownState, so a displayed value left out of it would not trigger a rebuild
	/// when it changes. For example, toggling a favorite changes the IsFavorite part of the
	/// computers segment, the string differs, and the page is rebuilt. The firewall query runs only
	/// on page 4 with hosting on, and yields false everywhere else.
	/// </summary>
	string VisibleState()
	{
		var s = _model.Settings;
		var network = _model.PrivateNetwork;
		const char sep = '|';
		return string.Join(sep, _page, s.HostEnabled, s.HostName, s.HostID, _model.Password, _model.Server.State,
			_model.Server.StateError, string.Join(",", _model.Nearby.Select(n => n.Name + n.HostID)),
			string.Join(",", s.Computers.Select(c => $"{c.Id}{c.Name}{c.HasPassword}{c.LastConnected}{c.IsFavorite}")),
			network.Enabled, network.Provider, network.BetaServer, network.State, network.Address, network.AuthURL,
			network.Error, string.Join(",", network.Peers.Select(p => p.Address + p.Online)),
			string.Join(",", _model.HostSessions.Select(x => x.Id)),
			string.Join(",", _model.RecentSessions.Select(x => $"{x.Id}{x.Result}")),
			_model.Activity.FirstOrDefault(),
			s.PrivateNetworkEnabled, s.RequireVerificationCode,
			string.Join(",", _model.Trusted.Snapshot().Select(d => d.Key + d.LastUsed)),
			_page == 4 && s.HostEnabled && Firewall.IsBlocked());
	}

	/// <summary>
	/// Walks down nested container controls to the control that actually has focus. While the
	/// window holds focus and that control is a text box the user has edited (Modified), nothing is
	/// rebuilt, so typing is not wiped. The change is picked up by a later Refresh, such as the
	/// next activation.
	/// </summary>
	void Refresh()
	{
		Control? active = ActiveControl;
		while (active is ContainerControl container && container.ActiveControl is { } next) active = next;
		if (ContainsFocus && active is TextBox { Modified: true }) return;
		if (_rebuildPending || VisibleState() == _shownState) return;
		// BeginInvoke runs Rebuild later, on the form's thread, after the current event has
		// finished. Controls whose own handler set off the change are therefore not disposed while
		// that handler is still running.
		_rebuildPending = true;
		BeginInvoke(() =>
		{
			_rebuildPending = false;
			Rebuild();
		});
	}

	/// <summary>
	/// Saves the new state, disposes the old page's controls (Clear only detaches them), builds a
	/// fresh page from the current tab's function and puts the scroll position back. Docking the
	/// page to the top lets its auto-sized height drive the panel's scrolling.
	/// </summary>
	void Rebuild()
	{
		if (IsDisposed) return;
		_shownState = VisibleState();
		var scroll = _content.AutoScrollPosition;
		_content.SuspendLayout();
		foreach (Control child in _content.Controls) child.Dispose();
		_content.Controls.Clear();
		var page = _nav[_page].Page();
		page.Dock = DockStyle.Top;
		_content.Controls.Add(page);
		_content.ResumeLayout();
		// AutoScrollPosition reads back as negative offsets but is set with positive ones. A page
		// scrolled 300 pixels down reads (0, -300) and is restored by setting (0, 300).
		_content.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
	}

	/// <summary>
	/// Shared vertical stack used for pages and cards. It sizes to its contents, growing and
	/// shrinking, and has no margin.
	/// </summary>
	static FlowLayoutPanel Column() => new()
	{
		FlowDirection = FlowDirection.TopDown, WrapContents = false,
		AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty
	};

	/// <summary>
	/// Places the content 16 pixels in from the card's corner. The card is as wide as the content
	/// panel minus 60, but never under 480. Labels inside then wrap 40 pixels narrower. A 900-pixel
	/// panel gives an 840-pixel card, and labels wrap at 800 minus their own left offset.
	/// </summary>
	Card NewCard(Control inner)
	{
		var card = new Card();
		inner.Location = new Point(16, 16);
		card.Controls.Add(inner);
		card.MinimumSize = new Size(Math.Max(480, _content.ClientSize.Width - 60), 0);
		Wrap(inner, card.MinimumSize.Width - 40);
		return card;
	}

	/// <summary>
	/// Recursively limits every label, including link labels since they are labels too, to the
	/// given width minus its left offset. Auto-sized labels then wrap instead of growing wider.
	/// Other controls are searched for labels inside them.
	/// </summary>
	static void Wrap(Control parent, int width)
	{
		foreach (Control child in parent.Controls)
			if (child is Label label) label.MaximumSize = new Size(width - label.Left, 0);
			else Wrap(child, width);
	}

	// MARK: Computers

	Control ComputersPage(string scope)
	{
		// The scope is the page title. Overview and Computers add the address box and the
		// found-computers section. Favorites and Recent Connections filter the saved list, and
		// Recent Connections adds the session history.
		var column = Column();
		column.Controls.Add(Theme.Label(scope, Theme.Heading));
		if (scope == "Overview")
			column.Controls.Add(Theme.Label($"{_model.Settings.Computers.Count} saved computers · {_model.Settings.Computers.Count(c => c.IsFavorite)} favorites", Theme.Body, Theme.Secondary));

		if (scope is "Overview" or "Computers")
		{
			column.Controls.Add(Theme.Label("Enter a Skylight ID or an address. Skylight IDs work for computers on this network or on your Private Connection.", Theme.Body, Theme.Secondary));
			var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 10, 0, 18) };
			var box = new TextBox { Width = 320, Font = new Font("Segoe UI", 12), PlaceholderText = "123 456 789 or address" };
			// Blank input does nothing. Text that ConnectTarget.Parse rejects gets a message.
			// Anything else is turned into a computer by the model's ComputerFor and passed to
			// Connect.
			void ConnectFromBox()
			{
				var text = box.Text.Trim();
				if (text.Length == 0) return;
				if (ConnectTarget.Parse(text) is null) { MessageBox.Show(this, "That isn't a Skylight ID or an address.", "Skylight"); return; }
				Connect(_model.ComputerFor(text));
			}
			var connect = Theme.PrimaryButton("Connect"); connect.Margin = new Padding(8, 0, 0, 0);
			connect.Click += (_, _) => ConnectFromBox();
			// SuppressKeyPress keeps the Enter key from also reaching the text box.
			box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ConnectFromBox(); } };
			row.Controls.Add(box); row.Controls.Add(connect);
			column.Controls.Add(row);
			var temporary = new LinkLabel
			{
				Text = "Temporary Session… for a borrowed or public computer, leaves nothing behind",
				AutoSize = true, Margin = new Padding(0, 0, 0, 14), Font = Theme.Small
			};
			temporary.LinkClicked += (_, _) => TrayContext.Current.StartTemporarySession();
			column.Controls.Add(temporary);
		}

		// Discovered computers, leaving out any whose non-empty ID already belongs to a saved
		// computer.
		var nearby = _model.Nearby.Where(n => !_model.Settings.Computers.Any(c => c.HostID.Length > 0 && c.HostID == n.HostID)).ToList();
		// Private-network peers, kept only when their ID has 9 characters, is not this PC's own
		// ID, is not saved, and is not already in the nearby list. A host seen both ways therefore
		// shows once, under its nearby entry.
		var privatePeers = _model.PrivateNetwork.Peers
			.Where(p => p.HostID.Length == 9 && p.HostID != _model.Settings.HostID
				&& !_model.Settings.Computers.Any(c => c.HostID == p.HostID)
				&& !nearby.Any(n => n.HostID == p.HostID))
			.ToList();
		// Typing here marks the box as edited, so Refresh holds off full-page rebuilds while it
		// has focus. Only the results list below redraws.
		var search = new TextBox { Width = 360, PlaceholderText = "Search saved computers", AccessibleName = "Search saved computers", Margin = new Padding(0, 8, 0, 12) };
		column.Controls.Add(search);
		var results = Column();
		column.Controls.Add(results);
		// Redraws only the saved-computer list, on every change to the search text. Computers are
		// filtered by scope and by a case-insensitive match on name or address.
		void RebuildResults()
		{
			// Old rows are disposed before clearing, since Clear alone only detaches them. Each
			// disposed row leaves the collection, so the loop runs over a copy of it.
			foreach (var old in results.Controls.Cast<Control>().ToList()) old.Dispose();
			results.Controls.Clear();
			// Order: favorites first (not on Recent Connections), then most recent connection,
			// with never-connected computers last through DateTime.MinValue, then by name.
			var rows = _model.Settings.Computers
				.Where(c => (scope != "Favorites" || c.IsFavorite) && (scope != "Recent Connections" || c.LastConnected is not null)
					&& (search.Text.Length == 0 || c.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase)
						|| c.Address.Contains(search.Text, StringComparison.OrdinalIgnoreCase)))
				.OrderByDescending(c => scope != "Recent Connections" && c.IsFavorite)
				.ThenByDescending(c => c.LastConnected ?? DateTime.MinValue)
				.ThenBy(c => c.Name);
			foreach (var c in rows) results.Controls.Add(ComputerRow(c));
			// When nothing matches, shows a hint suited to the scope instead of an empty list.
			if (results.Controls.Count == 0)
				results.Controls.Add(Theme.Label(scope == "Favorites" ? "Use a computer's menu to add a favorite."
					: scope == "Recent Connections" ? "Computers appear here after a successful connection."
					: "No matching saved computers.", Theme.Body, Theme.Secondary));
		}
		search.TextChanged += (_, _) => RebuildResults();
		RebuildResults();

		// The found section appears only on Overview and Computers, and only when there is at
		// least one nearby computer or peer.
		if (scope is "Overview" or "Computers" && (nearby.Count > 0 || privatePeers.Count > 0))
		{
			var foundHeader = Theme.Label("Found nearby and on your private network", Theme.Title);
			foundHeader.Margin = new Padding(0, 14, 0, 4);
			column.Controls.Add(foundHeader);
			foreach (var n in nearby)
			{
				column.Controls.Add(FoundRow(n.Name, "On this network · " + SkylightID.Format(n.HostID), () => Connect(_model.ComputerFor(n))));
			}
			foreach (var p in privatePeers)
			{
				column.Controls.Add(FoundRow(p.DisplayName, p.Online ? "Network online · Skylight host unverified" : "Network offline", () => Connect(_model.ComputerFor(p.HostID))));
			}
		}
		// Shown only when there are no saved, nearby or private computers at all.
		if (_model.Settings.Computers.Count == 0 && nearby.Count == 0 && privatePeers.Count == 0)
			column.Controls.Add(Theme.Label("Computers running Skylight on this network appear here.", Theme.Body, Theme.Secondary));
		// History lists at most the 100 first records of RecentSessions. Clear is disabled when
		// there are none.
		if (scope == "Recent Connections")
		{
			column.Controls.Add(Theme.Label("Session History · stored on this PC", Theme.Title));
			var clear = Theme.SecondaryButton("Clear History"); clear.Enabled = _model.RecentSessions.Count > 0;
			clear.Click += (_, _) => _model.ClearSessionHistory();
			column.Controls.Add(clear);
			foreach (var record in _model.RecentSessions.Take(100))
				column.Controls.Add(Theme.Label($"{record.StartedAt.ToLocalTime():g} · {record.Name} · {record.Result}\n{record.Reason}", Theme.Small, Theme.Secondary));
		}
		return column;
	}

	/// <summary>
	/// One saved computer. The row shows reachability hints, the Connect button and a menu of
	/// actions that change the SavedComputer object directly.
	/// </summary>
	Control ComputerRow(SavedComputer c)
	{
		// The non-empty ID check guards both tests, so a computer without an ID never matches a
		// peer that has none either.
		var nearby = c.HostID.Length > 0 && (_model.Nearby.Any(n => n.HostID == c.HostID)
			|| _model.PrivateNetwork.Peers.Any(p => p.HostID == c.HostID && p.Online));
		var row = RowPanel();
		var labels = Column();
		labels.Controls.Add(Theme.Label(c.Name, Theme.Bold));
		// Being advertised nearby or online on the network is presented as a hint only. The host
		// is still reported as unverified.
		var state = nearby ? "Advertised nearby or network online · host unverified" : "Host availability unverified";
		labels.Controls.Add(Theme.Label(state + " · " + c.Subtitle, Theme.Small, Theme.Secondary));
		// Only the Recent Connections page (3) shows this line. RowPanel makes rows on that page
		// 88 pixels high instead of 72 to fit it.
		if (_page == 3 && c.LastConnected is { } lastConnected)
			labels.Controls.Add(Theme.Label($"Last successful connection: {lastConnected:g}", Theme.Small, Theme.Secondary));
		row.Controls.Add(labels, 0, 0);
		var connect = Theme.PrimaryButton("Connect");
		connect.Click += (_, _) => Connect(c);
		var more = Theme.SecondaryButton("…");
		var menu = new ContextMenuStrip();
		// The menu is not a child of the row, so it is disposed with it.
		row.Disposed += (_, _) => menu.Dispose();
		// The details dialog turns a pinned key from hex into bytes and shows it through
		// Fingerprints. Without a pinned key it says the identity is set after authorization.
		menu.Items.Add("Computer Details…", null, (_, _) =>
		{
			using var dialog = new Form { Text = $"{c.Name} · Computer Details", Size = new(600, 330), StartPosition = FormStartPosition.CenterParent, Font = Theme.Body };
			var panel = Column();
			panel.Padding = new Padding(20);
			panel.Controls.Add(Theme.Label(c.Name, Theme.Heading));
			panel.Controls.Add(Theme.Label("Saved address: " + c.Subtitle, Theme.Body));
			panel.Controls.Add(Theme.Label(c.LastConnected is { } when ? $"Last successful connection: {when:g}" : "No successful connection recorded", Theme.Small));
			panel.Controls.Add(Theme.Label(c.PinnedKey is null ? "Identity established after successful authorization"
				: "Trusted identity: " + Fingerprints.Fingerprint(Convert.FromHexString(c.PinnedKey)), Theme.Small));
			panel.Controls.Add(Theme.Label("Connect to verify host details and permissions.", Theme.Small, Theme.Secondary));
			dialog.Controls.Add(panel);
			dialog.ShowDialog(this);
		});
		// Name and favorite flag are both part of VisibleState, so the next Refresh after saving
		// shows these changes.
		menu.Items.Add(c.IsFavorite ? "Remove from Favorites" : "Add to Favorites", null, (_, _) => { c.IsFavorite = !c.IsFavorite; _model.SaveComputers(); });
		// Prompt returns null when the dialog is closed without OK. Null, empty or blank names are
		// ignored, and the saved name is trimmed.
		menu.Items.Add("Rename…", null, (_, _) => { var name = Prompt("Rename", "Name", c.Name); if (!string.IsNullOrWhiteSpace(name)) { c.Name = name.Trim(); _model.SaveComputers(); } });
		// Disabled when no password is saved for this computer.
		menu.Items.Add("Forget Password", null, (_, _) => _model.SetSavedPassword(c.Id, null)).Enabled = c.HasPassword;
		menu.Items.Add("Remove", null, (_, _) => _model.Remove(c));
		more.Click += (_, _) => menu.Show(more, new Point(0, more.Height));
		var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right };
		actions.Controls.Add(more); actions.Controls.Add(connect);
		row.Controls.Add(actions, 1, 0);
		// Double-clicking anywhere on the row connects, the same as the Connect button.
		row.DoubleClick += (_, _) => Connect(c);
		return row;
	}

	/// <summary>
	/// Row for a discovered computer. The Connect button runs whatever action the caller supplies.
	/// </summary>
	Control FoundRow(string name, string detail, Action connect)
	{
		var row = RowPanel();
		var labels = Column();
		labels.Controls.Add(Theme.Label(name, Theme.Bold));
		labels.Controls.Add(Theme.Label(detail, Theme.Small, Theme.Secondary));
		row.Controls.Add(labels, 0, 0);
		var button = Theme.PrimaryButton("Connect");
		button.Anchor = AnchorStyles.Right;
		button.Click += (_, _) => connect();
		row.Controls.Add(button, 1, 0);
		return row;
	}

	/// <summary>
	/// Two-column row: labels take the remaining width and the actions column sizes to its buttons.
	/// The width uses the same formula as NewCard.
	/// </summary>
	TableLayoutPanel RowPanel()
	{
		var row = new TableLayoutPanel
		{
			ColumnCount = 2, RowCount = 1, BackColor = Theme.Card, Padding = new Padding(14, 10, 10, 10),
			Margin = new Padding(0, 0, 0, 8), Width = Math.Max(480, _content.ClientSize.Width - 60), Height = _page == 3 ? 88 : 72
		};
		row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		// A one-pixel border is painted by hand. The width and height are reduced by one because
		// DrawRectangle also draws on the far edge.
		row.Paint += (_, e) =>
		{
			using var pen = new Pen(Theme.Border);
			e.Graphics.DrawRectangle(pen, 0, 0, row.Width - 1, row.Height - 1);
		};
		return row;
	}

	/// <summary>
	/// Async so it can wait for the private network without blocking the window. It resolves an
	/// address through the model's Target, waits for the network when needed, obtains a password,
	/// and then hands the session to TrayContext.
	/// </summary>
	async void Connect(SavedComputer c)
	{
		if (!_model.Settings.ViewerEnabled) { MessageBox.Show(this, "Enable viewing in Settings to connect to another computer.", "Skylight"); return; }
		// This call's generation number. Every later check compares against it, so a newer Connect
		// call silently ends this one.
		var generation = ++_connectionGeneration;
		if (IsDisposed || generation != _connectionGeneration) return;
		// Refuses the ID of this PC itself.
		if (c.HostID.Length > 0 && c.HostID == _model.Settings.HostID)
		{ MessageBox.Show(this, SkylightID.Format(c.HostID) + " is the Skylight ID of this PC. Enter the ID shown on the other computer.", "That's this PC"); return; }
		// If no address can be found yet but the private network is on, the method waits for it.
		// It does not wait when the network needs a login or machine approval, since waiting
		// cannot fix that.
		if (_model.Target(c) is null && _model.PrivateNetwork.Enabled)
		{
			var state = _model.PrivateNetwork.State;
			if (state is not ("NeedsLogin" or "NeedsMachineAuth"))
			{
				// A failed network is retried and discovery is refreshed, so the polling below has
				// a chance of finding the computer.
				if (_model.PrivateNetwork.State == "Failed") _model.PrivateNetwork.Retry();
				_model.RefreshNearby();
				using var cancelled = new CancellationTokenSource();
				// A non-modal waiting window. Closing it, by Cancel or by the title bar, cancels
				// the token. The pending delay then throws OperationCanceledException and the
				// method returns.
				using var waiting = new Form
				{
					Text = $"Connecting to {c.Name}", Size = new(380, 180), StartPosition = FormStartPosition.CenterParent,
					FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
				};
				waiting.Controls.Add(new Label { Text = "Preparing Private Connection…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
				var cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom, Height = 36 };
				cancel.Click += (_, _) => waiting.Close();
				waiting.Controls.Add(cancel);
				waiting.FormClosed += (_, _) => cancelled.Cancel();
				waiting.Show(this);
				try
				{
					var readyFor = 0;
					// Polls every 100 ms for up to 450 polls (45 seconds). It stops early when an
					// address appears or a login is needed. Once the network reports ready, it
					// allows 80 more ready polls, about 8 seconds, for the peer to appear. It
					// returns quietly if the form is gone or hidden, or a newer Connect has
					// started.
					for (var i = 0; i < 450; i++)
					{
						await Task.Delay(100, cancelled.Token);
						if (IsDisposed || !Visible || generation != _connectionGeneration) return;
						if (_model.Target(c) is not null || _model.PrivateNetwork.State is "NeedsLogin" or "NeedsMachineAuth") break;
						if (_model.PrivateNetwork.IsReady) { readyFor++; if (readyFor > 80) break; }
					}
				}
				catch (OperationCanceledException) { return; }
				if (cancelled.IsCancellationRequested) return;
				// Closing here also fires the cancel handler, which has no effect once the loop is
				// done.
				waiting.Close();
			}
		}
		// Checked again after waiting. With still no address, the model's explanation is shown.
		var target = _model.Target(c);
		if (target is null)
		{
			MessageBox.Show(this, _model.UnreachableExplanation(c), $"Can't find “{c.Name}”", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		// A computer that needs a code and is not trusted always prompts and never uses a saved
		// password. Otherwise the saved password is used, with a prompt only when none is stored.
		var password = c.RequiresCode && !c.IsTrusted ? null : _model.SavedPassword(c);
		var trustDevice = false;
		if (password is null) using (var dialog = new PasswordForm(c.Name, null, c.RequiresCode && !c.IsTrusted, false))
		{
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			password = dialog.Password;
			// The device is remembered only when asked for, and only if no code is needed or it is
			// already trusted.
			trustDevice = dialog.Remember && (!c.RequiresCode || c.IsTrusted);
		}
		// The password dialog is modal, so the form's state and the generation are checked once
		// more before opening the session.
		if (IsDisposed || generation != _connectionGeneration) return;
		TrayContext.Current.OpenSession(c, target, password, trustDevice);
	}

	/// <summary>
	/// Maps the network state to one status line. Unlisted states show the network's error, or a
	/// starting message when there is none.
	/// </summary>
	string PrivateStatusText()
	{
		var network = _model.PrivateNetwork;
		if (!network.Enabled) return "Off. Choose Tailscale or Skylight Beta on the This PC page to connect over the internet.";
		return network.State switch
		{
			"Running" => $"● Connected as {network.Address} · {network.Peers.Count(p => p.Online)} computers online",
			"NeedsLogin" => network.Provider == "beta" ? "Enroll this device with the beta administrator." : "Sign in to Tailscale to connect.",
			"NeedsMachineAuth" => "Approve this Skylight device in your Tailscale account.",
			_ => network.Error ?? "Starting Private Connection…"
		};
	}

	/// <summary>
	/// Ctrl+K opens the command palette from anywhere in the window. Returning true consumes the
	/// key.
	/// </summary>
	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		if (keyData == (Keys.K | Keys.Control)) { OpenCommands(); return true; }
		return base.ProcessCmdKey(ref msg, keyData);
	}

	/// <summary>
	/// Palette listing every tab, a refresh action and one connect action per saved computer,
	/// filtered by a case-insensitive substring. The chosen action runs only after the dialog has
	/// closed, so pages and connection dialogs are owned by the main window.
	/// </summary>
	void OpenCommands()
	{
		using var dialog = new Form { Text = "Command Palette · Ctrl+K", Size = new(540, 440), StartPosition = FormStartPosition.CenterParent, Font = Theme.Body };
		var search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Find a computer or action" };
		var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.Body };
		var actions = new List<(string Text, Action? Do)>();
		// Each lambda needs its own copy of the number. A for-loop variable is shared across
		// iterations, so capturing it directly would give every tab the final value.
		for (var i = 0; i < _nav.Count; i++) { var index = i; actions.Add((_nav[i].Tab.Text.Trim(), () => Show(index))); }
		actions.Add(("Refresh Computers", () => _model.RefreshNearby()));
		// The cast gives each new tuple the list's element type, including its nullable Action.
		actions.AddRange(_model.Settings.Computers.Select(c => ((string Text, Action? Do))("Connect to " + c.Name, () => Connect(c))));
		var filtered = actions.ToList();
		Action? chosen = null;
		// This local Refresh hides the form's own Refresh inside this method. It refilters and
		// selects the first match, so Enter works straight from the search box.
		void Refresh()
		{
			filtered = actions.Where(a => a.Text.Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToList();
			list.Items.Clear(); list.Items.AddRange(filtered.Select(a => a.Text).Cast<object>().ToArray());
			if (list.Items.Count > 0) list.SelectedIndex = 0;
		}
		void Choose()
		{
			// With no matching entry, nothing is chosen and the dialog stays open.
			if (list.SelectedIndex < 0) return;
			chosen = filtered[list.SelectedIndex].Do;
			dialog.Close();
		}
		search.TextChanged += (_, _) => Refresh();
		// Down moves focus into the list, so the arrow keys can pick another entry.
		search.KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Choose(); }
			else if (e.KeyCode == Keys.Escape) dialog.Close();
			else if (e.KeyCode == Keys.Down) list.Focus();
		};
		list.DoubleClick += (_, _) => Choose();
		list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Choose(); else if (e.KeyCode == Keys.Escape) dialog.Close(); };
		dialog.Controls.Add(list);
		dialog.Controls.Add(search);
		Refresh();
		dialog.Shown += (_, _) => search.Focus();
		dialog.ShowDialog(this);
		chosen?.Invoke();
	}

	/// <summary>
	/// Shows one of two states. An enrolled PC gets only a stop button. Otherwise the dialog offers
	/// a public key to copy, three ID fields and a consent box that enables Start.
	/// </summary>
	void OperationsEnrollment()
	{
		var monitor = _model.OperationsMonitor;
		using var dialog = new Form { Text = "Skylight Operations", Size = new(620, 520), StartPosition = FormStartPosition.CenterParent, Font = Theme.Body };
		var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
		layout.Controls.Add(new Label
		{
			Text = "Remote desktop stays free. Monitoring sends CPU, memory, free disk space, uptime, sharing readiness and the active-session count every five minutes while Skylight is running. Enrollment does not grant team remote control.",
			MaximumSize = new Size(550, 0), AutoSize = true
		});
		var status = new Label { Text = monitor.Status, Width = 550, Height = 40 };
		layout.Controls.Add(status);
		// Runs an action and shows the monitor's new status. Any exception is caught and replaced
		// by a generic failure message.
		void Perform(Action action)
		{
			try { action(); status.Text = monitor.Status; }
			catch { status.Text = "Could not complete enrollment. Check the IDs, HTTPS origin and Windows credentials. Existing secrets were preserved."; }
		}
		if (monitor.Enrolled)
		{
			var submit = new Button { Text = "Stop monitoring on this PC", AutoSize = true };
			submit.Click += (_, _) => Perform(() => { monitor.Disable(); dialog.Close(); });
			layout.Controls.Add(submit);
		}
		else
		{
			var copyKey = new Button { Text = "Copy public enrollment key", AutoSize = true };
			copyKey.Click += (_, _) => Perform(() => Clipboard.SetDataObject(monitor.PublicKey(), true));
			layout.Controls.Add(copyKey);
			// Adds a caption followed by its text box to the layout, in call order, and returns
			// the box.
			TextBox Field(string label)
			{
				layout.Controls.Add(new Label { Text = label, AutoSize = true }); var box = new TextBox { Width = 550 }; layout.Controls.Add(box); return box;
			}
			var backend = Field("Workspace backend HTTPS origin");
			var org = Field("Organization ID");
			var device = Field("Registered workstation ID");
			var consent = new CheckBox { Text = "I authorize health monitoring by this workspace", AutoSize = true };
			layout.Controls.Add(consent);
			var start = new Button { Text = "Start monitoring", AutoSize = true, Enabled = false };
			consent.CheckedChanged += (_, _) => start.Enabled = consent.Checked;
			// The dialog closes only when Configure returns; if it throws, the message appears and
			// the dialog stays open.
			start.Click += (_, _) => Perform(() => { monitor.Configure(backend.Text, org.Text, device.Text); dialog.Close(); });
			layout.Controls.Add(start);
		}
		dialog.Controls.Add(layout);
		dialog.ShowDialog(this);
	}

	/// <summary>
	/// Builds stacked cards for this PC's hosting: status, ID and password, trusted devices, live
	/// sessions, private network, visitor permissions and recent activity.
	/// </summary>
	Control ThisPCPage()
	{
		var s = _model.Settings;
		var column = Column();
		var operations = Theme.SecondaryButton("Skylight Operations · optional monitoring");
		operations.Click += (_, _) => OperationsEnrollment();
		column.Controls.Add(operations);
		column.Controls.Add(Theme.Label("Let others connect to this PC", Theme.Heading));
		column.Controls.Add(Theme.Label("Share this ID and password with someone you trust. They can see and control this PC.", Theme.Body, Theme.Secondary));
		column.Controls.Add(new Panel { Height = 12, Width = 10 });

		var card = Column();
		var enabled = new CheckBox { Text = "Allow remote access to this PC", AutoSize = true, Checked = s.HostEnabled, Font = Theme.Bold };
		// The host is reapplied on every toggle. The status line below changes on the rebuild that
		// follows a refresh.
		enabled.CheckedChanged += (_, _) => { s.HostEnabled = enabled.Checked; _model.ApplyHost(); };
		card.Controls.Add(enabled);
		var state = _model.Server.State;
		// Counts as blocked only while hosting is on, the server is running and the firewall query
		// reports blocking.
		var blocked = s.HostEnabled && state == HostServer.LinkState.Running && Firewall.IsBlocked();
		// Precedence: off, then blocked, then the server's failure text, then ready, and starting
		// for any other state.
		var (dotTitle, dotColor) = !s.HostEnabled ? ("Off", Theme.Secondary)
			: blocked ? ("● Blocked by Windows Firewall", Theme.Bad)
			: state switch { HostServer.LinkState.Failed => ("● " + _model.Server.StateError, Theme.Bad),
							 HostServer.LinkState.Running => ("● Ready for connections", Theme.Good),
							 _ => ("● Starting…", Theme.Warn) };
		card.Controls.Add(Theme.Label(dotTitle, Theme.Small, dotColor));
		// Warns when hosting runs on password alone. A successful code setup rebuilds the page
		// straight away.
		if (s.HostEnabled && !s.RequireVerificationCode)
		{
			var codeWarning = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
			codeWarning.Controls.Add(Theme.Label("Anyone with this PC's password can connect, because no verification code is set.", Theme.Small, Theme.Secondary));
			var add = Theme.SecondaryButton("Set Up Code…");
			add.Click += (_, _) => { if (SetUpVerificationCode()) Rebuild(); };
			codeWarning.Controls.Add(add);
			card.Controls.Add(codeWarning);
		}
		if (blocked)
		{
			card.Controls.Add(Theme.Label("Other computers can't connect until Windows Firewall allows Skylight.", Theme.Small, Theme.Secondary));
			var allow = Theme.PrimaryButton("Allow in Windows Firewall");
			allow.Margin = new Padding(0, 4, 0, 8);
			// The button is disabled while waiting for Firewall.Allow on the host port. The page
			// is rebuilt either way, so the blocked check runs again.
			allow.Click += async (_, _) =>
			{
				allow.Enabled = false;
				if (!await Firewall.Allow(s.Port)) MessageBox.Show(this, "Skylight is still blocked. Approve the administrator prompt, or allow Skylight in Windows Security › Firewall & network protection › Allow an app through firewall.", "Skylight");
				Rebuild();
			};
			card.Controls.Add(allow);
		}

		card.Controls.Add(Theme.Label("Skylight ID", Theme.Small, Theme.Secondary));
		var id = Theme.Label(SkylightID.Format(s.HostID), Theme.Big);
		card.Controls.Add(id);
		card.Controls.Add(Theme.Label("Password", Theme.Small, Theme.Secondary));
		var passwordRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
		// Masked by default. Because the edited box holds off Refresh while focused, a model
		// update cannot overwrite a password being typed.
		var password = new TextBox { Text = _model.Password, Width = 220, Font = new Font("Consolas", 13), UseSystemPasswordChar = true };
		var reveal = Theme.SecondaryButton("Show");
		reveal.Click += (_, _) => { password.UseSystemPasswordChar = !password.UseSystemPasswordChar; reveal.Text = password.UseSystemPasswordChar ? "Show" : "Hide"; };
		var copy = Theme.SecondaryButton("Copy");
		// Passing true to SetDataObject keeps the ID and password on the clipboard after the app
		// exits.
		copy.Click += (_, _) => Clipboard.SetDataObject("Skylight ID: " + SkylightID.Format(s.HostID) + "\nPassword: " + _model.Password, true);
		var save = Theme.SecondaryButton("Save");
		save.Click += (_, _) =>
		{
			// Typed passwords must be at least 12 characters after trimming, and are stored
			// trimmed. New Password stores one from Store.GeneratePassword instead.
			if (password.Text.Trim().Length < 12) { MessageBox.Show(this, "Use at least 12 characters, or choose New Password to have Skylight make one.", "Skylight"); return; }
			_model.SetPassword(password.Text.Trim());
		};
		var generate = Theme.SecondaryButton("New Password");
		generate.Click += (_, _) => _model.SetPassword(Store.GeneratePassword());
		passwordRow.Controls.AddRange([password, reveal, copy, save, generate]);
		card.Controls.Add(passwordRow);
		column.Controls.Add(NewCard(card));

		// Trusted devices are listed only while codes are required, most recently used first. Each
		// Remove button keeps its own copy of the device key.
		if (s.RequireVerificationCode)
		{
			var trusted = Column();
			trusted.Controls.Add(Theme.Label("Trusted devices", Theme.Title));
			var devices = _model.Trusted.Snapshot();
			if (devices.Count == 0)
				trusted.Controls.Add(Theme.Label("No devices are trusted. When someone ticks \"This is my device\" while connecting, it is listed here and can connect without a code for 90 days after its last use.", Theme.Small, Theme.Secondary));
			foreach (var device in devices.OrderByDescending(x => x.LastUsed))
			{
				var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
				row.Controls.Add(Theme.Label($"{device.Name} · added {device.Added.ToLocalTime():d} · last used {device.LastUsed.ToLocalTime():d}", Theme.Body));
				var remove = Theme.SecondaryButton("Remove");
				var deviceKey = device.Key;
				remove.Click += (_, _) => _model.RemoveTrustedDevice(deviceKey);
				row.Controls.Add(remove);
				trusted.Controls.Add(row);
			}
			column.Controls.Add(NewCard(trusted));
		}

		var sessions = Column();
		sessions.Controls.Add(Theme.Label("Connected now", Theme.Title));
		if (_model.HostSessions.Count == 0) sessions.Controls.Add(Theme.Label("Nobody.", Theme.Body, Theme.Secondary));
		// One row per live host session. Disconnect ends that session with a fixed reason.
		foreach (var session in _model.HostSessions)
		{
			var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
			row.Controls.Add(Theme.Label($"{session.ClientName} · {session.PathDescription} · since {session.StartedAt:t}", Theme.Body));
			var end = Theme.SecondaryButton("Disconnect");
			end.Click += (_, _) => session.End("The remote computer ended the session.");
			row.Controls.Add(end);
			sessions.Controls.Add(row);
		}
		column.Controls.Add(NewCard(sessions));

		// Optional Private Connection

		var privateCard = Column();
		privateCard.Controls.Add(Theme.Label("Private Connection (connect over the internet)", Theme.Title));
		privateCard.Controls.Add(Theme.Label("Choose Tailscale or Skylight Beta for internet connections. Only Skylight uses this connection.", Theme.Small, Theme.Secondary));
		var pn = _model.PrivateNetwork;
		var provider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, AccessibleName = "Connection service" };
		provider.Items.AddRange(["Off", "Tailscale", "Skylight Beta"]);
		provider.SelectedIndex = !pn.Enabled ? 0 : pn.Provider == "beta" ? 2 : 1;
		var betaServer = new TextBox { Width = 320, Text = pn.BetaServer, PlaceholderText = "Beta server · https://…", Visible = pn.Enabled && pn.Provider == "beta" };
		var updateBeta = Theme.SecondaryButton("Update Beta Server");
		updateBeta.Visible = betaServer.Visible;
		// Maps the choice to "off", "beta" or "tailscale". When switching to beta from another
		// service, the box is refilled with the stored beta server before selecting. If
		// SelectService refuses, the combo box goes back to the network's current service and a
		// message is shown. On success the provider, server and enabled flag are copied into
		// settings and saved.
		void ApplyPrivateConnectionService()
		{
			var requested = provider.SelectedIndex switch { 0 => "off", 2 => "beta", _ => "tailscale" };
			if (requested == "beta" && pn.ConnectionService != "beta") betaServer.Text = pn.BetaServer;
			if (!pn.SelectService(requested, betaServer.Text))
			{
				provider.SelectedIndex = !pn.Enabled ? 0 : pn.Provider == "beta" ? 2 : 1;
				MessageBox.Show(this, "Enter the beta server’s HTTPS address without a path or credentials.", "Skylight Beta");
				return;
			}
			s.NetworkProvider = pn.Provider;
			s.BetaNetworkServer = pn.BetaServer;
			s.PrivateNetworkEnabled = pn.Enabled;
			Store.Save(s);
		}
		provider.SelectedIndexChanged += (_, _) => ApplyPrivateConnectionService();
		updateBeta.Click += (_, _) => ApplyPrivateConnectionService();
		privateCard.Controls.Add(provider);
		privateCard.Controls.Add(betaServer);
		privateCard.Controls.Add(updateBeta);
		privateCard.Controls.Add(Theme.Label("Only one service runs at a time. Off stops both; nearby connections still work. Use the same service on both devices. Switching preserves sign-in and enrollment.", Theme.Small, Theme.Secondary));
		privateCard.Controls.Add(Theme.Label(PrivateStatusText(), Theme.Small, pn.State == "Running" ? Theme.Good : Theme.Secondary));
		var actions = new FlowLayoutPanel { AutoSize = true };
		// With a pending sign-in URL, a button opens it in the browser. Otherwise an enabled
		// network that is not running gets Sign In, and a running one gets Sign Out.
		var authURL = pn.AuthURL;
		if (authURL is not null)
		{
			var open = Theme.PrimaryButton(pn.Provider == "beta" ? "Enroll in Skylight Beta" : "Sign In to Tailscale");
			open.Click += (_, _) => Process.Start(new ProcessStartInfo(authURL.ToString()) { UseShellExecute = true });
			actions.Controls.Add(open);
		}
		else if (pn.Enabled && pn.State != "Running")
		{
			var signIn = Theme.SecondaryButton("Sign In…"); signIn.Click += (_, _) => pn.Login(); actions.Controls.Add(signIn);
		}
		if (pn.State == "Running")
		{
			var signOut = Theme.SecondaryButton("Sign Out"); signOut.Click += (_, _) => pn.Logout(); actions.Controls.Add(signOut);
		}
		privateCard.Controls.Add(actions);
		column.Controls.Add(NewCard(privateCard));

		// MARK: What visitors may do

		var perms = Column();
		perms.Controls.Add(Theme.Label("What people who connect may do", Theme.Title));
		// Each permission box writes its setting through the given setter and then reapplies the
		// host, so a change takes effect without a separate save.
		void Permission(string text, bool value, Action<bool> set)
		{
			var cb = new CheckBox { Text = text, AutoSize = true, Checked = value };
			cb.CheckedChanged += (_, _) => { set(cb.Checked); _model.ApplyHost(); };
			perms.Controls.Add(cb);
		}
		Permission("Control the mouse and keyboard", s.AllowControl, v => s.AllowControl = v);
		Permission("Hear this PC's sound", s.AllowAudio, v => s.AllowAudio = v);
		Permission("Share the clipboard", s.AllowClipboard, v => s.AllowClipboard = v);
		Permission("Send and receive files", s.AllowFiles, v => s.AllowFiles = v);
		Permission("Ask me before anyone connects", s.RequireApproval, v => s.RequireApproval = v);
		perms.Controls.Add(Theme.Label("Windows doesn't let remote input reach apps running as administrator unless Skylight also runs as administrator.", Theme.Small, Theme.Secondary));
		column.Controls.Add(NewCard(perms));

		// The activity card appears only when there is activity, and lists at most the first 12
		// lines.
		if (_model.Activity.Count > 0)
		{
			var activity = Column();
			activity.Controls.Add(Theme.Label("Activity", Theme.Title));
			foreach (var line in _model.Activity.Take(12)) activity.Controls.Add(Theme.Label(line, Theme.Small, Theme.Secondary));
			column.Controls.Add(NewCard(activity));
		}
		column.Controls.Add(Theme.Label("This PC's identity: " + _model.Server.IdentityFingerprint, Theme.Small, Theme.Secondary));
		return column;
	}

	/// <summary>
	/// Creates a fresh secret and enables it only when the setup dialog returns OK. Cancelling
	/// leaves any existing code as it was. The owner parameter lets the first-run dialog own this
	/// one.
	/// </summary>
	bool SetUpVerificationCode(IWin32Window? owner = null)
	{
		var secret = Totp.NewSecret();
		using var dialog = new CodeSetupForm(_model.Settings.HostName, _model.Settings.HostID, secret);
		if (dialog.ShowDialog(owner ?? this) != DialogResult.OK) return false;
		_model.EnableVerificationCode(secret);
		return true;
	}

	/// <summary>
	/// Offers code setup once. It is skipped unless setup is done, hosting is on, no code is
	/// required, the offer has not been made and nobody is connected. The offered flag is saved
	/// before the dialog opens, so dismissing it still counts.
	/// </summary>
	void OfferCodeSetup()
	{
		var s = _model.Settings;
		if (!s.SetupDone || !s.HostEnabled || s.RequireVerificationCode || s.CodeSetupOffered || _model.HostSessions.Count > 0) return;
		s.CodeSetupOffered = true;
		Store.Save(s);
		using var ask = new Form
		{
			Text = "Skylight", StartPosition = FormStartPosition.CenterParent, Font = Theme.Body, BackColor = Theme.Background,
			FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
			AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
		};
		var panel = Column();
		panel.Padding = new Padding(24);
		panel.Controls.Add(Theme.Label("Add a verification code to this PC", Theme.Title));
		panel.Controls.Add(Theme.Label("A leaked password alone will no longer be enough to connect to this PC. You'll type the 6-digit code from your phone each time you connect.", Theme.Body, Theme.Secondary));
		var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
		var set = Theme.PrimaryButton("Set Up Code…");
		var later = Theme.SecondaryButton("Not Now");
		// The offer closes first, so the code dialog is owned by the main window. A successful
		// setup rebuilds the page to show the new state.
		set.Click += (_, _) => { ask.Close(); if (SetUpVerificationCode()) Rebuild(); };
		later.Click += (_, _) => ask.Close();
		buttons.Controls.AddRange([set, later]);
		panel.Controls.Add(buttons);
		Wrap(panel, 420);
		ask.Controls.Add(panel);
		// Escape acts as Not Now.
		ask.CancelButton = later;
		ask.ShowDialog(this);
	}

	// MARK: Settings

	Control SettingsPage()
	{
		// Builds the Settings cards: this PC's identity and startup options, viewing preferences,
		// and About.
		var s = _model.Settings;
		var column = Column();
		column.Controls.Add(Theme.Label("Settings", Theme.Heading));

		var view = Column();
		var viewEnabled = new CheckBox { Text = "Use this PC to view other computers", Checked = s.ViewerEnabled, AutoSize = true };
		// Viewer switching is saved through SaveComputers, not Store.Save.
		viewEnabled.CheckedChanged += (_, _) => { s.ViewerEnabled = viewEnabled.Checked; _model.SaveComputers(); };
		view.Controls.Add(viewEnabled);
		view.Controls.Add(Theme.Label("This PC", Theme.Title));
		var name = new TextBox { Text = s.HostName, Width = 240 };
		var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
		row.Controls.Add(Theme.Label("Name others see:"));
		row.Controls.Add(name);
		var saveName = Theme.SecondaryButton("Save");
		// An empty or blank name is ignored, and the saved name is trimmed.
		saveName.Click += (_, _) => { if (name.Text.Trim().Length > 0) { s.HostName = name.Text.Trim(); _model.ApplyHost(); } };
		row.Controls.Add(saveName);
		view.Controls.Add(row);
		var login = new CheckBox { Text = "Start Skylight when I sign in to Windows", AutoSize = true, Checked = s.StartAtLogin };
		login.CheckedChanged += (_, _) => { s.StartAtLogin = login.Checked; _model.ApplyHost(); };
		view.Controls.Add(login);
		var awake = new CheckBox { Text = "Keep this PC awake while remote access is on (the screen may still turn off)", AutoSize = true, Checked = s.KeepAwake };
		awake.CheckedChanged += (_, _) => { s.KeepAwake = awake.Checked; _model.ApplyHost(); };
		view.Controls.Add(awake);
		var codes = new CheckBox { Text = "Require a verification code", AutoSize = true, Checked = s.RequireVerificationCode };
		// Setting Checked back inside the handler raises CheckedChanged again. This flag makes
		// that second call return at once. For example, ticking the box and then cancelling setup
		// unticks it without disabling codes.
		var changing = false;
		codes.CheckedChanged += (_, _) =>
		{
			if (changing) return;
			if (codes.Checked && !SetUpVerificationCode()) { changing = true; codes.Checked = false; changing = false; return; }
			// Unticking turns the code off. Either outcome rebuilds so the reset button and
			// description appear or disappear.
			if (!codes.Checked) _model.DisableVerificationCode();
			Rebuild();
		};
		view.Controls.Add(codes);
		if (s.RequireVerificationCode)
		{
			view.Controls.Add(Theme.Label("Connecting also needs the current 6-digit code from an authenticator app, as well as the password.", Theme.Small, Theme.Secondary));
			var reset = Theme.SecondaryButton("Reset Code…");
			reset.Click += (_, _) => { if (SetUpVerificationCode()) Rebuild(); };
			view.Controls.Add(reset);
		}
		var newId = Theme.SecondaryButton("Get a New Skylight ID");
		// A new ID is created only after confirmation, since saved copies of the old ID stop
		// matching.
		newId.Click += (_, _) => { if (MessageBox.Show(this, "People who saved this PC's current ID will need the new one. Continue?", "New Skylight ID", MessageBoxButtons.OKCancel) == DialogResult.OK) _model.NewHostID(); };
		view.Controls.Add(newId);
		column.Controls.Add(NewCard(view));

		// Viewing options

		var viewing = Column();
		viewing.Controls.Add(Theme.Label("Viewing other computers", Theme.Title));
		var qualityRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
		qualityRow.Controls.Add(Theme.Label("Picture quality:"));
		var quality = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
		// One entry per StreamQuality value in enum order. The selected position is stored as
		// DefaultQuality.
		foreach (StreamQuality q in Enum.GetValues<StreamQuality>()) quality.Items.Add(StreamQualities.Title(q));
		// Clamping keeps a stored value outside 0–2 from setting an invalid selection.
		quality.SelectedIndex = Math.Clamp(s.DefaultQuality, 0, 2);
		quality.SelectedIndexChanged += (_, _) => { s.DefaultQuality = quality.SelectedIndex; Store.Save(s); };
		qualityRow.Controls.Add(quality);
		viewing.Controls.Add(qualityRow);
		void ViewerToggle(string text, bool value, Action<bool> set)
		{
			var cb = new CheckBox { Text = text, AutoSize = true, Checked = value };
			// Viewer options are saved straight to the store. Unlike host permissions, they do not
			// reapply the host.
			cb.CheckedChanged += (_, _) => { set(cb.Checked); Store.Save(s); };
			viewing.Controls.Add(cb);
		}
		ViewerToggle("Play the remote computer's sound", s.ViewerAudio, v => s.ViewerAudio = v);
		ViewerToggle("Share the clipboard with the remote computer", s.ViewerClipboard, v => s.ViewerClipboard = v);
		ViewerToggle("Send Windows shortcuts (Win key, Alt+Tab) to the remote computer", s.SendSystemShortcuts, v => s.SendSystemShortcuts = v);
		ViewerToggle("Use HEVC when available (less bandwidth; needs Windows' HEVC Video Extensions or a graphics decoder)", s.UseHevc, v => s.UseHevc = v);
		ViewerToggle("Sharper scrolling on Macs (Rolling Canvas)", s.UseRollingCanvas, v => s.UseRollingCanvas = v);
		ViewerToggle("Faster recovery after packet loss on Macs (experimental)", s.UseLtrRecovery, v => s.UseLtrRecovery = v);
		ViewerToggle("Show connection statistics", s.ShowStats, v => s.ShowStats = v);
		viewing.Controls.Add(Theme.Label("On a Mac, Ctrl acts as ⌘ Command and the Windows key as Control.", Theme.Small, Theme.Secondary));
		column.Controls.Add(NewCard(viewing));

		var about = Column();
		about.Controls.Add(Theme.Label("About", Theme.Title));
		about.Controls.Add(Theme.Label("Skylight " + Updater.CurrentVersion + " for Windows", Theme.Body));
		about.Controls.Add(Theme.Label("Updates install automatically when nobody is connected.", Theme.Small, Theme.Secondary));
		var checkUpdates = Theme.SecondaryButton("Check for Updates…");
		// Disabled while the update check runs. It is re-enabled afterwards only if a rebuild has
		// not already disposed it.
		checkUpdates.Click += async (_, _) =>
		{
			checkUpdates.Enabled = false;
			try { await TrayContext.Current.Updater.Check(true); }
			finally { if (!checkUpdates.IsDisposed) checkUpdates.Enabled = true; }
		};
		about.Controls.Add(checkUpdates);
		var link = new LinkLabel { Text = LicenseSite, AutoSize = true };
		link.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(LicenseSite) { UseShellExecute = true });
		about.Controls.Add(link);
		var logs = new LinkLabel { Text = "Open the log folder", AutoSize = true };
		// Opens the store folder in the shell.
		logs.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(Store.Folder) { UseShellExecute = true });
		about.Controls.Add(logs);
		column.Controls.Add(NewCard(about));
		return column;
	}

	/// <summary>
	/// Returns the box's text, untrimmed, when OK is pressed, and null when the dialog is closed
	/// any other way. Enter presses OK.
	/// </summary>
	string? Prompt(string title, string label, string value)
	{
		using var dialog = new Form
		{
			Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
			StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Font = Theme.Body
		};
		var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(16) };
		var box = new TextBox { Text = value, Width = 280 };
		var ok = Theme.PrimaryButton("OK");
		ok.Click += (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
		panel.Controls.AddRange([Theme.Label(label), box, ok]);
		dialog.Controls.Add(panel);
		dialog.AcceptButton = ok;
		return dialog.ShowDialog(this) == DialogResult.OK ? box.Text : null;
	}
}
