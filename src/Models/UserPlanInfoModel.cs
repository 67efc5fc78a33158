/*
 * Describes a user's current plan and family plan, along with extra quota records and the family
 * master's quota breakdown.
 */
using System.Collections.Generic;

namespace ObroLio.Resources.Models
{
    public class UserPlanInfoModel
    {
        public string current_plan { get; set; }
        public string type { get; set; }
        public string current_plan_expire { get; set; }
        public string package_name { get; set; }
        public int family { get; set; }
        public string master_username { get; set; }
        public long family_plan_expire { get; set; }
        public string family_plan_package_name { get; set; }
        public long quota { get; set; }
        public List<QuotaExtraModel> quota_extra_list { get; set; }
        /// <summary>
        /// Pairs the family master's base quota with the master's extra quota records.
        /// </summary>
        public Family_quota_list family_quota_list { get; set; }
    }
}
