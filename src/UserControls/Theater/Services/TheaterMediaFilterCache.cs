/*
 * Stores the theater filter state as JSON strings in the user database, under four fixed keys: the
 * Movie page's selected filter, the TV page's selected filter, the country list and the category
 * list. Each load method reads the stored string. If the string is blank, fails to deserialize or
 * deserializes to null, the method returns a new empty list or a default model, so callers never
 * get null. Each save method serializes with Newtonsoft.Json and overwrites the whole entry. The
 * Movie and TV filters share LoadFilter and SaveFilter and differ only by key, so the two pages
 * keep separate selections.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.UserControls.Theater.Services
{
    /// <summary>
    /// 统一处理本地送播片源筛选缓存，供 Movie 页面和 TV 页面复用。
    /// 这里保存的是用户的筛选偏好、国家元数据和分类元数据，不保存片库搜索结果。
    /// </summary>
    internal static class TheaterMediaFilterCache
    {
        /// <summary>
        /// The four keys must stay distinct and unchanged. If a key is renamed, data saved under
        /// the old name is no longer read, and the load falls back to an empty default.
        /// </summary>
        private const string MovieFilterKey = "TheaterMovieFilter";
        private const string TvFilterKey = "TheaterTvFilter";
        private const string CountriesKey = "TheaterFilterCountries";
        private const string CategoriesKey = "TheaterFilterCategories";

        /// <summary>
        /// 读取 Movie 页上次确认使用的筛选条件。
        /// </summary>
        public static ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel LoadMovieFilter()
        {
            return LoadFilter(MovieFilterKey);
        }

        /// <summary>
        /// 读取 TV 页上次确认使用的筛选条件。
        /// </summary>
        public static ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel LoadTvFilter()
        {
            return LoadFilter(TvFilterKey);
        }

        /// <summary>
        /// 保存 Movie 页当前筛选条件，确保下次进入页面可以自动应用。
        /// </summary>
        public static void SaveMovieFilter(ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel model)
        {
            SaveFilter(MovieFilterKey, model);
        }

        /// <summary>
        /// 保存 TV 页当前筛选条件，确保下次进入页面可以自动应用。
        /// </summary>
        public static void SaveTvFilter(ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel model)
        {
            SaveFilter(TvFilterKey, model);
        }

        /// <summary>
        /// 读取用于渲染国家下拉弹窗的本地国家缓存。
        /// </summary>
        public static List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel> LoadCountries()
        {
            // If the store yields null, empty or whitespace text, the method returns an empty list
            // without trying to parse it.
            string json = ObroLio.Resources.Helper.UserInfoDatabase.GetItem(CountriesKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel>();
            }

            // The catch swallows any deserialization failure, so corrupt JSON gives an empty list
            // instead of an exception and the country popup can still open.
            try
            {
                // If deserialization returns null, the ?? substitutes an empty list.
                return ObroLio.Resources.Helper.JsonOperation.DeserializeObject<List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel>>(json)
                    ?? new List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel>();
            }
            catch
            {
                return new List<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel>();
            }
        }

        /// <summary>
        /// 保存最近一次成功获取的国家列表，避免首次打开筛选弹窗时重复请求接口。
        /// </summary>
        public static void SaveCountries(IEnumerable<ObroLio.Resources.UserControls.Theater.Models.TheaterFilterCountryModel> countries)
        {
            // The whole previous list is replaced. An empty sequence is stored as "[]", which
            // reads back with Count 0 and keeps HasCachedMetadata false.
            ObroLio.Resources.Helper.UserInfoDatabase.SetItem(CountriesKey, JsonConvert.SerializeObject(countries.ToList()));
        }

        /// <summary>
        /// 读取用于渲染分类下拉弹窗的本地分类缓存。
        /// </summary>
        public static List<string> LoadCategories()
        {
            // A blank stored value gives an empty list, the same way LoadCountries handles it.
            string json = ObroLio.Resources.Helper.UserInfoDatabase.GetItem(CategoriesKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }

            try
            {
                // The result is returned as stored, without filtering. Blank names are removed
                // earlier, by TheaterMediaFilterService before it saves.
                return ObroLio.Resources.Helper.JsonOperation.DeserializeObject<List<string>>(json) ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// 保存最近一次成功获取的分类列表。
        /// </summary>
        public static void SaveCategories(IEnumerable<string> categories)
        {
            // This overwrites the cached category list with a list built from the given sequence.
            ObroLio.Resources.Helper.UserInfoDatabase.SetItem(CategoriesKey, JsonConvert.SerializeObject(categories.ToList()));
        }

        /// <summary>
        /// 判断当前是否已经完整缓存两个筛选弹窗所需的元数据。
        /// </summary>
        public static bool HasCachedMetadata()
        {
            // Both lists must be non-empty. Because && short-circuits, the categories are not read
            // when countries are empty. Each call deserializes from the store again, since no copy
            // is kept in memory.
            return LoadCountries().Count > 0 && LoadCategories().Count > 0;
        }

        /// <summary>
        /// 从 User 数据库读取指定页面的筛选 JSON，并处理空值或损坏数据。
        /// </summary>
        private static ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel LoadFilter(string key)
        {
            // A missing or corrupt saved filter gives a newly constructed model carrying whatever
            // defaults that type defines.
            string json = ObroLio.Resources.Helper.UserInfoDatabase.GetItem(key);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel();
            }

            try
            {
                return ObroLio.Resources.Helper.JsonOperation.DeserializeObject<ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel>(json)
                    ?? new ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel();
            }
            catch
            {
                return new ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel();
            }
        }

        /// <summary>
        /// 将指定页面的筛选条件序列化后写入 User 数据库。
        /// </summary>
        private static void SaveFilter(string key, ObroLio.Resources.UserControls.Theater.Models.TheaterSelectedFilterModel model)
        {
            // The model is serialized as it is. A null model is written as "null", and if that
            // reads back as null, LoadFilter's ?? turns it into a default model.
            ObroLio.Resources.Helper.UserInfoDatabase.SetItem(key, JsonConvert.SerializeObject(model));
        }

    }//class TheaterMediaFilterCache

}//namespace ObroLio.Resources.UserControls.Theater.Services
