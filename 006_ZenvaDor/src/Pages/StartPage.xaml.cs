/*
 * Landing page of the configuration wizard. On load it removes a leftover updater scheduled task,
 * checks for a newer configurator, shows both version labels, reads proxy settings and sets the
 * release-channel toggle from the stored channel. Its buttons navigate to the service page, run
 * connector diagnostics or start an update, with slow work run through Task.Run behind a loading
 * overlay. Update results share one convention: empty means failure, "up to date" means nothing to
 * do, and anything else is handed to ElsaRix.StartConfigUpdater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ADBusinessLogic.Configurations;
using ZenvaDor.Library;
using Microsoft.Win32.TaskScheduler;
using Task = System.Threading.Tasks.Task;

namespace ZenvaDor.Pages;

/// <summary>
/// Interaction logic for StartPage.xaml
/// </summary>
public partial class StartPage : CustomPage
{
	/// <summary>
	/// Parsed once by BrushConverter and shared; marks the installer version as out of date.
	/// </summary>
	public static SolidColorBrush RedBrush = (SolidColorBrush)(new BrushConverter().ConvertFrom("#E11B1B"))!;
	/// <summary>
	/// One shared instance, so repeated calls keep advancing the same sequence instead of
	/// reseeding.
	/// </summary>
	private static readonly Random rnd = new Random();
	/// <summary>
	/// True only while InitializeChannelSelector sets the toggle in code, so ChannelToggle_Changed
	/// does not write back the value it just read.
	/// </summary>
	private bool _initializingChannel;
	
	public StartPage()
	{
		try
		{
			FocusVisualStyle = null;
			InitializeComponent();
			
			LoadingText.Text = GeneratePatienceMessage();
			startButton.Focus();
		}
		catch (Exception ex)
		{
			Log.Write("StartPage Constructor() : " + ex.ToString());
		}
	}

	private string GeneratePatienceMessage()
	{
		var patienceMessages = new List<string>(20)
		{
			"This report is slow-cooked for maximum flavor. Thanks for your patience!",
			"Heads up: generating the report takes a minute or two. Great time to practice patience… or sip coffee!",
			"Taking a deep dive into your data. Not a quick splash — bring snacks.",
			"We're going full Sherlock. Give us a minute to solve the mystery.",
			"This ain't our fastest party trick — report generation takes a bit. But it is our most thorough one.",
			"The report takes a few minutes, but hey, so does brewing a good cup of tea.",
			"Patience is a virtue. Especially when generating reports. Consider this your zen moment.",
			"Initiating diagnostics isn’t instant, we promise it's not because we’re using dial-up.",
			"We're hard at work behind the scenes. You? Just chill for a bit.",
			"Taking a short journey. We’ll bring the maps — you bring the patience.",
			"This takes a few minutes — we recommend not holding your breath.",
			"That button started something beautiful… and mildly time-consuming.",
			"This isn’t an instant result kinda thing, but trust us, it’s worth the wait.",
			"We believe in quality over speed. Mostly because speed said no.",
			"The report has embarked on its noble quest. It may take a moment to return with the truth.",
			"Summoning the ancient diagnostic spirits. They're powerful… but not particularly fast.",
			"Beginning a magical ritual of data and destiny. Please allow a few moments for enchantments.",
			"Doing cool stuff… just not instantly cool. More like ‘hang-on-a-sec’ cool.",
			"Take a deep breath, and maybe do a quick stretch. This’ll take a few.",
			"We’ll be doing some heavy lifting behind the scenes. You get to wait like royalty."
		};

		// Next(Count) yields 0 to Count - 1, so with 20 messages the index ranges 0 to 19 and
		// never runs past the list.
		var index = rnd.Next(patienceMessages.Count);

		return patienceMessages[index];
	}

	private void StartButton_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			startButton.IsEnabled = false;
			startButton.Opacity = 0.5;
			// The first open MainWindow does the navigation; if none is open, window is null, the
			// call throws, and the catch logs it.
			var window = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow;
			window.GoToServicePage();
			startButton.IsEnabled = true;
			startButton.Opacity = 1;
		}
		catch (Exception ex)
		{
			Log.Write("StartPage.StartButton_Click() : " + ex.ToString());
		}
	}
	
	private async void DiagnosticButton_Click(object sender, RoutedEventArgs e)
	{
		diagnosticButton.IsEnabled = false;
		diagnosticButton.Opacity = 0.5;
		LoadingText.Text = GeneratePatienceMessage();
		LoadingBorder.Visibility = Visibility.Visible;
		try
		{
			// Diagnostics run on a pool thread so the overlay can render; after the await the code
			// is back on the UI thread, where the modal dialogs open.
			await Task.Run(() =>
			{
				ConnectorDiagnostics.RunDiagnostics();
			});
			
			new DiagnosticModalWindow("").ShowDialog();
		}
		catch (Exception ex)
		{
			Log.Write("StartPage.StartButton_Click() : " + ex.ToString());
			new DiagnosticModalWindow(ex.Message).ShowDialog();
		}
		finally
		{
			// Runs on success and failure alike, so the overlay is hidden and the button
			// re-enabled once the dialog closes.
			LoadingBorder.Visibility = Visibility.Hidden;
			diagnosticButton.IsEnabled = true;
			diagnosticButton.Opacity = 1;
		}
	}

	private void StartPage_Loaded(object sender, RoutedEventArgs e)
	{
		CheckForUpdates();
		ConfigWriter.ReadProxyConfigs();
		InitializeChannelSelector();
	}

	private void CheckForUpdates()
	{
		try
		{
			// Removal runs before the version check and logs its own errors, so a task-scheduler
			// failure does not stop the labels from updating.
			DeleteScheduledTasks();
			bool updateAvailable = ElsaRix.CheckForConfigUpdate();
			serviceVersion.Text = ElsaRix.version.dorrivio;
			serviceVersion.Foreground = Brushes.Black;

			// The return skips the reset below, leaving the red label and the wider button that
			// fits the longer caption.
			if (updateAvailable)
			{
				installerVersion.Text = ElsaRix.version.config + " (Out of date)";
				installerVersion.Foreground = RedBrush;
				startButton.Content = "Start without updating";
				startButton.Width = 150;
				return;
			}

			installerVersion.Text = ElsaRix.version.config;
			installerVersion.Foreground = Brushes.Black;
			startButton.Content = "Start";
			startButton.Width = 70;
		}
		catch (Exception ex)
		{
			Log.Write("StartPage.CheckForUpdates() : " + ex.ToString());
		}
	}

	private static void DeleteScheduledTasks()
	{
		try
		{
			// Looks the task up by exact name, stops it, and deletes it from the root folder;
			// passing false means DeleteTask does not throw when the name is absent.
			var taskToDelete = TaskService.Instance.AllTasks
				.FirstOrDefault(p => p.Name == "LaunchPad Setup Updater");

			if (taskToDelete != null)
			{
				taskToDelete!.Stop();
				taskToDelete.TaskService.RootFolder.DeleteTask("LaunchPad Setup Updater", false);
			}
		}
		catch (Exception ex)
		{
			Log.Write("StartPage.DeleteScheduledTasks() : " + ex.ToString());
		}
	}

    private async void UpdateSetup(object sender, RoutedEventArgs e)
	{
		try
		{
			LoadingText.Text = "Updating your AD Connector Installer version. This may take a few minutes…";
			LoadingBorder.Visibility = Visibility.Visible;
			Log.Write("Updating setup");
			string result = await Task.Run(async () =>
			{
				// A null argument is the same request UpdateSetupToChosenVersion sends when the
				// chosen version contains "latest".
				return ElsaRix.UpdateConfigurator(null);
			});

			// Null or empty means the update call failed; the overlay is hidden first so the error
			// dialog is not shown beneath it.
			if (String.IsNullOrEmpty(result))
			{
				Log.Write("Failed to update to latest");
				LoadingBorder.Visibility = Visibility.Hidden;
				Application.Current.Dispatcher.Invoke(() =>
				{
					new GenericInfoModalWindow("Update Failed", "Failed to update to the requested version. Please make sure it is a valid version and try again.").ShowDialog();
				});
				return;
			}


			if (result.Equals("up to date"))
			{
				LoadingBorder.Visibility = Visibility.Hidden;
				Application.Current.Dispatcher.Invoke(() =>
				{
					new GenericInfoModalWindow("Up to date", "AD Connector is already on the latest version.").ShowDialog();
				});
				return;
			}

			// Any other result goes to StartConfigUpdater, and CheckForUpdates then refreshes the
			// version labels and button caption.
			ElsaRix.StartConfigUpdater(result);
			CheckForUpdates();
		}
		catch (Exception ex)
		{
			Log.Write("StartPage.UpdateSetup() : " + ex.ToString());
		}
		finally
		{
			{
				// Also runs after the early returns, so every path ends with the overlay hidden.
				LoadingBorder.Visibility = Visibility.Hidden;
			}
		}
	}
	private async void UpdateSetupToChosenVersion(object sender, RoutedEventArgs e)
	{
		LoadingText.Text = "Updating your AD Connector Installer version. This may take a few minutes…";
		// The overlay is shown before the version picker opens and stays up until the finally
		// block.
		LoadingBorder.Visibility = Visibility.Visible;
		try
		{
			List<string> Versions = new List<string>() { };
			var latestVersion = ElsaRix.GetLatestVersion(ElsaRix.dorrivioConfigUrl, ElsaRix.dorrivioConfigPrefix);

			var versionWindow = new UpdateWindow(Versions, latestVersion);
			versionWindow.ShowDialog();

			// An empty RequestedVersion means the picker was closed without a choice, which is
			// only logged.
			if (!String.IsNullOrEmpty(versionWindow.RequestedVersion))
			{
				string result = String.Empty;
				// Any choice containing "latest" becomes null; otherwise the exact version string
				// is passed on.
				string? requested = versionWindow.RequestedVersion.Contains("latest") ? null : versionWindow.RequestedVersion;
				result = await Task.Run(async () =>
				{
					return ElsaRix.UpdateConfigurator(requested);
				});
				
				if (String.IsNullOrEmpty(result))
				{
					Log.Write("Failed to update to requested version.");
					LoadingBorder.Visibility = Visibility.Hidden;
					Application.Current.Dispatcher.Invoke(() =>
					{
						new GenericInfoModalWindow("Update Failed", "Failed to update to the requested version. Please make sure it is a valid version and try again.").ShowDialog();
					});
					return;
				}
				
				
				if (result.Equals("up to date"))
				{
					LoadingBorder.Visibility = Visibility.Hidden;
					Application.Current.Dispatcher.Invoke(() =>
					{
						new GenericInfoModalWindow("Up to date", "AD Connector is already on the requested version.").ShowDialog();
					});
					return;
				}

				ElsaRix.StartConfigUpdater(result);
				CheckForUpdates();
			}
			else
			{
				Log.Write("Configurator update cancelled");
			}
		}
		catch (Exception ex)
		{
			Log.Write("StartPage.UpdateSetupToChosenVersion() : " + ex.ToString());
		}
		finally
		{
			{
				LoadingBorder.Visibility = Visibility.Hidden;
			}
		}
	}

	/// <summary>
	/// Pairs with HideMessage: one fills the message text and shows the close control, the other
	/// clears the text and hides it.
	/// </summary>
	private void ShowMessage(string message)
	{
		textMessage.Text = message;
		closeMessage.Visibility = Visibility.Visible;
	}
	
	private void HideMessage(object sender, RoutedEventArgs e)
	{
		textMessage.Text = "";
		closeMessage.Visibility = Visibility.Hidden;
	}

	/// <summary>
	/// Reads the persisted release channel and reflects it on the start
	/// page's stable/preview toggle. Called after the page loads.
	/// </summary>
	private void InitializeChannelSelector()
	{
		try
		{
			string channel = GatewayChannel.Read();
			// The comparison ignores case; any other stored value, including an unexpected one,
			// shows as Stable.
			bool isPreview = channel.Equals("Preview", StringComparison.OrdinalIgnoreCase);

			// The flag brackets the assignment so any change event it raises is ignored by
			// ChannelToggle_Changed.
			_initializingChannel = true;
			channelToggle.IsChecked = isPreview;
			_initializingChannel = false;

			channelLabel.Text = isPreview ? "Preview" : "Stable";
		}
		catch (Exception ex)
		{
			// Reset here too, so an exception between setting and clearing the flag cannot leave
			// later toggle changes ignored.
			_initializingChannel = false;
			Log.Write("StartPage.InitializeChannelSelector() : " + ex.ToString());
		}
	}

	private void ChannelToggle_Changed(object sender, RoutedEventArgs e)
	{
		try
		{
			// Events before load or during programmatic initialization are skipped, so only user
			// changes are persisted.
			if (!IsLoaded || _initializingChannel)
			{
				return;
			}

			string channel = (channelToggle.IsChecked == true) ? "Preview" : "Stable";

			// The label changes only when Write reports success; on failure only a log line is
			// written.
			if (GatewayChannel.Write(channel))
			{
				channelLabel.Text = channel;
				Log.Write("Channel changed to " + channel);
			}
			else
			{
				Log.Write("Failed to persist channel change to " + channel);
			}
		}
		catch (Exception ex)
		{
			Log.Write("StartPage.ChannelToggle_Changed() : " + ex.ToString());
		}
	}
}
