/*
 * Turns a stored VideoQualityEnum into two display labels, a short class name and a resolution
 * label, and computes both on each read.
 */
using Prism.Mvvm;

namespace ObroLio.Resources.Models
{
    public class SettingQuality
    {
        public VideoQualityEnum Quality { get; set; }

        public string Name
        {
            get{
                // FourP and ThreeP both show "SD", and any value without its own arm, such as
                // Auto, shows "ORG".
                return Quality switch
                {
                    VideoQualityEnum.ORG => "ORG",
                    VideoQualityEnum.EightK => "8K",
                    VideoQualityEnum.FourK => "4K",
                    VideoQualityEnum.TwoK => "2K",
                    VideoQualityEnum.OneK => "FHD",
                    VideoQualityEnum.SevenP => "HD",
                    VideoQualityEnum.FourP => "SD",
                    VideoQualityEnum.ThreeP => "SD",
                    _ => "ORG",
                };
            }
        }

        public string Number {
            get
            {
                // Gives the resolution instead, so OneK gives "1080P" where Name gives "FHD";
                // values without an arm also fall back to "ORG".
                return Quality switch
                {
                    VideoQualityEnum.ORG => "ORG",
                    VideoQualityEnum.EightK => "8K",
                    VideoQualityEnum.FourK => "4K",
                    VideoQualityEnum.TwoK => "2K",
                    VideoQualityEnum.OneK => "1080P",
                    VideoQualityEnum.SevenP => "720P",
                    VideoQualityEnum.FourP => "480P",
                    VideoQualityEnum.ThreeP => "360P",
                    _ => "ORG",
                };
            }
        }
    }
}
