namespace TorviLor.Utils.DynamicConfig
{
    using System.Collections.Generic;

    using TorviLor.Audio.Model;

    /// <summary>
    /// The bundled presets (src/Resources/Audio) and their split into the three categories:
    /// 0 music, 1 FPS, 2 VR.
    /// </summary>
    public static class DefaultConfig
    {
        private const int CategoryCount = 3;

        private static readonly string[] Files = { "music.json", "fps.json", "vr.json" };

        public static List<AudioToHapticSetting> EmptyList => new List<AudioToHapticSetting>();

        public static List<AudioToHapticSetting> LoadDefaultFiles()
        {
            var settings = new List<AudioToHapticSetting>();
            foreach (var file in Files)
            {
                settings.Add(JsonSupport.Deserialize<AudioToHapticSetting>(
                    Utilities.GetEmbeddedResource("Resources/Audio/" + file)));
            }

            return settings;
        }

        /// <summary>
        /// List i holds the presets whose CategoryIndex is i, in their order; other indexes are
        /// left out.
        /// </summary>
        public static List<List<AudioToHapticSetting>> Convert(List<AudioToHapticSetting> settings)
        {
            var categories = new List<List<AudioToHapticSetting>>();
            for (var i = 0; i < CategoryCount; i++)
            {
                categories.Add(new List<AudioToHapticSetting>());
            }

            foreach (var setting in settings)
            {
                if (setting.CategoryIndex >= 0 && setting.CategoryIndex < CategoryCount)
                {
                    categories[setting.CategoryIndex].Add(setting);
                }
            }

            return categories;
        }
    }
}
