/*
 * Lists the settings of the current config's category and marks the entry whose Id matches the
 * current config. The list is rebuilt whenever the config reports a ConfigIndex change, and
 * picking an entry passes its name to the config.
 */
using System.Collections.Generic;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Utils;

namespace TorviLor.ViewModel
{
    internal class CategoryListViewModel : PropertyChangedBase
    {
        private readonly AudioToHapticConfig _config;

        public string ConfName { get; set; }
        public List<Conf> Items { get; set; }
        public RelayCommand ChangeConfigCommand { get; set; }

        public CategoryListViewModel()
        {
            _config = AppCtx.Get<AudioToHapticConfig>();

            ChangeConfigCommand = new RelayCommand(ChangeConfig);

            Refresh();
            _config.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "ConfigIndex")
                {
                    Refresh();
                }
            };
        }

        /// <summary>
        /// Replaces Items with a new list rather than editing it, then notifies, so bindings reread
        /// the whole collection.
        /// </summary>
        private void Refresh()
        {
            ConfName = _config.Current.Name;
            var settings = _config.GetCategorySettings(_config.Current.CategoryIndex);
            Items = Conf.Convert(settings, _config.Current.Id);
            OnPropertyChanged("Items");
            OnPropertyChanged("ConfName");
        }

        /// <summary>
        /// Parameters that are not strings are ignored.
        /// </summary>
        private void ChangeConfig(object obj)
        {
            var name = obj as string;
            if (name == null)
            {
                return;
            }

            _config.ChangeConfig(name);
        }
    }

    public class Conf
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// Keeps the input order and compares ids with ordinal string equality, so every entry
        /// whose Id equals selectedId is marked, duplicates included. An empty settings list yields
        /// an empty list.
        /// </summary>
        public static List<Conf> Convert(List<Audio.Model.AudioToHapticSetting> settings, string selectedId)
        {
            var list = new List<Conf>();
            foreach (var setting in settings)
            {
                list.Add(new Conf
                {
                    Id = setting.Id,
                    Name = setting.Name,
                    IsSelected = selectedId == setting.Id
                });
            }

            return list;
        }
    }
}
