/*
 * Settings page where ticking the agreement box copies the certificate's hash and expiry date from
 * ConfigWriter.mqCert into the RPC configuration and saves it, and unticking clears both fields
 * and saves again. The wizard's Next button follows the checkbox, so Submit itself never blocks
 * navigation.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZenvaDor.Library;

namespace ZenvaDor.Pages;

/// <summary>
/// Interaction logic for SslCertPage.xaml
/// </summary>
public partial class SslCertPage : CustomPage
{
	public bool skip = false;

	public SslCertPage()
	{
		InitializeComponent();
	}

	public override Task<bool> Submit()
	{
		return Task.FromResult(true);
	}

	private void AgreeCheck_Checked(object sender, RoutedEventArgs e)
	{
		try
		{
			ConfigWriter.currentConfig.rpcConfig.certHash = ConfigWriter.mqCert.GetCertHashString();
			ConfigWriter.currentConfig.rpcConfig.certExpireDate = ConfigWriter.mqCert.GetExpirationDateString();

			ConfigWriter.currentConfig.WriteConfig();
			ConfigControlWrapper.cc.nextButton.IsEnabled = true;
		}
		catch (Exception ex)
		{
			Log.Write("SslCertPage.AgreeCheck_Checked : " + ex.ToString());
		}
	}

	private void AgreeCheck_Unchecked(object sender, RoutedEventArgs e)
	{
		try
		{
			// Both fields are nulled and the config rewritten, so the saved file no longer carries
			// the certificate details once the box is unticked.
			ConfigWriter.currentConfig.rpcConfig.certHash = null;
			ConfigWriter.currentConfig.rpcConfig.certExpireDate = null;
			ConfigWriter.currentConfig.WriteConfig();
			ConfigControlWrapper.cc.nextButton.IsEnabled = false;
		}
		catch (Exception ex)
		{
			Log.Write("SslCertPage.AgreeCheck_Unchecked : " + ex.ToString());
		}
	}

	private void SslCertPage_Loaded(object sender, RoutedEventArgs e)
	{
		// IsChecked is a nullable bool, so only an explicit true enables Next when the page is
		// shown again.
		if (agreeCheck.IsChecked != true)
		{
			ConfigControlWrapper.cc.nextButton.IsEnabled = false;
		}
		else
		{
			ConfigControlWrapper.cc.nextButton.IsEnabled = true;
		}
	}
}
