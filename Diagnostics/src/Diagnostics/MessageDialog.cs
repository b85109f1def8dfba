/*
 * Shows a modal-style message window built entirely in code: an icon on the left, a scrollable
 * wrapped message, and a strip of two buttons at the bottom. The three static entry points share
 * one pattern. They size the dialog from the owner's client width, show it modally when an owner
 * exists, and otherwise await its Closed event. The private `_co` flag, read after closing,
 * carries the user's choice back to the caller. `ShowAsync` cuts the layout down to a single
 * acknowledging button. `ShowReportAsync` uses the choice to decide whether to open a
 * `FeedbackWindow`.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Diagnostics
{
	sealed class MessageDialog : Window
	{
		/// <summary>
		/// Upper bound for the content width, and the width used whenever no owner window is given.
		/// </summary>
		public const double RONG = 640;

		/// <summary>
		/// Set to true only by `OkButton`. `NutKhong` and Escape set it to false, and any other way
		/// of closing leaves its default false.
		/// </summary>
		bool _co;
		internal Button OkButton { get; }
		internal Button NutKhong { get; }
		internal TextBlock MessageText { get; }

		private MessageDialog(string tieuDe, string noiDung, double rong)
		{
			Title = tieuDe;
			CanResize = false;
			ShowInTaskbar = false;
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			// Bound to a resource observable rather than set once, so a change to the resource
			// later restyles the open window.
			Bind(BackgroundProperty, ResourceNodeExtensions.GetResourceObservable(this, global::Resources.UiText.Bcx()));

			MessageText = new TextBlock
			{
				Text = noiDung,
				TextWrapping = TextWrapping.Wrap,
				FontSize = 14,
				LineHeight = 20
			};
			MessageText.Bind(TextBlock.ForegroundProperty, ResourceNodeExtensions.GetResourceObservable(MessageText, global::Resources.UiText.BDA()));

			var iconGrid = new Grid
			{
				Width = 34,
				Height = 34,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(0, 2, 14, 0)
			};

			var circle = new Ellipse
			{
				Width = 34,
				Height = 34
			};
			circle.Bind(Shape.FillProperty, ResourceNodeExtensions.GetResourceObservable(circle, global::Resources.UiText.BDC()));

			var iconText = new TextBlock
			{
				Text = global::Resources.UiText.V(),
				FontSize = 22,
				FontWeight = FontWeight.Bold,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			iconText.Bind(TextBlock.ForegroundProperty, ResourceNodeExtensions.GetResourceObservable(iconText, global::Resources.UiText.Bcx()));

			iconGrid.Children.Add(circle);
			iconGrid.Children.Add(iconText);

			var body = new DockPanel();
			DockPanel.SetDock(iconGrid, Dock.Left);
			body.Children.Add(iconGrid);
			// The 420 cap plus disabled horizontal scrolling makes long text wrap and scroll
			// vertically instead of growing the window.
			body.Children.Add(new ScrollViewer
			{
				Content = MessageText,
				MaxHeight = 420,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
			});

			OkButton = new Button { Content = global::Resources.UiText.He(), MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center };
			// Being both default and cancel, this button is what Enter and Escape trigger, so
			// either key resolves a confirmation to false.
			NutKhong = new Button { Content = global::Resources.UiText.HE(), MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true, IsCancel = true };

			OkButton.Classes.Add(global::Resources.UiText.BDz());
			NutKhong.Classes.Add(global::Resources.UiText.BDz());

			OkButton.Click += OkButton_Click;
			NutKhong.Click += NutKhong_Click;

			var buttons = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8,
				HorizontalAlignment = HorizontalAlignment.Right
			};
			buttons.Children.Add(OkButton);
			buttons.Children.Add(NutKhong);

			var cang = new Border
			{
				Child = buttons,
				Padding = new Thickness(16, 10),
				BorderThickness = new Thickness(0, 1, 0, 0)
			};
			cang.Bind(Border.BackgroundProperty, ResourceNodeExtensions.GetResourceObservable(cang, global::Resources.UiText.BcY()));
			cang.Bind(Border.BorderBrushProperty, ResourceNodeExtensions.GetResourceObservable(cang, global::Resources.UiText.Bcz()));

			// Clamps to the range 360–640. An owner 500 wide gives 452, which is kept; an owner
			// 300 wide gives 252, which becomes 360; with no owner the width is 640.
			var panel = new DockPanel { Width = Math.Min(RONG, Math.Max(360, rong)) };
			DockPanel.SetDock(cang, Dock.Bottom);
			panel.Children.Add(cang);
			panel.Children.Add(new Border
			{
				Child = body,
				Padding = new Thickness(18, 16, 18, 16)
			});

			Content = panel;

			// Escape is also handled directly, so it records false even when focus is not on a
			// cancel button.
			KeyDown += Window_KeyDown;
			Opened += Window_Opened;
		}

		private void OkButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			_co = true;
			Close();
		}

		private void NutKhong_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			_co = false;
			Close();
		}

		private void Window_KeyDown(object s, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				_co = false;
				Close();
			}
		}

		private void Window_Opened(object sender, EventArgs e)
		{
			// Puts initial keyboard focus on the non-confirming button.
			NutKhong.Focus();
		}

		internal static async Task<bool> ConfirmAsync(Window chu, string tieuDe, string noiDung, Action<MessageDialog> moRoi = null)
		{
			double u;
			if (chu == null)
			{
				u = RONG;
			}
			else
			{
				Size size = chu.ClientSize;
				// Leaves 48 units of the owner's width for margins; the constructor then clamps
				// the result.
				u = size.Width - 48;
			}
			MessageDialog dialog = new MessageDialog(tieuDe, noiDung, u);
			if (moRoi != null)
			{
				// The callback is added after the constructor's own Opened handler, so it runs
				// once `NutKhong` has taken focus.
				dialog.Opened += (s, args) => moRoi(dialog);
			}

			if (chu != null)
			{
				await dialog.ShowDialog(chu);
			}
			else
			{
				// Without an owner the window is shown non-modally. The task completes on Closed,
				// and TrySetResult tolerates a repeated Closed event.
				var completion = new TaskCompletionSource<bool>();
				dialog.Closed += (s, args) => completion.TrySetResult(true);
				dialog.Show();
				await completion.Task;
			}

			// Valid only after the window has closed; both branches above wait for that.
			return dialog._co;
		}

		internal static async Task ShowAsync(Window chu, string tieuDe, string noiDung)
		{
			double m;
			if (chu == null)
			{
				m = RONG;
			}
			else
			{
				Size size = chu.ClientSize;
				m = size.Width - 48;
			}
			var dialog = new MessageDialog(tieuDe, noiDung, m);
			((Avalonia.Visual)dialog.NutKhong).IsVisible = false;
			dialog.OkButton.Content = global::Resources.UiText.aAk();
			dialog.OkButton.IsDefault = true;
			dialog.OkButton.IsCancel = true;
			dialog.Opened += (s, args) => dialog.OkButton.Focus();

			if (chu != null)
			{
				await dialog.ShowDialog(chu);
			}
			else
			{
				var completion = new TaskCompletionSource<bool>();
				dialog.Closed += (s, args) => completion.TrySetResult(true);
				dialog.Show();
				await completion.Task;
			}
		}

		internal static async Task ShowReportAsync(Window chu, string tieuDe, string noiDung, string reportId = "")
		{
			// A null `reportId` is replaced before matching. The text built from it is appended
			// only when the id matches the pattern, otherwise nothing is added.
			string reportLine = System.Text.RegularExpressions.Regex.IsMatch(reportId ?? global::Resources.UiText.Empty2(), global::Resources.UiText.BOV())
				? global::Resources.UiText.BOv() + reportId
				: global::Resources.UiText.Empty2();
			double rong;
			if (chu == null)
			{
				rong = RONG;
			}
			else
			{
				Size size = chu.ClientSize;
				rong = size.Width - 48;
			}
			// The message shown is `noiDung` passed through `RedactSensitiveText`, followed by the
			// optional report line and a fixed trailing text.
			var dialog = new MessageDialog(tieuDe, FlashTool.CrashReporter.RedactSensitiveText(noiDung) + reportLine + global::Resources.UiText.BOW(), rong);
			dialog.OkButton.Content = global::Resources.UiText.BGD();
			dialog.NutKhong.Content = global::Resources.UiText.BGd();
			if (chu != null)
			{
				await dialog.ShowDialog(chu);
			}
			else
			{
				var completion = new TaskCompletionSource<bool>();
				dialog.Closed += (s, args) => completion.TrySetResult(true);
				dialog.Show();
				await completion.Task;
			}

			// `OkButton` was clicked. Without an owner the feedback window is shown but not
			// awaited, so this method returns while it is still open.
			if (dialog._co)
			{
				var feedback = new FeedbackWindow(FlashTool.CrashReporter.RedactSensitiveText(noiDung));
				if (chu != null)
					await feedback.ShowDialog(chu);
				else
					feedback.Show();
			}
		}
	}
}
