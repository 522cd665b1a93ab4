/*
 * Collects the string keys used to look up modules and their settings, grouped under Module and
 * Setting so callers share one spelling.
 */
namespace WebPortal.Services
{
    public static class WellKnown
    {
        public static class Module
        {
            public const string SystemSettings = "system_settings";
            public const string WeightUnits = "weight_units";
        }

        /// <summary>
        /// Constant names and values differ, for example CarryForwardInsurance is
        /// "carryforwardvisit", so search by value when tracing a key.
        /// </summary>
        public static class Setting
        {
            public const string DateFormat = "dateformat";
            public const string TimeFormat = "timeformat";
            public const string RequireInsuranceBasedOnBillingType = "require_insurance";
            public const string RequireAtLeastOneIcdPerTestOrder = "require_icd";
            public const string CarryForwardMedications = "carrymeds";
            public const string CarryForwardInsurance = "carryforwardvisit";
            public const string ReadOnlyAutoRN = "readonly_auto_rn";
            public const string UseEncounters = "use_encounters";
        }
    }
}
