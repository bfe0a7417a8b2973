using Microsoft.Win32;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using QuabeVio.Shared.API;

using QuabeVio.MissionControl.Logic;

namespace QuabeVio.MissionControl.Elements
{
	/// <summary>
	/// The wide twin of ThumbnailEditor: a click picks a .png and uploads it as the wide thumbnail of ArenaId (an arena or
	/// a category), then shows it. No image host is called here, so it shows only what was uploaded from this editor.
	/// </summary>
	public class HorizontalThumbnailEditor : UserControl
	{
		private readonly Image background = new Image { Stretch = Stretch.UniformToFill };
		private readonly Border editHover = new Border { Visibility = Visibility.Hidden, Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)) };
		private string arenaId = "";

		/// <summary>Setting the id clears the image shown for the last one.</summary>
		public string ArenaId
		{
			get { return arenaId; }
			set
			{
				arenaId = value;
				background.Source = null;
			}
		}

		public HorizontalThumbnailEditor()
		{
			Width = 240;
			Height = 100;
			editHover.Child = new TextBlock { Text = "EDIT WIDE", Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			Grid grid = new Grid { Cursor = Cursors.Hand, Background = new SolidColorBrush(Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF)) };
			grid.Children.Add(background);
			grid.Children.Add(editHover);
			grid.MouseEnter += (_, _) => editHover.Visibility = Visibility.Visible;
			grid.MouseLeave += (_, _) => editHover.Visibility = Visibility.Hidden;
			grid.MouseDown += OnClicked;
			Content = grid;
		}

		private async void OnClicked(object sender, MouseButtonEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "Image Files (.png)|*.png";
			dialog.Multiselect = false;

			if (dialog.ShowDialog() == true)
			{
				await ArenasApi.UploadHorizontalThumbnailImage(AuthManager.CurentUser.AuthInfo(), ArenaId, dialog.FileName, (_) => { });

				try
				{
					BitmapImage img = new BitmapImage();
					img.BeginInit();
					img.CacheOption = BitmapCacheOption.OnLoad;
					img.UriSource = new Uri(dialog.FileName);
					img.EndInit();
					background.Source = img;
				}
				// A file that is no picture stays unshown.
				catch (Exception error) when (error is NotSupportedException or FormatException or System.IO.IOException) { }
			}
		}
	}
}
