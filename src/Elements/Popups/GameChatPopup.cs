/*
 * Builds in code a scrollable popup that fetches one game's chat by session id, shows it as rows
 * and offers a button that copies the whole chat as text. The constructor lays out the title,
 * note, action buttons and scroll area, then waits for the first Loaded event to start the fetch.
 * LoadCore reports the outcome in the note, puts the line count in the title and stores the plain
 * text. Only after that does it reveal the copy button and fill the rows. Copy reads the _plain
 * and _count fields that LoadCore set.
 */
using System;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Chat;

using QuabeVio.MissionControl.Logic;
using QuabeVio.SharedUi.Elements;

namespace QuabeVio.MissionControl.Elements.Popups
{
	/// <summary>
	/// The whole of one game's chat, loaded for the game's session.
	///
	/// It is copyable and scrollable because a game's chat can run long.
	/// </summary>
	public class GameChatPopup : PopupBody
	{
		private readonly string _session;

		private readonly TextBlock _title;
		private readonly TextBlock _note;
		private readonly StackPanel _lines;
		private readonly Button _copy;

		/// The whole chat as one plain-text block, which is what the copy button puts on the
		/// clipboard.
		private string _plain = "";
		/// <summary>
		/// Line count from GameChatText.LineCount, shown in the title and in the copy toast.
		/// </summary>
		private int _count;

		public override bool DismissOnBackgroundClick
		{
			get { return true; }
		}

		public GameChatPopup(string sessionId)
		{
			// Null becomes empty, so the chat request always gets a string.
			this._session = sessionId ?? "";

			this._title = new TextBlock
			{
				FontSize = 16,
				FontWeight = FontWeights.Bold,
				TextWrapping = TextWrapping.Wrap,
				Text = "IN-GAME CHAT",
			};
			this._note = new TextBlock
			{
				FontSize = 12,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 6, 0, 0),
				Text = "Loading...",
			};
			this._lines = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

			// Hidden until the chat has loaded, so that copying before it arrives cannot put an
			// empty block on the clipboard.
			this._copy = MiniButton("COPY CHAT");
			this._copy.Visibility = Visibility.Collapsed;
			this._copy.Click += (a, b) => { Copy(); };

			Button close = MiniButton("CLOSE");
			close.Margin = new Thickness(10, 0, 0, 0);
			close.Click += (a, b) => { Dismiss(); };

			StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
			actions.Children.Add(_copy);
			actions.Children.Add(close);

			this.Width = 760;
			this.HorizontalAlignment = HorizontalAlignment.Center;
			this.VerticalAlignment = VerticalAlignment.Center;
			this._title.SetResourceReference(FrameworkElement.StyleProperty, "SectionHeading");

			StackPanel body = new StackPanel { Margin = new Thickness(20) };
			body.Children.Add(_title);
			body.Children.Add(_note);
			body.Children.Add(actions);
			// Only the rows scroll, up to 560 device-independent pixels tall; the title, note and
			// buttons stay fixed above them.
			body.Children.Add(new ScrollViewer { Content = _lines, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

			this.Content = body;

			// WPF can raise Loaded more than once, for example when the popup is re-added to the
			// tree, so this flag keeps the fetch to a single run.
			bool loaded = false;

			this.Loaded += (a, b) =>
			{
				if (loaded) { return; }

				loaded = true;
				this._note.Foreground = (Brush)this.FindResource("MutedTextBrush");
				Load();
			};
		}

		private Button MiniButton(string text)
		{
			Button button = new Button { Content = text, FontWeight = FontWeights.SemiBold, Padding = new Thickness(12, 6, 12, 6), FontSize = 12 };
			button.SetResourceReference(FrameworkElement.StyleProperty, "MiniButton");
			return button;
		}

		/// <summary>
		/// Runs as async void from the Loaded handler, so any exception from the fetch or from
		/// rendering ends up in the note rather than escaping to the dispatcher.
		/// </summary>
		private async void Load()
		{
			try { await LoadCore(); }
			catch (Exception ex) { _note.Text = "The game's chat could not be shown: " + ex.Message; }
		}

		private async Task LoadCore()
		{
			GameChatView? resolved = await ChatApi.GetGame(AuthManager.CurentUser.AuthInfo(), _session);

			// A missing result or a null log list counts as a failed load, which is different from
			// a successful load with zero lines below.
			if (!resolved.HasValue || resolved.Value.Logs == null)
			{
				this._note.Text = "The game's chat could not be loaded. Close this and try again.";
				return;
			}

			List<GameChatLog> stored = resolved.Value.Logs;
			this._count = GameChatText.LineCount(stored);

			// Returning here leaves the copy button hidden and _plain empty.
			if (this._count <= 0)
			{
				this._note.Text = "No in-game chat is stored for this game. It may be older than 180 days.";
				return;
			}

			// The header context comes from the last element of the list; an empty Mode falls back
			// to a generic "A game" label.
			GameChatLog first = stored[stored.Count - 1];
			this._title.Text = "IN-GAME CHAT (" + this._count + ")";
			this._note.Text = (string.IsNullOrEmpty(first.Context.Mode) ? "A game" : GameChatText.Title(first.Context, first.StartedAtMs)) + ". Times in UTC. Team chat shows as to allies.";
			this._plain = GameChatText.PlainText(stored);

			// The copy button appears only after _plain has been filled on the line above.
			this._copy.Visibility = Visibility.Visible;
			GameChatRows.Fill(this._lines, this, stored, null, null);
		}

		private void Copy()
		{
			// Up to four tries with 60 ms between them, so a busy clipboard blocks the UI thread
			// for about 240 ms before the error toast.
			for (int attempt = 0; attempt < 4; attempt++)
			{
				try
				{
					Clipboard.SetText(_plain);
					// A count of 1 gives "Chat copied, 1 message." and a count of 3 gives "Chat
					// copied, 3 messages."
					AdminUi.Toast("Chat copied, " + _count + (_count == 1 ? " message." : " messages."), AdminUi.ToastKind.Success);
					return;
				}
				catch (COMException)
				{
					// Another app may hold the clipboard for an instant, so wait and try again.
					Thread.Sleep(60);
				}
			}

			AdminUi.Toast("The clipboard is busy. Try again in a moment.", AdminUi.ToastKind.Error);
		}
	}
}
