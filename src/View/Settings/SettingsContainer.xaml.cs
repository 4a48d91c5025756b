/*
 * Hosts the settings panels and plays the save confirmation animation that the panels request
 * after saving. The close button shows the live servers view first and then collapses this
 * container.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace quateRo.View.Settings
{
	/// <summary>
	/// Interaction logic for SettingsContainer.xaml
	/// </summary>
	public partial class SettingsContainer : UserControl
	{
		public SettingsContainer()
		{
			InitializeComponent();
		}

		public void ShowSaveUi()
		{
			var sb = this.FindResource("SaveUiStoryboard") as Storyboard;
			sb.Begin();
		}

		private async void CloseSettingsButton_Click(object sender, RoutedEventArgs e)
		{
			await App.Mw.ShowLiveServers();
			this.Visibility = Visibility.Collapsed;
		}
	}
}
