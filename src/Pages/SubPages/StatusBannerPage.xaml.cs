/*
 * Edits the banner stored under the "status_banner" system config key, with a character count and
 * a trimmed preview that follow the input. Loading fetches all config values and fills the input,
 * or shows a popup if the fetch throws. Saving writes the banner first and only writes
 * "status_banner_until" when the server answers "ok"; that value is an expiry in Unix
 * milliseconds, or empty for none. Clearing asks for confirmation, then saves an empty value
 * through the same path. UI updates made after an await go through Dispatcher.Invoke.
 */
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Pages;
using QuabeVio.Shared.API;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public partial class StatusBannerPage : UserControl
    {
        public StatusBannerPage()
        {
            InitializeComponent();
            // Setting bannerInput.Text from code also raises this handler when the text changes,
            // so Reload and OnClear refresh the count and preview this way too.
            bannerInput.TextChanged += (a, b) =>
            {
                UpdateCharacterCount();
                UpdatePreview();
            };
        }

        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            await Reload();
        }

        private async System.Threading.Tasks.Task Reload()
        {
            Dictionary<string, string> values;
            try
            {
                values = await SystemConfigApi.GetAll(AuthManager.CurentUser.AuthInfo());
                Dispatcher.Invoke(() =>
                {
                    // A null dictionary, a missing key or a null value all give an empty banner
                    // instead of keeping the previous text.
                    bannerInput.Text = values != null && values.TryGetValue("status_banner", out string banner) ? banner ?? "" : "";
                    UpdateCharacterCount();
                    UpdatePreview();
                });
            }
            catch (Exception e)
            {
                Dispatcher.Invoke(() => PopupVisualizer.ShowPopup(new MessagePopup("LOAD FAILED", e.Message)));
            }
        }

        private void UpdateCharacterCount()
        {
            int length = (bannerInput.Text ?? "").Length;
            // Only exactly one drops the plural, so 0 gives "0 characters" and 1 gives "1
            // character". The count uses the untrimmed text, unlike the preview.
            characterCount.Text = length + " character" + (length == 1 ? "" : "s");
        }

        private void UpdatePreview()
        {
            // Whitespace-only input counts as empty and shows the empty placeholder instead of a
            // blank banner.
            string text = (bannerInput.Text ?? "").Trim();
            if (string.IsNullOrEmpty(text))
            {
                previewContainer.Visibility = Visibility.Collapsed;
                previewEmpty.Visibility = Visibility.Visible;
            }
            else
            {
                previewText.Text = text;
                previewContainer.Visibility = Visibility.Visible;
                previewEmpty.Visibility = Visibility.Collapsed;
            }
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            await SaveValue(bannerInput.Text ?? "");
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            AdminUi.Confirm("CLEAR BANNER", "Take the status banner down for every player now?", async () =>
            {
                // The input is emptied before the save starts, so the preview and count change at
                // once.
                bannerInput.Text = "";
                try
                {
                    await SaveValue("");
                }
                catch (Exception e)
                {
                    AdminUi.Error("The banner could not be cleared.", e);
                }
            }, "CLEAR");
        }

        private async System.Threading.Tasks.Task SaveValue(string value)
        {
            // Both buttons are marked busy together, and the finally block releases them on every
            // outcome, including exceptions.
            AdminUi.SetBusy(saveButton, true);
            AdminUi.SetBusy(clearButton, true);
            try
            {
                string result = await SystemConfigApi.Set(AuthManager.CurentUser.AuthInfo(), "status_banner", value);
                if (result == "ok")
                {
                    // Zero means no expiry. It stays zero for an empty banner, a non-numeric
                    // duration, or a duration of zero or less.
                    long until = 0;
                    if (!string.IsNullOrEmpty(value))
                    {
                        // For example, a duration of "30" gives now plus 30 * 60000 = 1,800,000
                        // ms. The long literal keeps the product in 64 bits.
                        if (int.TryParse((durationInput.Text ?? "").Trim(), out int minutes) && minutes > 0)
                            until = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds() + minutes * 60000L;
                    }
                    // The expiry is written only after the banner was accepted. An empty string
                    // means no expiry.
                    await SystemConfigApi.Set(AuthManager.CurentUser.AuthInfo(), "status_banner_until", until > 0 ? until.ToString() : "");
                    Dispatcher.Invoke(() => ShowResult(string.IsNullOrEmpty(value) ? "Banner cleared. Players see no warning now." : "Banner saved. Pushed to every connected player.", true));
                }
                else if (result == "banner_held")
                {
                    // "banner_held" is reported as its own message, and the input text is left
                    // unchanged.
                    Dispatcher.Invoke(() => ShowResult("An admin's banner is up right now. You can set yours once it is cleared or has expired.", false));
                }
                else
                {
                    Dispatcher.Invoke(() => ShowResult("Save failed: " + result, false));
                }
            }
            catch (Exception e)
            {
                Dispatcher.Invoke(() => ShowResult("Network error: " + e.Message, false));
            }
            finally
            {
                Dispatcher.Invoke(() =>
                {
                    AdminUi.SetBusy(saveButton, false);
                    AdminUi.SetBusy(clearButton, false);
                });
            }
        }

        private void ShowResult(string text, bool success)
        {
            resultLabel.Text = text;
            resultLabel.Foreground = success
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF8AD78F"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF98282"));
            resultLabel.Visibility = Visibility.Visible;
        }
    }
}
