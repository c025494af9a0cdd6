/*
 * Wraps a TokenizingTextBox from the control template with a suggestion popup, and mirrors the
 * token control's tokens and the bound ItemsSource list in both directions. Each key-up calls
 * TriggerDataRequest. It waits 500 ms, calls DataRequested with the trimmed text, and shows the
 * result through AutoCompleteSource and the popup. While the popup is open, Up and Down move the
 * list selection. Enter, Tab or comma commit either the selected suggestion or the typed text.
 * Each direction of the sync detaches the other direction's handler while it copies, so a change
 * is not echoed back.
 */
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Ui.Extensions;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class AutoCompleteTextBox : Control
    {
		public static readonly DependencyProperty ItemsSourceProperty =
			DependencyProperty.Register("ItemsSource", typeof(IList), typeof(AutoCompleteTextBox), new PropertyMetadata(null, ItemsSource_Changed));

		public static readonly DependencyProperty AutoCompleteSourceProperty =
			DependencyProperty.Register("AutoCompleteSource", typeof(object), typeof(AutoCompleteTextBox), new PropertyMetadata(null));

		public static readonly DependencyProperty IsBusyProperty =
			DependencyProperty.Register("IsBusy", typeof(bool), typeof(AutoCompleteTextBox), new PropertyMetadata(false));

		public static readonly DependencyProperty DisplayMemberPathProperty =
			DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(AutoCompleteTextBox), new PropertyMetadata(null));

		public static readonly DependencyProperty ValuePathProperty =
			DependencyProperty.Register("ValuePath", typeof(string), typeof(AutoCompleteTextBox), new PropertyMetadata(null));

		public static readonly DependencyProperty MinSearchTextLengthProperty =
			DependencyProperty.Register("MinSearchTextLength", typeof(int), typeof(AutoCompleteTextBox), new PropertyMetadata(3));

		public static readonly DependencyProperty DropdownItemTemplateProperty =
			DependencyProperty.Register("DropdownItemTemplate", typeof(DataTemplateSelector), typeof(AutoCompleteTextBox), new PropertyMetadata(null));

		protected BetterPopup ItemsPopup;

		protected ListBox ItemsControl;

		protected DependencyObject PopupRoot;

		protected ContentPresenter ErrorContent;

		/// <summary>
		/// Text of the latest search. A key-up with unchanged text is ignored, and the delayed
		/// request reads this field rather than the text at the time it was scheduled.
		/// </summary>
		private string lastSearchString;

		/// <summary>
		/// Receives the trimmed search text. A null result leaves the popup and AutoCompleteSource
		/// unchanged.
		/// </summary>
		public Func<string, Task<object>> DataRequested { get; set; }

		public Func<string, object> ValidateText { get; set; }
		
		public Func<object, bool> CanAddToken { get; set; }

		public event TextChangedEventHandler TextChanged;

		public TokenizingTextBox TokenControl { get; private set; }

		public AutoCompleteTextBox()
		{
			Loaded += AutoCompleteTextBox_Loaded;
			Unloaded += AutoCompleteTextBox_Unloaded;
			LostKeyboardFocus += AutoCompleteTextBox_LostFocus;
		}

		public void AutoCompleteTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (TokenControl != null)
			{
				// Copied again on Loaded so callbacks assigned after OnApplyTemplate still reach
				// the token control; CanAddToken is passed only here.
				TokenControl.ValidateText = ValidateText;
				TokenControl.CanAddToken = CanAddToken;
			}

			ListenToItemsSource();
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			ItemsPopup = GetTemplateChild("ItemsPopup") as BetterPopup;

			if (ItemsPopup != null)
			{
				ItemsPopup.Opened += ItemsPopup_IsOpenChanged;
				ItemsPopup.Closed += ItemsPopup_IsOpenChanged;
			}

			PopupRoot = GetTemplateChild("PopupRoot");

			ItemsControl = GetTemplateChild("ItemsControl") as ListBox;

			if (ItemsControl != null)
			{
				ItemsControl.DataContext = this;
				ItemsControl.MouseLeftButtonUp += ItemsControl_MouseLeftButtonUp;
			}

			ErrorContent = GetTemplateChild("ErrorContent") as ContentPresenter;

			TokenControl = GetTemplateChild("TokenControl") as TokenizingTextBox;

			if (TokenControl != null)
			{
				TokenControl.ValidateText = ValidateText;
				TokenControl.InvalidText += TokenControl_InvalidToken;
				TokenControl.PreviewKeyDown += TokenControl_PreviewKeyDown;
				TokenControl.KeyUp += TokenControl_KeyUp;
				TokenControl.TextChanged += TokenControl_TextChanged;
				TokenControl.TokensChanged += TokenControl_TokensChanged;

				// Pushes an observable source's existing items into the token control now, because
				// ItemsSourceChanged returns early when it runs before TokenControl exists.
				if (ItemsSource is INotifyCollectionChanged)
				{
					ItemsSourceChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, ItemsSource));
				}
			}
		}

		private void AutoCompleteTextBox_Unloaded(object sender, RoutedEventArgs e)
		{
			UnlistenToItemsSource();
		}

		private void UnlistenToItemsSource()
		{
			if (ItemsSource is INotifyCollectionChanged col)
			{
				col.CollectionChanged -= ItemsSourceChanged;
			}
		}
		private void ListenToItemsSource()
		{
			if (ItemsSource is INotifyCollectionChanged col)
			{
				// Removing before adding keeps a single subscription when Loaded fires more than
				// once.
				col.CollectionChanged -= ItemsSourceChanged;
				col.CollectionChanged += ItemsSourceChanged;
			}
		}

		private void ItemsControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (null == ItemsControl.SelectedItem)
			{
				return;
			}

			// Goes through ItemsSource rather than the token control; for an observable source,
			// ItemsSourceChanged then adds the matching token.
			ItemsSource.Add(ItemsControl.SelectedItem);
			TokenControl.Focus();
			ItemsPopup.IsOpen = false;
		}

		private void TokenControl_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (ErrorContent != null)
			{
				ErrorContent.Visibility = TokenControl.HasErrors ? Visibility.Visible : Visibility.Collapsed;
			}

			if (TextChanged != null)
			{
				TextChanged(this, e);
			}
		}

		private void ItemsPopup_IsOpenChanged(object sender, EventArgs e)
		{
			// Cleared on both open and close, so each opening starts at index -1, which the Up and
			// Down handling treats as no selection.
			ItemsControl.SelectedIndex = -1;
		}

		private void TokenControl_TokensChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Without detaching, adding the token's item to ItemsSource would fire
			// ItemsSourceChanged and add the same token again.
			UnlistenToItemsSource();

			// Only one list is applied per event: when NewItems is present, OldItems is not read.
			if (e.NewItems != null)
			{
				foreach (object o in e.NewItems)
				{
					ItemsSource.Add(o);
				}
			}
			else if (e.OldItems != null)
			{
				foreach (object o in e.OldItems)
				{
					ItemsSource.Remove(o);
				}
			}

			ListenToItemsSource();
		}

		private void ItemsSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (TokenControl == null)
			{
				return;
			}

			// Mirror of the detach in TokenControl_TokensChanged, so adding and removing tokens
			// here is not copied back into ItemsSource.
			TokenControl.TokensChanged -= TokenControl_TokensChanged;

			// A Reset clears every token, then reattaches the handler before returning early.
			if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				TokenControl.Clear();
				TokenControl.TokensChanged += TokenControl_TokensChanged;
				return;
			}

			if (e.NewItems != null)
			{
				foreach (object o in e.NewItems)
				{
					TokenControl.Add(o);
				}
			}

			if (e.OldItems != null)
			{
				foreach (var o in e.OldItems)
				{
					TokenControl.Remove(o);
				}
			}

			if (TokenControl != null)
			{
				TokenControl.TokensChanged += TokenControl_TokensChanged;
			}
		}

		private void TokenControl_InvalidToken(object sender, object e)
		{
			ErrorContent.Visibility = Visibility.Visible;
			ItemsPopup.IsOpen = false;
		}

		private void AutoCompleteTextBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Focus moving to the token control or to a visual under the popup root stays inside
			// this control. Any other target commits the typed text as a token.
			if (e.NewFocus is DependencyObject dp && (dp is System.Windows.Media.Visual || dp is System.Windows.Media.Media3D.Visual3D) && (dp == TokenControl || dp.HasVisualParent(PopupRoot)))
			{
				return;
			}

			TokenControl?.TryAddCurrentText();
		}

		private void TokenControl_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// A true result marks the key handled, so the token control does not also process the
			// arrow, Enter, Tab or comma keys consumed here.
			e.Handled = ProcessKey(e);
		}

		private void TokenControl_KeyUp(object sender, KeyEventArgs e)
		{
			TriggerDataRequest();
		}

		private bool ProcessKey(KeyEventArgs e)
		{
			// Key combinations with Ctrl are passed through untouched.
			if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return false;

			if (e.Key == Key.Down && ItemsPopup.IsOpen)
			{
				// Down wraps through no selection. With 3 items, index 2 goes to -1 and -1 goes to
				// 0.
				ItemsControl.SelectedIndex = ItemsControl.SelectedIndex >= ItemsControl.Items.Count - 1 ? -1 : ItemsControl.SelectedIndex + 1;
				ItemsControl.ScrollIntoView(ItemsControl.SelectedItem);
				return true;
			}

			if (e.Key == Key.Up && ItemsPopup.IsOpen)
			{
				// Up wraps the other way. With 3 items, -1 goes to 2 and 0 goes to -1.
				ItemsControl.SelectedIndex = ItemsControl.SelectedIndex < 0 ? ItemsControl.Items.Count - 1 : ItemsControl.SelectedIndex - 1;
				ItemsControl.ScrollIntoView(ItemsControl.SelectedItem);
				return true;
			}

			if (e.Key == Key.Enter || e.Key == Key.Tab || e.Key == Key.OemComma)
			{
				if (ItemsControl.SelectedItem != null && ItemsPopup.IsOpen)
				{
					ItemsSource.Add(ItemsControl.SelectedItem);
				}
				else
				{
					// With no selection and blank text the key stays unhandled, so Tab still moves
					// focus and Enter keeps its default behavior.
					if (string.IsNullOrWhiteSpace(TokenControl.Text))
					{
						return false;
					}

					TokenControl.TryAddCurrentText();
				}

				return true;
			}

			return false;
		}

		public void TriggerDataRequest()
		{
			if (DataRequested == null)
			{
				return;
			}

			// The lock makes the compare and update of lastSearchString and the swap of
			// tokenSource one step.
			lock (searchLockObject)
			{
				if (lastSearchString == TokenControl.Text)
				{
					return;
				}

				lastSearchString = TokenControl.Text;

				// Below MinSearchTextLength (3 by default), the pending request is cancelled, the
				// popup closes and the suggestions are cleared. For example, "ab" hides results
				// and "abc" starts a search.
				if (lastSearchString.Length < MinSearchTextLength)
				{
					tokenSource.Cancel();
					ItemsPopup.IsOpen = false;
					IsBusy = false;
					AutoCompleteSource = null;
					return;
				}

				// A new token source per search cancels the previous wait, so only the newest
				// search can publish results.
				tokenSource.Cancel();
				tokenSource = new CancellationTokenSource();

				DelayRequestData(tokenSource.Token);
			}
		}

		private readonly object searchLockObject = new object();

		private CancellationTokenSource tokenSource = new CancellationTokenSource();


		private void DelayRequestData(CancellationToken token)
		{
			// Runs on the UI dispatcher. Each keystroke restarts the 500 ms delay, so only a pause
			// in typing reaches DataRequested.
			ServiceLocator.Current.GetInstance<Client.Core.Services.IUIDispatcherService>().CheckBeginInvokeOnUI(async () =>
			{
				try
				{
					IsBusy = true;
					await Task.Delay(500, token);

					// This check, and the one after the callback, drop results from a search that
					// a newer search has replaced.
					if (token.IsCancellationRequested) return;

					var t = await DataRequested(lastSearchString.Trim());

					if (token.IsCancellationRequested) return;

					if (t != null)
					{
						ItemsPopup.IsOpen = !(t as IEnumerable).IsNullOrEmpty();
						AutoCompleteSource = t;
					}

					// Reached only by a search that was not cancelled. A cancelled run leaves
					// IsBusy to the newer search or to the short-text branch.
					IsBusy = false;
				}
				catch (TaskCanceledException)
				{
					//ignore thrown exception
				}
			});
		}

		/// <summary>
		/// Both properties read false until the template supplies a TokenControl.
		/// </summary>
		public bool HasContent => TokenControl != null && TokenControl.HasContent;

		public bool HasErrors => TokenControl != null && TokenControl.HasErrors;

		public IList ItemsSource
		{
			get => (IList)GetValue(ItemsSourceProperty);
			set => SetValue(ItemsSourceProperty, value);
		}

		/// <summary>
		/// Moves the collection subscription from the old list to the new one. It then replays the
		/// new list's items as an Add, so tokens appear for items it already holds.
		/// </summary>
		private static void ItemsSource_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var ctl = (AutoCompleteTextBox)d;

			if (e.OldValue is INotifyCollectionChanged oldColl)
			{
				oldColl.CollectionChanged -= ctl.ItemsSourceChanged;
			}

			if (e.NewValue is INotifyCollectionChanged conColl)
			{
				conColl.CollectionChanged -= ctl.ItemsSourceChanged;
				conColl.CollectionChanged += ctl.ItemsSourceChanged;
				ctl.ItemsSourceChanged(ctl, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, (IList)e.NewValue));
			}
		}


		public object AutoCompleteSource
		{
			get => GetValue(AutoCompleteSourceProperty);
			set => SetValue(AutoCompleteSourceProperty, value);
		}

		public bool IsBusy
		{
			get => (bool)GetValue(IsBusyProperty);
			set => SetValue(IsBusyProperty, value);
		}

		public string DisplayMemberPath
		{
			get => (string)GetValue(DisplayMemberPathProperty);
			set => SetValue(DisplayMemberPathProperty, value);
		}

		public string ValuePath
		{
			get => (string)GetValue(ValuePathProperty);
			set => SetValue(ValuePathProperty, value);
		}

		/// <summary>
		/// Defaults to 3 characters.
		/// </summary>
		public int MinSearchTextLength
		{
			get => (int)GetValue(MinSearchTextLengthProperty);
			set => SetValue(MinSearchTextLengthProperty, value);
		}

		public DataTemplateSelector DropDownItemTemplateSelector
		{
			get => (DataTemplateSelector)GetValue(DropdownItemTemplateProperty);
			set => SetValue(DropdownItemTemplateProperty, value);
		}
	}
}
