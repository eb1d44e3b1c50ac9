/*
 * Builds the licence window from a XAML string parsed at construction, finds its named controls
 * and wires their handlers. The key box is rechecked with LicenceKey.Check on every change, and
 * that check turns Activate on or off. Activate opens the activation URL with the cleaned key and
 * the Machine ID. Install and Open licence file both pass their input to Entitlement and show the
 * result through Show. The result line starts from Entitlement.Current.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using NinjaTrader.Gui.Tools;
using NinjaTrader.TradeJournal;

// The licence window. It puts three things on one page: the Machine ID to give
// talnozo.com, the key, and the place to put the licence block.
namespace NinjaTrader.NinjaScript.AddOns
{
	public class TradeJournalLicenceWindow : NTWindow
	{
		/// <summary>
		/// These fields are set from FindName in the constructor, and CheckKey, Show and the
		/// handlers read them afterwards.
		/// </summary>
		private readonly TextBox  keyBox;
		private readonly Button   activateButton;
		private readonly TextBlock keyMessage;
		private readonly TextBox  licenceBox;
		private readonly TextBlock resultText;

		// Opens the window over `owner` and returns at once. A failure is logged.
		public static void ShowFor(Window owner)
		{
			try
			{
				var window = new TradeJournalLicenceWindow();
				// WPF throws when Owner is set to a window that has never been shown, so a hidden
				// owner is skipped and the window simply opens unowned.
				if (owner != null && owner.IsVisible)
					window.Owner = owner;
				// Show is modeless, which is why ShowFor returns straight away.
				window.Show();
			}
			catch (System.Exception exc)
			{
				JournalStore.Log("Could not open the licence window: " + exc.Message);
			}
		}

		// The activation page, with the key and the Machine ID filled in.
		public static string ActivationUrl(string key, string machineId)
		{
			// EscapeDataString keeps an '&' or '=' inside a value from splitting the query, and
			// null becomes empty. For example, key K and ID M give the prefix followed by "K&m=M".
			return TalnozoLinks.ActivatePrefix + System.Uri.EscapeDataString(key ?? string.Empty) +
				"&m=" + System.Uri.EscapeDataString(machineId ?? string.Empty);
		}

		public TradeJournalLicenceWindow()
		{
			Caption = "Trade Journal - Licence";
			Width = 620; Height = 560;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
		
			// Every FindName string below must match an x:Name in Xaml. If one is missing, the
			// cast yields null and the event subscription throws, which ShowFor catches and logs.
			var root = (FrameworkElement)System.Windows.Markup.XamlReader.Parse(Xaml);
			Content = root;
		
			var machineIdText = (TextBox)root.FindName("MachineIdText");
			keyBox = (TextBox)root.FindName("KeyBox");
			activateButton = (Button)root.FindName("ActivateButton");
			keyMessage = (TextBlock)root.FindName("KeyMessage");
			licenceBox = (TextBox)root.FindName("LicenceBox");
			resultText = (TextBlock)root.FindName("ResultText");

			// The ID can be missing, so the window explains instead of printing a blank.
			var machineId = Entitlement.MachineId;
			// The handlers below capture this value. When it is null, Copy does nothing and
			// Activate opens nothing.
			machineIdText.Text = machineId ?? Entitlement.NoMachineId;

			((Button)root.FindName("CopyButton")).Click += delegate
			{
				try { if (machineId != null) Clipboard.SetText(machineId); }
				catch (System.Exception exc)
				{
					// Clipboard writes can fail while another app holds it. The ID stays
					// selectable in the box next to the button.
					JournalStore.Log("Copy failed: " + exc.Message);
					machineIdText.SelectAll();
					machineIdText.Focus();
				}
			};

			keyBox.TextChanged += delegate { CheckKey(); };
			activateButton.Click += delegate
			{
				// The key is checked again here rather than relying on the button being enabled.
				// The URL gets check.Key, which has its whitespace and trailing full stop removed.
				var check = LicenceKey.Check(keyBox.Text);
				if (check.Ok && machineId != null) TalnozoLinks.Open(ActivationUrl(check.Key, machineId));
			};

			((Button)root.FindName("InstallButton")).Click += delegate
				{ Show(Entitlement.Install(licenceBox.Text)); };

			((Button)root.FindName("OpenFileButton")).Click += delegate { OpenFile(); };
			((Button)root.FindName("CloseButton")).Click += delegate { Close(); };

			((Hyperlink)root.FindName("LostKeyLink")).Click += delegate { TalnozoLinks.Open(TalnozoLinks.LostKey); };
			((Hyperlink)root.FindName("BuyLink")).Click += delegate { TalnozoLinks.Open(TalnozoLinks.Buy); };

			// Run once so the button and the message match the box's starting text. With an empty
			// box, Activate stays disabled and no message is shown.
			CheckKey();
			var now = Entitlement.Current;
			// A licensed state shows the licensee and the ID. Otherwise any problem is shown, and
			// if there is none the line stays blank.
			if (now.State == AccessState.Licensed) resultText.Text = "Licensed to " + now.Licensee + " · " + now.LicenceId;
			else if (!string.IsNullOrEmpty(now.Problem)) resultText.Text = now.Problem;
		}

		// The key's shape is checked as it is typed, before anyone clicks.
		private void CheckKey()
		{
			var text = keyBox.Text ?? string.Empty;
			var check = LicenceKey.Check(text);
			activateButton.IsEnabled = check.Ok;
			// Blank or whitespace-only input shows no warning. A typed "abc" shows the BadShape
			// message.
			keyMessage.Text = check.Ok || text.Trim().Length == 0 ? string.Empty : check.Message;
		}

		private void Show(LicenceResult r)
		{
			// Licensee A, Id L1 and message "note" give "Licensed to A · L1 (note)". A failure
			// shows only its message.
			if (r.Ok) resultText.Text = "Licensed to " + r.Licensee + " · " + r.Id +
				(string.IsNullOrEmpty(r.Message) ? string.Empty : " (" + r.Message + ")");
			else resultText.Text = r.Message;
		}

		private void OpenFile()
		{
			var dialog = new Microsoft.Win32.OpenFileDialog
			{
				Title = "Open licence file",
				Filter = "Licence files (*.txt;*.lic)|*.txt;*.lic|All files (*.*)|*.*"
			};
			// ShowDialog returns a nullable bool, so a cancel (false) and null both skip the
			// install.
			if (dialog.ShowDialog(this) == true) Show(Entitlement.InstallFile(dialog.FileName));
		}

		private static string Xaml
		{
			get
			{
				// Closes the Text attribute and ends the TextBlock. Each hint string before it is
				// left open mid-attribute, either after the text or after "TextWrapping='Wrap".
				const string stepHint = "' Foreground='#FF9AA3AD' Margin='0,0,0,4'/>";
				// Row 0 takes all the remaining height and row 1 holds the close bar. IsCancel on
				// Close lets Escape press it.
				return "<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
					"xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
					"xmlns:prim='clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework' " +
					"Background='#FF1B1E23' TextElement.Foreground='#FFE8EAED' Margin='14'>" +
					TradeJournalTheme.Resources("Grid") +
					"<Grid.RowDefinitions><RowDefinition Height='*'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>" +
					"<StackPanel Grid.Row='0'>" +
					"<TextBlock Text='1. Your NinjaTrader Machine ID' FontWeight='Bold' Margin='0,0,0,4'/>" +
					"<TextBlock Text='The same ID as Control Center → help → About… → Machine ID." + stepHint +
					"<DockPanel Margin='0,0,0,14'><Button x:Name='CopyButton' DockPanel.Dock='Right' Content='Copy' Padding='12,2' Margin='8,0,0,0'/><TextBox x:Name='MachineIdText' IsReadOnly='True' FontFamily='Consolas' FontSize='14'/></DockPanel>" +
					"<TextBlock Text='2. Your licence key' FontWeight='Bold' Margin='0,0,0,4'/>" +
					"<TextBlock Text='From your purchase email. Activate opens talnozo.com with the key and Machine ID filled in.' TextWrapping='Wrap" + stepHint +
					"<DockPanel Margin='0,0,0,2'><Button x:Name='ActivateButton' DockPanel.Dock='Right' Content='Activate' Padding='12,2' Margin='8,0,0,0' IsEnabled='False'/><TextBox x:Name='KeyBox' FontFamily='Consolas'/></DockPanel>" +
					"<TextBlock x:Name='KeyMessage' Foreground='#FFFFC94D' Margin='0,0,0,12'/>" +
					"<TextBlock Text='3. Your licence' FontWeight='Bold' Margin='0,0,0,4'/>" +
					"<TextBlock Text='Paste the whole block talnozo.com shows, from BEGIN to END, or open the file it saved.' TextWrapping='Wrap" + stepHint +
					// AcceptsReturn keeps Enter working inside the box, which is what a paste ends with.
					"<TextBox x:Name='LicenceBox' Height='120' AcceptsReturn='True' TextWrapping='Wrap' VerticalScrollBarVisibility='Auto' FontFamily='Consolas' FontSize='11'/>" +
					"<StackPanel Orientation='Horizontal' Margin='0,6,0,6'><Button x:Name='InstallButton' Content='Install' FontWeight='Bold' Padding='14,2' Margin='0,0,8,0'/><Button x:Name='OpenFileButton' Content='Open licence file…' Padding='12,2'/></StackPanel>" +
					"<TextBlock x:Name='ResultText' TextWrapping='Wrap' FontWeight='Bold' Margin='0,4,0,0'/>" +
					"</StackPanel>" +
					"<DockPanel Grid.Row='1' Margin='0,10,0,0'><Button x:Name='CloseButton' DockPanel.Dock='Right' Content='Close' Padding='14,2' IsCancel='True'/>" +
					"<TextBlock VerticalAlignment='Center'><Hyperlink x:Name='LostKeyLink' Foreground='#FF6CB4E4'>Lost your key?</Hyperlink><Run Text='   '/><Hyperlink x:Name='BuyLink' Foreground='#FF6CB4E4'>Buy Trade Journal</Hyperlink></TextBlock></DockPanel>" +
					"</Grid>";
			}
		}
	}
}
