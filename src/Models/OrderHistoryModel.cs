using System;
using Newtonsoft.Json;

namespace ObroLio.Resources.Models {
    public class OrderHistoryModel {
        public int id { get; set; }
        public int uid { get; set; }
        public string order_id { get; set; }
        public int ignore { get; set; }
        public string package_id { get; set; }
        public int family { get; set; }
        public int vip { get; set; }
        public string platform { get; set; }
        public string original_transaction_id { get; set; }
        public string transaction_id { get; set; }
        /// <summary>
        /// Seconds since 1970 as a signed 32-bit int, so values past 2038 cannot be held.
        /// </summary>
        public int purchase_date { get; set; }
        public int expires_date { get; set; }
        public int add_time { get; set; }
        public string remark { get; set; }
        public string data { get; set; }
        public string account { get; set; }
    
        /// <summary>
        /// package_id
        /// </summary> 返回月还是年
        public string package {
            get {
                if (!string.IsNullOrWhiteSpace(package_id)) {
                    // Any id containing "year" reads as "1 Year"; every other non-blank id,
                    // whatever its length, reads as "1 Month".
                    return package_id.Contains("year") ? "1 Year" : "1 Month";
                }
                // A null, empty or whitespace-only package_id yields an empty label rather than a
                // plan length.
                return string.Empty;
            }
        }
        
        /// <summary>
        /// 包名
        /// </summary>
        public string package_name { get; set; }
    
        /// <summary>
        /// 是否过期
        /// </summary>
        public bool Is_Expired {
            get {
                // Unix epoch with Kind Unspecified, subtracted from local time, so the count is
                // offset by the machine's UTC offset.
                DateTime utcTime = new DateTime(1970, 1, 1);
                long seconds = (long)(DateTime.Now - utcTime).TotalSeconds;
                // True while the subscription is still running: e.g. now 1,700,000,000 and
                // expires_date 1,700,086,400 gives true, despite the property name.
                return seconds <= expires_date;
            }
        }
    
        /// <summary>
        /// 0=快乐盒子VIP 会员,1=月度家庭众享会员 ,2=月度超级会员
        /// </summary>
        public int packageType {
            get {
                // Family is checked first, so a name containing both words counts as type 1.
                // Throws if package_name is null.
                if (package_name.Contains("Family")) return 1;
                if (package_name.Contains("Space")) return 2;
                return 0;
            }
        }
        
        /// <summary>
        /// IOS Google Pay 专属
        /// </summary>
        public string appid { get; set; }
        /// <summary>
        /// IOS Google Pay 专属
        /// </summary>
        public string subscription_id { get; set; }
        /// <summary>
        /// IOS Google Pay 专属
        /// </summary>
        public string token { get; set; }
        /// <summary>
        /// IOS Google Pay 专属
        /// </summary>
        public int expire_date { get; set; }
        /// <summary>
        /// IOS Google Pay 专属
        /// </summary>
        public int last_time { get; set; }
        /// <summary>
        /// IOS Google Pay 专属
        /// </summary>
        public int auto_renew_status { get; set; }
        /// <summary>
        /// IOS Google Pay 专属
        /// </summary>
        public int auto_renew { get; set; }

    }
}
