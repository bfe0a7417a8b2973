/*
 * Lists the data points of one statistics entry as StatisticsDataPointEditor children, filtered to
 * a time window and sorted. Setting FieldValue stores the name and points, shows the name in
 * category, and rebuilds the list. OnFilterChanged rebuilds it again when the filter or order
 * selection changes.
 */
using QuabeVio.Shared.Data.Statistics;
using QuabeVio.SharedUi.Elements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements
{
    public partial class StatisticsEntryEditor : UserControl
    {
        private (string, List<DataPoint>) _fieldValue;
        public (string, List<DataPoint>) FieldValue
        {
            set
            {
                _fieldValue = value;
                category.FieldValue = value.Item1;
                Update();
            }
            get
            {
                return _fieldValue;
            }
        }

        public StatisticsEntryEditor()
        {
            InitializeComponent();
            // These keys are the exact strings Update compares against. Any other value, including
            // an unset filter, falls through to the current-month test.
            filter.Options = new Dictionary<string, string>()
            { 
                { "today", "Today" },
                { "yesterday", "Yesterday" },
                { "month", "This month" },
                { "previous_month", "Previous month" }
            }.ToList();
            order.Options = new Dictionary<string, string>()
            {
                { "measurement", "Order by measurement" },
                { "date", "Order by date" },
            }.ToList();
        }

        /// <summary>
        /// Clears and rebuilds the list on every call. "today" and "yesterday" compare each point's
        /// local calendar date with Today or Today minus one day. Every other filter matches the
        /// year and month of Today, or of Today minus one month for "previous_month". That means in
        /// January it matches December of the year before. Points are sorted descending by
        /// measurement when that order is chosen, otherwise by date, and at most 500 are shown.
        /// </summary>
        private void Update()
        {
            measurements.Children.Clear();
            foreach (var entry in _fieldValue.Item2.Where(x =>
            {
                // today
                if (filter.FieldValue == "today" || filter.FieldValue == "yesterday")
                {
                    return System.DateTimeOffset.FromUnixTimeMilliseconds(x.Date).DateTime.ToLocalTime().Date ==
                    System.DateTime.Today.AddDays(filter.FieldValue == "yesterday" ? -1 : 0);
                }

                // month
                return (System.DateTimeOffset.FromUnixTimeMilliseconds(x.Date).DateTime.ToLocalTime().Year == System.DateTime.Today.AddMonths(filter.FieldValue == "previous_month" ? -1 : 0).Year)
                        && (System.DateTimeOffset.FromUnixTimeMilliseconds(x.Date).DateTime.ToLocalTime().Month == System.DateTime.Today.AddMonths(filter.FieldValue == "previous_month" ? -1 : 0).Month);
            })
            .OrderByDescending(x => order.FieldValue == "measurement" ? x.Measurement : x.Date)
            .Take(500))
            {
                measurements.Children.Add(new StatisticsDataPointEditor()
                {
                    FieldValue = entry,
                    Margin = new Thickness(0, 0, 0, 5)
                });
            }
        }

        private void OnFilterChanged(object sender, string e)
        {
            Update();
        }
    }
}
