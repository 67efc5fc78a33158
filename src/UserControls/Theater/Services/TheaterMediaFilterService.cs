/*
 * Provides the country and category lists used by the Movie and TV filter popups. It reads the
 * local cache first and calls the two remote list endpoints only when either cached list is empty.
 * Each response is parsed as an envelope with code, msg and data. Code 1 means success, the list
 * is read from data's country_list or cat_list property, and blank entries are dropped. Fetched
 * lists overwrite the cache through TheaterMediaFilterCache, so later calls return straight from
 * the cache. LoadMetadataAsync only awaits EnsureMetadataAsync and discards its result.
 */
using ObroLio.Resources.Interface;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.Theater.Services
{
    /// <summary>
    /// 负责获取送播片源页面复用的筛选元数据。
    /// 当前接口的国家和分类接口没有传 page/rows 分页参数，因此这里按“全量元数据”处理。
    /// </summary>
    internal static class TheaterMediaFilterService
    {
        /// <summary>
        /// 确保筛选元数据可用。
        /// </summary>
        public static async Task LoadMetadataAsync()
        {
            // The result tuple is dropped, so callers of this method get no success flag or error
            // message.
            await EnsureMetadataAsync();
        }

        /// <summary>
        /// 优先使用本地缓存，确保 Movie 和 TV 两个页面的筛选弹窗都可以立即打开。
        /// 该方法只补齐“当前缺失的元数据”，避免每次点击筛选按钮都重新请求远端接口。
        /// </summary>
        public static async Task<(bool Succeed, string Message, List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel> Countries, List<string> Categories)> EnsureMetadataAsync()
        {
            var countries = TheaterMediaFilterCache.LoadCountries();
            var categories = TheaterMediaFilterCache.LoadCategories();
            // 只有国家和分类两组下拉数据都已经存在时才直接走本地缓存。
            // 缺少任意一项都必须请求接口，避免 Movie 或 TV 页面打开时出现空筛选弹窗。
            if (countries.Count != 0 && categories.Count != 0)
            {
                return (true, string.Empty, countries, categories);
            }

            // The two requests are awaited one after the other. Both are made even when only one
            // cached list is empty, and both finish before either response is parsed.
            string countryResult = await FbInterface.Imdb_country_listAsync();
            string categoryResult = await FbInterface.Imdb_cat_listAsync();

            // On a parse failure, nothing is saved and the cached lists are returned as they were,
            // one of them possibly empty, with Succeed false.
            if (!TryParseCountries(countryResult, out List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel> remoteCountries, out string countryMessage))
            {
                return (false, countryMessage, countries, categories);
            }

            if (!TryParseCategories(categoryResult, out List<string> remoteCategories, out string categoryMessage))
            {
                return (false, categoryMessage, countries, categories);
            }

            // A successful parse returns at least one item, so from here both lists are refreshed
            // and cached together.
            if (remoteCountries.Count != 0)
            {
                countries = remoteCountries;
                ObroLio.Resources.UserControls.Theater.Services.TheaterMediaFilterCache.SaveCountries(countries);
            }

            if (remoteCategories.Count != 0)
            {
                categories = remoteCategories;
                ObroLio.Resources.UserControls.Theater.Services.TheaterMediaFilterCache.SaveCategories(categories);
            }

            // For example, with 5 cached countries and 0 cached categories, both endpoints are
            // called and both cached lists are replaced by the remote ones.
            return (true, string.Empty, countries, categories);
        }

        /// <summary>
        /// 解析国家筛选接口返回的 country_list。
        /// </summary>
        public static bool TryParseCountries(string result, out List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel> countries, out string message)
        {
            countries = new List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel>();
            message = string.Empty;
            ObroLio.Resources.Interface.CodeMsgModel parsed = ObroLio.Resources.Helper.JsonOperation.DeserializeObject<ObroLio.Resources.Interface.CodeMsgModel>(result) ?? new ObroLio.Resources.Interface.CodeMsgModel
            {
                code = -1,
                msg = result ?? string.Empty
            };

            // Only code 1 counts as success; any other value fails, including -1. An empty msg
            // falls back to the localized TheaterLoadFailed text.
            if (parsed.code != 1)
            {
                message = string.IsNullOrWhiteSpace(parsed.msg) ? ObroLio.Resources.Langs.Lang.TheaterLoadFailed : parsed.msg;
                return false;
            }

            // data may arrive as a JToken or as a plain object, so it is normalized first. Data
            // that is not an object, or a missing country_list, yields no items and the method
            // returns false, with an empty message.
            List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel>? parsedCountries = (NormalizeDataToken(parsed.data) as JObject)?["country_list"]
                ?.ToObject<List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel>>();
            if (parsedCountries is not null)
            {
                // Items whose country is null or blank are dropped. For example, three items where
                // one has a blank country leave two, and the method returns true.
                countries.AddRange(parsedCountries.Where(item => !string.IsNullOrWhiteSpace(item.country)));
            }

            // If no item survives, the method returns false and the message stays empty.
            return countries.Count > 0;
        }

        /// <summary>
        /// 解析分类筛选接口返回的 cat_list。
        /// </summary>
        public static bool TryParseCategories(string result, out List<string> categories, out string message)
        {
            categories = new List<string>();
            message = string.Empty;
            ObroLio.Resources.Interface.CodeMsgModel parsed = ObroLio.Resources.Helper.JsonOperation.DeserializeObject<ObroLio.Resources.Interface.CodeMsgModel>(result) ?? new ObroLio.Resources.Interface.CodeMsgModel
            {
                code = -1,
                msg = result ?? string.Empty
            };

            if (parsed.code != 1)
            {
                message = string.IsNullOrWhiteSpace(parsed.msg) ? ObroLio.Resources.Langs.Lang.TheaterLoadFailed : parsed.msg;
                return false;
            }

            // If data is not an object or cat_list is missing, the method returns false with an
            // empty message. Blank names are filtered out below.
            List<string>? parsedCategories = (NormalizeDataToken(parsed.data) as JObject)?["cat_list"]?.ToObject<List<string>>();
            if (parsedCategories is not null)
            {
                // For example, ["Drama", " ", "Comedy"] keeps two names and the method returns
                // true.
                categories.AddRange(parsedCategories.Where(item => !string.IsNullOrWhiteSpace(item)));
            }

            return categories.Count > 0;
        }

        /// <summary>
        /// A value that is already a JToken is returned unchanged. Null, or an object that
        /// JToken.FromObject cannot convert, gives null. Callers then cast with "as JObject", so
        /// null, arrays and scalar values all count as having no list.
        /// </summary>
        private static JToken? NormalizeDataToken(object? data)
        {
            if (data is JToken token)
            {
                return token;
            }

            if (data is null)
            {
                return null;
            }

            try
            {
                return JToken.FromObject(data);
            }
            catch
            {
                return null;
            }
        }
    }//class TheaterMediaFilterService
}//namespace ObroLio.Resources.UserControls.Theater.Services
