/*
 * Maps the id, date, title and notes fields to a ChangelogEntry. Every read builds a new entry and
 * turns the date text into epoch milliseconds.
 */
using QuabeVio.Shared.Data.Changelog;
using System;
using System.Globalization;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements
{
    // Edits one changelog entry. Date is typed as yyyy-MM-dd or an epoch-ms
    // number and read by ParseDate; the field setter writes yyyy-MM-dd.
    public partial class ChangelogEntryEditor : UserControl
    {
        public ChangelogEntry FieldValue
        {
            get => new()
            {
                Id = id.FieldValue ?? "",
                Date = ParseDate(date.FieldValue ?? ""),
                Title = title.FieldValue ?? "",
                Notes = notes.Text ?? ""
            };
            set
            {
                id.FieldValue = value.Id ?? "";
                // A Date of zero or less shows today's date; a positive one is shown in local
                // time.
                date.FieldValue = value.Date > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(value.Date).ToLocalTime().ToString("yyyy-MM-dd")
                    : DateTime.Now.ToString("yyyy-MM-dd");
                title.FieldValue = value.Title ?? "";
                notes.Text = value.Notes ?? "";
            }
        }

        public ChangelogEntryEditor() { InitializeComponent(); }

        /// <summary>
        /// Never fails: input that cannot be read becomes the current time.
        /// </summary>
        private static long ParseDate(string raw)
        {
            var s = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(s)) return DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // Only integers above 1_000_000_000_000 are taken as epoch milliseconds; smaller
            // numbers go on to the format checks.
            if (long.TryParse(s, out var epoch) && epoch > 1_000_000_000_000) return epoch;
            foreach (var format in new[] { "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss" })
            {
                // AssumeLocal reads the text as local time, so the offset comes from the machine's
                // time zone.
                if (DateTime.TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                    return new DateTimeOffset(parsed).ToUnixTimeMilliseconds();
            }
            // A last, culture-dependent attempt for text that matches none of the fixed formats.
            if (DateTimeOffset.TryParse(s, out var any)) return any.ToUnixTimeMilliseconds();
            return DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }
    }
}
