/*
 * Mirrors the JSON of an IP geolocation lookup: IpInfoModel pairs the address with a Location_ip,
 * which nests the city, continent, country, registered country, subdivisions and coordinates. Each
 * place carries a geoname id and a Names object that holds its name in several languages.
 */
using System.Collections.Generic;
using System.Windows.Documents;

namespace ObroLio.Resources.Models
{
    public class Names
    {
        public string de { get; set; }

        public string en { get; set; }

        public string es { get; set; }

        public string fr { get; set; }

        public string ja { get; set; }

        /// <summary>
        /// The JSON key contains a hyphen, which a C# name cannot, so Newtonsoft maps the key to
        /// this underscore property through the attribute.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "pt-BR")]
        public string pt_BR { get; set; }

        public string ru { get; set; }

        /// <summary>
        /// Uses the same hyphenated-key mapping as pt_BR.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "zh-CN")]
        public string zh_CN { get; set; }
    }

    public class City
    {
        public int geoname_id { get; set; }

        public Names names { get; set; }
    }

    public class Continent
    {
        public string code { get; set; }

        public int geoname_id { get; set; }

        public Names names { get; set; }
    }

    public class Country
    {
        public int geoname_id { get; set; }

        public string iso_code { get; set; }

        public Names names { get; set; }
    }

    public class Location_info
    {
        /// <summary>
        /// Comes together with latitude and longitude, and all three stay zero when the JSON omits
        /// them.
        /// </summary>
        public int accuracy_radius { get; set; }

        public double latitude { get; set; }

        public double longitude { get; set; }

        public string time_zone { get; set; }
    }

    public class Registered_country
    {
        public int geoname_id { get; set; }

        public string iso_code { get; set; }

        public Names names { get; set; }
    }

    public class SubdivisionsItem_ip
    {
        public int geoname_id { get; set; }

        public string iso_code { get; set; }

        public Names names { get; set; }
    }

    public class Location_ip
    {
        public City city { get; set; }

        public Continent continent { get; set; }

        public Country country { get; set; }

        public Location_info location { get; set; }

        public Registered_country registered_country { get; set; }

        public List<SubdivisionsItem> subdivisions { get; set; }
    }

    public class IpInfoModel
    {
        public string ip { get; set; }

        public Location_ip location { get; set; }
    }
}
