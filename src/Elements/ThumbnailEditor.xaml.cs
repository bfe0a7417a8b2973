/*
 * Shows an arena's thumbnail, loaded from a URL built from the arena id, with an edit overlay
 * while the mouse is over it. A click opens a picker for one PNG, uploads that file for the arena
 * and reloads the image from the same URL.
 */
using Microsoft.Win32;

using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

using QuabeVio.Shared.API;

using QuabeVio.MissionControl.Logic;

namespace QuabeVio.MissionControl.Elements
{
	public partial class ThumbnailEditor : UserControl
	{
		public string ArenaId
		{
			get
			{
				return arenaId;
			}
			set
			{
				this.arenaId = value;
				BitmapImage img = new BitmapImage();
				img.BeginInit();
				// OnLoad together with IgnoreImageCache makes each assignment fetch the picture
				// again instead of reusing a cached copy, which lets the reload after an upload
				// show the new image.
				img.CacheOption = BitmapCacheOption.OnLoad;
				img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
				img.UriSource = new Uri("https://arena-files.example/arena-thumbnails/" + value + ".png");
				img.EndInit();
				background.Source = img;
			}
		}
		private string arenaId = "";

		public ThumbnailEditor()
		{
			InitializeComponent();
		}

		private void OnEnter(object sender, MouseEventArgs e)
		{
			editHover.Visibility = Visibility.Visible;
		}
		private void OnLeave(object sender, MouseEventArgs e)
		{
			editHover.Visibility = Visibility.Hidden;
		}

		private async void OnClicked(object sender, MouseButtonEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "Image Files (.png)|*.png";
			dialog.Multiselect = false;

			if (dialog.ShowDialog() == true)
			{
				// The progress callback is empty, so upload progress is not shown.
				await ArenasApi.UploadThumbnailImage(AuthManager.CurentUser.AuthInfo(), ArenaId, dialog.FileName, (_) => { });

				BitmapImage img = new BitmapImage();
				img.BeginInit();
				img.CacheOption = BitmapCacheOption.OnLoad;
				img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
				img.UriSource = new Uri("https://arena-files.example/arena-thumbnails/" + ArenaId + ".png");
				img.EndInit();
				background.Source = img;
			}
		}
	}
}
