/*
 * Holds the user profile and what hangs off it: the current cycle, recent discussion activity,
 * alerts, roles and custom chart field definitions. Some properties are mapped to short or
 * snake_case JSON names through JsonProperty. IsSimilar compares two users by their recent
 * activity only. AlertModel.IsValidForDate decides from the alert's expiration text whether it
 * still applies on a given day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace DradaVia.OvaGraphApi.Models {
    public class UserModel {
        public string Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string First { get; set; }
        public string Last { get; set; }
        public string Avatar { get; set; }
        public string TemperatureUnits { get; set; }
        public CycleSummaryModel CycleSummary { get; set; }
        public List<CommentableNodeDescription> RecentActivity { get; set; }
        public List<AlertModel> Alerts { get; set; }
        public List<string> Roles { get; set; }
        public CustomDataTypeModel CustomDataTypes { get; set; }

        /// <summary>
        /// True when both users show the same recent discussion activity: the same nodes, with
        /// the same timestamps and comment counts.
        /// </summary>
        public bool IsSimilar(UserModel other) {
            // A missing user is never similar.
            if (other == null) {
                return false;
            }
            // A null activity list counts as empty, so two users who both have no activity are
            // similar.
            var mine = RecentActivity ?? new List<CommentableNodeDescription>();
            var theirs = other.RecentActivity ?? new List<CommentableNodeDescription>();
            if (mine.Count != theirs.Count) {
                return false;
            }
            // Items are compared position by position, so the same nodes in a different order
            // count as different. Comment contents are not compared; only the number of comments
            // matters.
            for (int i = 0; i < mine.Count; i++) {
                if (mine[i].Id != theirs[i].Id || mine[i].Timestamp != theirs[i].Timestamp ||
                    (mine[i].Comments?.Count ?? 0) != (theirs[i].Comments?.Count ?? 0)) {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The user's current cycle, as the "current_cycle" object of the user item.
    /// </summary>
    public class CycleSummaryModel {
        /// <summary>
        /// These short names are the keys in the "current_cycle" JSON object.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("d")]
        public DateTime? CycleDate { get; set; }
    }

    public class CustomDataTypeModel {
        /// <summary>
        /// Mapped to the snake_case keys in the JSON.
        /// </summary>
        [JsonProperty("custom_chart_fields")]
        public CustomChartFieldListModel CustomChartFields { get; set; }
        [JsonProperty("mobile_app_data")]
        public Dictionary<string, object> MobileAppData { get; set; }
    }

    public class CustomChartFieldListModel : List<CustomChartFieldModel> {
        public string FindLabelById(string id) {
            // Returns null when no field has the ID. It also returns null when the field's Label
            // is null.
            return Find(f => f.Id == id)?.Label;
        }
    }

    public class CustomChartFieldModel {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public string Color { get; set; }
        public int State { get; set; }
    }

    public class AlertModel {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public int CycleId { get; set; }
        public int DayId { get; set; }
        public string Expiration { get; set; }
        public string Type { get; set; }
        public string Link { get; set; }

        /// <summary>
        /// An alert with no expiration date, or one that cannot be read, is always valid; else
        /// it is valid up to and including its expiration day.
        /// </summary>
        public bool IsValidForDate(DateTime date) {
            DateTime expires;
            // The expiration is parsed with the invariant culture, and a time with no zone is
            // taken as local. A null, empty or unreadable expiration lands in the branch that
            // returns true.
            if (!DateTime.TryParse(Expiration, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out expires)) {
                return true;
            }
            // Only dates are compared. An alert expiring on day D is valid at any time on D and
            // invalid from the next day on.
            return date.Date <= expires.Date;
        }
    }

    public class CommentableNodeDescription {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Timestamp { get; set; }
        public string Type { get; set; }
        public int AuthorId { get; set; }
        public List<CommentDescription> Comments { get; set; }
    }

    public class CommentDescription {
        public int Id { get; set; }
        public string Author { get; set; }
        public string Subject { get; set; }
        public int Status { get; set; }
        public int Created { get; set; }
        public int Changed { get; set; }
    }
}
