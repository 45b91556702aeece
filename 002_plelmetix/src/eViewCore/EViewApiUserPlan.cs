using System;
using System.Globalization;

namespace pl.elmetix.eViewCore
{
    public static partial class EViewUserLevel
    {
        public static string PlanNameForLevel(int level) => level switch
        {
            Pro => "Pro",
            TestBasic => "TestBasic",
            Advanced => "Advanced",
            _ => "Basic"
        };

        /// <summary>Today's date where Pro plans are billed.</summary>
        internal static DateTime BillingToday() => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, ProBillingTimeZone.Value).Date;
    }

    /// <summary>
    /// The plan as the app shows it: a Basic user has no end date and no lifetime plan; a paid
    /// user's end date and days left come from the Pro fields, counted in the billing time zone.
    /// </summary>
    public sealed partial class EViewApiUserDto
    {
        private bool IsPaidLevel => Level != EViewUserLevel.Basic && Level != EViewUserLevel.TestBasic;

        private string? ResolvedPlanValidUntil =>
            IsPaidLevel && !ProLifetime && TryProValidUntil(out DateTime until) ? until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;

        private bool ResolvedPlanLifetime => IsPaidLevel && ProLifetime;

        private int? ResolvedPlanDaysRemaining
        {
            get
            {
                if (!IsPaidLevel || ProLifetime) return null;
                if (ProDaysRemaining.HasValue) return Math.Max(0, ProDaysRemaining.Value);
                return TryProValidUntil(out DateTime until) ? Math.Max(0, (int)(until - EViewUserLevel.BillingToday()).TotalDays) : null;
            }
        }

        private bool TryProValidUntil(out DateTime until)
        {
            bool parsed = DateTime.TryParse(ProValidUntil, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out until);
            until = until.Date;
            return parsed;
        }
    }
}
