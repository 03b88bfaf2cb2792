/*
 * Wraps a DTO list of top-level groups as an observable collection of TopLevelGroupModel items,
 * each built with the shared LevelConfig, and turns them back into a DTO list on request. Lookups
 * find a group by name or id, or find a second-level group (or its parent) by scanning each
 * top-level group's Groups.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DTO = OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class TopLevelGroupModelList : ObservableCollection<TopLevelGroupModel>
    {
        public LevelConfig Config { get; set; }

		public TopLevelGroupModelList(DTO.TopLevelGroupList tlgl, LevelConfig settings)
		{
			// Config is set before the loop because Add passes it to each new model; the
			// parameterless constructor leaves it null until assigned.
			Config = settings;
			foreach (var grp in tlgl)
			{
				this.Add(grp, false, false);
			}
		}

		public TopLevelGroupModelList()
		{
		}

		/// <summary>
		/// Hides the base Add, so calls made through an ObservableCollection reference bypass this
		/// wrapping; isNew opens the editor and marks the model dirty.
		/// </summary>
		new public void Add(DTO.TopLevelGroup g, bool isNew, bool autoselect = false)
		{
			var model = new TopLevelGroupModel(g, Config) { EditorEnabled = isNew, IsDirty = isNew};
			if (autoselect)
			{
				model.IsSelected = true;
				model.IsExpanded = true;
				model.FocusName = true;

				model.SaveChangesCommand.RaiseCanExecuteChanged();
				model.CancelChangesCommand.RaiseCanExecuteChanged();
			}
			base.Add(model);
		}

		public DTO.TopLevelGroupList GetTopLevelGroupList()
		{
			var list = new DTO.TopLevelGroupList();
			foreach (var l in this)
			{
				list.Add(l.GetTopLevelGroup());
			}
			return list;
		}

		public TopLevelGroupModel FindByName(string name)
		{
			// Case-insensitive match on the first group found; a null name throws
			// NullReferenceException.
			return this.FirstOrDefault(g => g.Name.ToUpper() == name.ToUpper());
		}

		internal void Remove(int i)
		{
			// An unknown id finds null and removes nothing.
			Remove(this.FirstOrDefault(x => x.Id == i));
		}

		internal TopLevelGroupModel FindById(int id)
		{
			return this.Where(tlg => tlg.Id == id).FirstOrDefault();
		}

		internal TopLevelGroupModel FindTLGBySLGId(int itemId)
		{
			foreach (var tlg in this)
			{
				var isSLG = tlg.Groups.FirstOrDefault(g => g.Id == itemId);
				if (isSLG != null)
				{
					return tlg;
				}
			}
			return null;
		}

        public SecondLevelGroupModel FindSecondLevelGroupModel(int secondLevelGroupId)
        {
            foreach (var tlg in this)
            {
                var slg = tlg.Groups.FirstOrDefault(f => f.Id == secondLevelGroupId);
                if (slg != null)
                {
                    return slg;
                }
            }

            return null;
        }
    }
}
